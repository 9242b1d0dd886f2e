/*
 * Modal picker in which the user chooses a tasa type and then a tasa, with tasas already listed in
 * a given table left out. Abre shows the picker and returns the control only when the modal result
 * is true; callers then read TasId, Tasa and Tipo from it. On loading, each type shows how many
 * tasas remain and is dimmed when none are left. Picking a type refills the tasa combo.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;

namespace VelneMex.Impresion
{
    [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    public partial class ModalAddTasa : BaseControlModal
    {
        /// <summary>
        /// Already assigned tasas, read through their Tipo and TasId columns; it must be set before
        /// loading, as Abre does.
        /// </summary>
        public DataTable dtTasas;

        public ModalAddTasa() : base()
        {
            InitializeComponent();
            this.Loaded += ModalAddTasa_Loaded;
        }

        public static ModalAddTasa Abre(DataTable dtTasas)
        {
            var c = new ModalAddTasa();
            c.dtTasas = dtTasas;

            var map = new BaseModal();
            var r = map.Abre("Elige tasa", c); if (r != true) return null;
            return c;
        }

        /// <summary>
        /// Guid.Empty when nothing is selected or the selected value is not a Guid.
        /// </summary>
        public Guid TasId
        {
            get
            {
                if (ComboTasa.SelectedValue != null && ComboTasa.SelectedValue.GetType() == typeof(Guid))
                    return (Guid)ComboTasa.SelectedValue;

                return Guid.Empty;
            }
        }

        public String Tasa
        {
            get
            {
                return ComboTasa.Text;
            }
        }

        public String Tipo
        {
            get
            {
                return ComboTipo.SelectedValue.ToString();
            }
        }

        private async void ModalAddTasa_Loaded(object sender, RoutedEventArgs e)
        {
            // Rellenamos los tipos
            DataTable dt = await DbCore.getComboTasaTipos();
            dt.Columns.Add("Opacity", typeof(double));

            // Ponemos el número tasas disponibles
            foreach (DataRow dr in dt.Rows)
            {
                // The remaining count is the type's Num less the dtTasas rows of that Tipo: Num 5
                // with 2 assigned gives 3 and opacity 1, while Num 2 with 2 assigned gives 0 and
                // opacity 0.5.
                dr["Num"] = (int)dr["Num"] - dtTasas.Select("Tipo='" + dr["Value"].ToString() + "'").Length;
                dr["Opacity"] = ((int)dr["Num"] > 0) ? 1 : 0.5;
            }

            ComboTipo.SelectedValuePath = "Value";
            ComboUtils.CargaCombo(ComboTipo, dt, true);

            // Abrimos el combo
            VelneMex.Controles.Base.LanzaEnOtroHilo((_e, _s) =>
            {
                ComboTipo.IsDropDownOpen = true; 
            });
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // Forwards to the base accept handler without sender or event args.
            base.Aceptar_Click(null, null);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }

        private async void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboTasa.IsEnabled = true;
            // The type is read from the newly added item, so the handler depends on a new
            // selection being present.
            var TasTipoDesc = ((DataRowView)e.AddedItems[0])["Value"].ToString();
            DataTable dt = await DbCore.getComboTasa(TasTipoDesc);

            // Eliminamos las tasa ya asignadas
            foreach (DataRow dr in dtTasas.Rows)
                if (dt.Select("Value='" + dr["TasId"].ToString() + "'").Length > 0)
                    dt.Rows.Remove(dt.Select("Value='" + dr["TasId"].ToString() + "'")[0]);

            ComboUtils.CargaCombo(ComboTasa, dt, true, true);
            // The first column of the second row is preselected only when there are at least two
            // rows; otherwise nothing is chosen.
            if (dt.Rows.Count > 1)
                ComboTasa.SelectedValue = dt.Rows[1][0];
        }
    }
}
