/*
 * Lets the user assign a director, a theory teacher and a practice teacher to the selected row of
 * the Clientes table, and decides which teacher columns are stored. Each teacher combo box pairs
 * with a check box. When the box is ticked, the matching DrBase column is DBNull, and the combo
 * box is disabled and shows the teacher returned by the DbCore lookup with true. When it is
 * unticked, the combo box's selection is written to the column. The combo boxes are filled
 * asynchronously in CargaDatos, and their callbacks then set the check boxes from DrBase.
 */
namespace VelneMex.Alumnos
{
    using Controles;
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for AsignacionPrf.xaml
    /// </summary>
    public partial class AsignacionPrf : BaseDetalle
    {
        public AsignacionPrf()
        {
            InitializeComponent();
            Tabla = "Clientes";
        }

        protected async override Task OnLoaded()
        {
            var bb = PrimerLoaded;

            await base.OnLoaded();

            // The warning shows only when a row is selected and GetUsuIdTeorica with true returns
            // Guid.Empty for it.
            if (DbCore.IdSeleccionado != Guid.Empty && DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado, true) == Guid.Empty)
            {
                await Base.Alertas.Aviso("No está configurado el profesor por defecto para la sección actual.\nDebe configurarlo en Tablas maestras > Generales > Secciones");
            }
        }

        protected override async Task CargaDatos()
        {
            await base.CargaDatos();

            // Selection is done in the callback passed to CargaComboAsync rather than after this
            // call. The director combo box only shows GetUsuIdDirector's value; no handler here
            // writes it back.
            ComboUtils.CargaComboAsync(ComboDirector, DbCore.getComboUsuariosAsync(true, true, true, true, false), (s, eA) =>
            {
                // Director
                var val = DbCore.GetUsuIdDirector(DbCore.IdSeleccionado);
                ComboUtils.ComboSelect(ComboDirector, val);
            });

            ComboUtils.CargaComboAsync(ComboTeorica, DbCore.getComboUsuariosAsync(false, true, false, true, false), (s, eA) =>
            {
                // Teórica
                CheckTeorica.IsChecked = DrBase != null && DrBase["CliUsuIdTeorica"] == DBNull.Value;
                // Loading asks the lookup with false, while ticking the box asks it with true.
                var val1 = DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado, false);
                ComboUtils.ComboSelect(ComboTeorica, val1);
                ComboTeorica.IsEnabled = CheckTeorica.IsChecked == false;
            });

            ComboUtils.CargaComboAsync(ComboPractica, DbCore.getComboUsuariosAsync(false, false, true, true, false), (s, eA) =>
            {
                // Práctica
                CheckPractica.IsChecked = DrBase != null && DrBase["CliUsuIdPractica"] == DBNull.Value;
                var val = DbCore.GetUsuIdPractica(DbCore.IdSeleccionado, false);
                ComboUtils.ComboSelect(ComboPractica, val);
                ComboPractica.IsEnabled = CheckPractica.IsChecked == false;
            });
        }

        /// <summary>
        /// Left empty because the combo boxes are loaded in CargaDatos.
        /// </summary>
        protected async override Task CargaCombos()
        {
        }

        protected override bool GrabaDatos()
        {
            return base.GrabaDatos();
        }

        void CheckTeorica_Click(object sender, RoutedEventArgs e)
        {
            ComboTeorica.IsEnabled = CheckTeorica.IsChecked == false;

            if (CheckTeorica.IsChecked == true)
            {
                // Selecting before clearing the column is harmless: while the box is ticked,
                // ComboTeorica_SelectionChanged writes nothing, so the DBNull set next remains.
                ComboUtils.ComboSelect(ComboTeorica, DbCore.GetUsuIdTeorica(DbCore.IdSeleccionado, true));
                DrBase["CliUsuIdTeorica"] = DBNull.Value;
            }
            else
            {
                // Unticking writes the combo value back so the shown teacher becomes an explicit choice.
                if (ComboTeorica.SelectedValue != null)
                {
                    DrBase["CliUsuIdTeorica"] = (Guid)ComboTeorica.SelectedValue;
                }
            }
        }

        void CheckPractica_Click(object sender, RoutedEventArgs e)
        {
            ComboPractica.IsEnabled = CheckPractica.IsChecked == false;

            if (CheckPractica.IsChecked == true)
            {
                ComboUtils.ComboSelect(ComboPractica, DbCore.GetUsuIdPractica(DbCore.IdSeleccionado, true));
                DrBase["CliUsuIdPractica"] = DBNull.Value;
            }
            else
            {
                if (ComboPractica.SelectedValue != null)
                {
                    DrBase["CliUsuIdPractica"] = (Guid)ComboPractica.SelectedValue;
                }
            }
        }

        private void ComboTeorica_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only an explicit choice is written; with the box ticked the column must stay null.
            // An empty selection writes nothing.
            if (CheckTeorica.IsChecked != true && ComboTeorica.SelectedValue != null)
                DrBase["CliUsuIdTeorica"] = (Guid)ComboTeorica.SelectedValue;
        }

        /// <summary>
        /// Mirrors ComboTeorica_SelectionChanged for the practice column.
        /// </summary>
        private void ComboPractica_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CheckPractica.IsChecked != true && ComboPractica.SelectedValue != null)
                DrBase["CliUsuIdPractica"] = (Guid)ComboPractica.SelectedValue;
        }
    }
}
