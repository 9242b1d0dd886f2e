/*
 * A modal picker that turns the rows of a DataTable into radio buttons and returns the Value of
 * the checked one. The table comes either ready-made or as a Task awaited when the control loads.
 * Carga fills the panel and sets which button is checked at the start. Seleccion reads that choice
 * back after BaseModal.Abre returns true. Rows whose Activo column is false or DBNull are skipped.
 * A table with a single row is accepted at once.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para ModalCombo.xaml
    /// </summary>
    public partial class ModalCombo : BaseControlModal
    {
        private List<RadioButton> ListRadio;
        /// <summary>
        /// Set only by the Task constructor; when it is non-null, Carga awaits it and stores the
        /// result in dt.
        /// </summary>
        private readonly Task<DataTable> tdt;
        private DataTable dt;
        /// <summary>
        /// Value to preselect; compared with each row's Value as strings, so 5 and "5" match.
        /// </summary>
        private object ValorSeleccionado;

        public ModalCombo(Task<DataTable> tdt)
        {
            this.tdt = tdt;
            InitializeComponent();
            Loaded += ModalCombo_Loaded;
        }

        public ModalCombo(DataTable dt)
        {
            this.dt = dt;
            InitializeComponent();
            Loaded += ModalCombo_Loaded;
        }

        public static object Abre(string titulo, Task<DataTable> tdt, object valorSeleccionado = null)
        {
            var modalCombo = new ModalCombo(tdt) { ValorSeleccionado = valorSeleccionado };
            // Height follows the slider: at value 10, escala is 1.0 + 0.2 = 1.2, so a 900-pixel
            // window gives a 750-pixel modal.
            double escala = MainWindow.Current.ScaleSlider.Value / 10;
            escala += 0.2;
            modalCombo.Height = MainWindow.Current.Height / escala;

            BaseModal baseModal = new BaseModal();
            // Gives Seleccion only when the modal result is exactly true; a false or null result
            // gives null.
            return baseModal.Abre(titulo, modalCombo, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave, MahApps.Metro.IconPacks.PackIconMaterialKind.Close, false, false, false) == true ? modalCombo.Seleccion : null;
        }

        public static object Abre(string titulo, DataTable dt, object valorSeleccionado = null)
        {
            var modalCombo = new ModalCombo(dt) { ValorSeleccionado = valorSeleccionado };
            ConfigurarAltura(modalCombo, dt.Rows.Count);

            BaseModal baseModal = new BaseModal();
            return baseModal.Abre(titulo, modalCombo, null, "Aceptar", "Cancelar", MahApps.Metro.IconPacks.PackIconMaterialKind.ContentSave, MahApps.Metro.IconPacks.PackIconMaterialKind.Close, false, false, false) == true ? modalCombo.Seleccion : null;
        }

        private static void ConfigurarAltura(ModalCombo modalCombo, int rowCount)
        {
            // When the window or slider is missing, escala is null; both comparisons are then
            // false, so the 46-pixel row height is used.
            var escala = (int?)MainWindow.Current?.ScaleSlider?.Value;
            var alturaFila = escala == 10 ? 42 : escala > 10 ? 41 : 46;
            // Example: at scale 10 with 5 rows, the height is 42 × 5 = 210.
            modalCombo.Height = alturaFila * rowCount;
        }

        private void ModalCombo_Loaded(object sender, RoutedEventArgs e)
        {
            Carga();
        }

        private async void Carga()
        {
            // Clears the panel and the list first, so a second Loaded event rebuilds the buttons
            // instead of adding to them.
            MainPanel.Children.Clear();
            ListRadio = new List<RadioButton>();
            if (tdt != null)
            {
                dt = await tdt;
            }

            ComboUtils.Nombres(dt);
            if (dt.Rows.Count == 0)
            {
                // The method keeps running after cancelling; an empty table adds no buttons.
                Cancelar_Click(null, null);
            }
            // When there is no preselected value, Selected starts true so the first button added
            // is checked.
            bool Selected = ValorSeleccionado != null ? false : true;
            foreach (DataRow dr in dt.Rows)
            {
                // The filter applies only when the table has an Activo column; DBNull counts as
                // inactive.
                if (dt.Columns.Contains("Activo") && (dr["Activo"] == System.DBNull.Value || (bool)dr["Activo"] == false))
                {
                    continue;
                }

                var rb = new RadioButton();
                rb.MouseDoubleClick += (sender, e) =>
                {
                    Aceptar_Click(null, null);
                };

                rb.Margin = new Thickness(5);
                rb.Content = dr["Display"].ToString();
                // Tag holds the raw Value, which is what Seleccion returns.
                rb.Tag = dr["Value"];
                rb.IsChecked = Selected || (ValorSeleccionado != null && ValorSeleccionado.ToString() == dr["Value"].ToString());
                ListRadio.Add(rb);
                MainPanel.Children.Add(rb);

                Selected = false;// Solo el primero se marca inicialmente
            }
            // Checks the row count, not the button count: if the only row is inactive, no button
            // exists and Seleccion gives null.
            if (dt.Rows.Count == 1)
            {
                if (ListRadio.Count == 1) ListRadio[0].IsChecked = true;
                Aceptar_Click(null, null);
            }
        }

        public object Seleccion
        {
            get
            {
                // Returns the Tag of the first checked button in insertion order, or null if none
                // is checked.
                foreach (RadioButton rb in ListRadio)
                {
                    if (rb.IsChecked == true)
                    {
                        return rb.Tag;
                    }
                }
                return null;
            }
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
