/*
 * A listing of draft invoices whose student billing data is incorrect, filtered by section and
 * invoice series. Choosing a section selects that section's income series and searches. Choosing a
 * series searches directly. Double-clicking a row opens the student's file, and closing it reruns
 * the search, which returns to the same grid position.
 */
using MahApps.Metro.Controls.Dialogs;
using Dal;
using static VelneMex.Controles.Base;
using static VelneMex.Controles.Alertas;
using System.Windows;
using System.Windows.Input;
using System.Data;
using VelneMex.Alumnos;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using MahApps.Metro.IconPacks;
using System;
using System.Threading.Tasks;

namespace VelneMex.Facturas
{
    public partial class FacAlumnosMal : BaseListado
    {
        readonly bool ExpertoCambiado;
        /// <summary>
        /// The grid row selected when a student file was opened, restored by Buscar_Click after
        /// each reload.
        /// </summary>
        private int Index;

        public override bool SinControlPrivilegios()
        {
            return true;
        }

        public FacAlumnosMal()
        {
            InitializeComponent();

            Tabla = string.Empty;

            ConBtnSoloFiltro();
            ConAutoBusqueda = false;
            conBtnBuscar = false;
            conBtnImprimir = false;
        }

        private void FacMensual_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public override void Dispose()
        {
            if (ExpertoCambiado)
                NotificarDatosGuardados(1, new string[] { "FraExperto" });
            base.Dispose();
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            if (PrimerLoaded)
            {
                ComboSerie.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Escritura) &&
                                        GetPrivilegio("Todas_Series_Ingresos", TiposPrivilegio.Escritura);

                ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);

                ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(true, true, false, 1, ""), null, true, null, true);

                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

                Wait(DataGrid1);
            }
        }

        protected override void PostCarga()
        {
         }
        
        protected override void CargarBotones()
        {
            Botonera1.AddBoton("Facturas en borrador con datos incorrectos en datos de facturación del Alumno     ");
            Botonera1.AddBoton("Ficha del alumno", PackIconModernKind.User, IrAlumnos);
        }
    
        protected override void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            IrAlumnos(null, null);
        }

        /// <summary>
        /// The first column of the row is cast to Guid and passed to TabAlumnos.Abrir as the
        /// student's id. The callback searches again so corrected students drop out of the list.
        /// </summary>
        private void IrAlumnos(object sender, EventArgs e)
        {
            Index = DataGrid1.SelectedIndex;
            DataRowView Vista = DataGrid1.SelectedItem as DataRowView;
            if (Vista != null)
                TabAlumnos.Abrir("Detalles", (Guid)Vista[0], null, (_sender, _e) =>
                {
                    Buscar_Click(null, null);
                });
        }

        /// <summary>
        /// Only the filter panel is checked here. The section and series values go to the query as
        /// they are, including null.
        /// </summary>
        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            Wait(DataGrid1);
            DataTable dtListado = await DbCore.FacturarFaltanDatosAlumnos(ComboSeccion.SelectedValue, ComboSerie.SelectedValue);
            DataGrid1.DataContext = dtListado.DefaultView;
            EndWait(DataGrid1);

            DataGridIr(DataGrid1, Index);
        }

        /// <summary>
        /// When the section row is found, its SecFrSIdIngresos is cast to Guid and put into the
        /// series combo. The search below then uses that series.
        /// </summary>
        private async void ComboSeccion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSeccion.SelectedValue != null)
            {
                Guid mSecId = (Guid)ComboSeccion.SelectedValue;
                DataTable dtSec = await DbCore.getSecciones(mSecId);
                if (dtSec.Rows.Count > 0)
                    ComboSerie.SelectedValue = (Guid)dtSec.Rows[0]["SecFrSIdIngresos"];

                // The flag is off while this search starts. Because Buscar_Click is async void, it
                // comes back on at the search's first await.
                ConAutoBusqueda = false;
                Buscar_Click(null, null);
                ConAutoBusqueda = true;
            }
        }

        private void ComboSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboSerie.SelectedValue != null)
            {
                ConAutoBusqueda = false;
                Buscar_Click(null, null);
                ConAutoBusqueda = true;
            }
        }
    }
}
