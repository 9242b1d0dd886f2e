/*
 * Lists clock-in and clock-out records for the user chosen in BusUsuarios within a date range, and
 * lets them be added, deleted, edited or switched between entry and exit. Loading sets the range
 * to the last month and calls Buscar_Click, which queries DbCore with the filter row and binds the
 * grid. Each data-changing action checks a privilege and, on success, reruns the search.
 */
using TorleLio;
using VelneMex.Controles;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.TablasMaestras
{
    /// <summary>
    /// Lógica de interacción para ControlHorario.xaml
    /// </summary>
    public partial class ControlHorario : BaseListado
    {
        public ControlHorario()
        {
            InitializeComponent();
            Tabla = "UsuariosRegistros";
            ConBtnSoloFiltro();
            conBtnSalir = true;
        }


        protected override async Task OnLoaded()
        {
            // The title is refreshed from BusUsuarios.NombreSel on every load.
            TituloSel1.Nombre = BusUsuarios.NombreSel;
            // Buttons are added only on the first load, so reloading does not duplicate them.
            if (PrimerLoaded)
            {
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.MapMarkerAdd, Nuevo_Registro_Click);
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.MapMarkerRemove, Baja_Registro_Click);
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.MapMarkerOutline, Edicion_Registro_Click);
            }

            await base.OnLoaded();

            // Auto search stays off while the delegate sets both dates; the delegate then turns it
            // back on and searches once explicitly.
            ConAutoBusqueda = false;

            LanzaEnOtroHilo(delegate (object b, EventArgs c)
            {
                this.GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                this.GDesdeHasta1.Hasta = Ahora.Today;
                ConAutoBusqueda = true;
                this.Buscar_Click(null, null);
            });

            // Entry and exit records are both included by default, and the filter row is bound as
            // the first row of the filter table's view.
            Filtro.drFiltro["Entrada"] = true; Filtro.drFiltro["Salida"] = true;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
            ComprobarSeleccion();
        }

        protected override void CargarBotones()
        {
            Botonera.AddBoton("Tipo|Entrada", MahApps.Metro.IconPacks.PackIconModernKind.UserClockIn, (object b,RoutedEventArgs c) => { Entrada_Click(null, null); });
            Botonera.AddBoton("Tipo|Salida", MahApps.Metro.IconPacks.PackIconModernKind.UserClockOut, (object b, RoutedEventArgs c) => { Salida_Click(null, null); });
        }

        private void Entrada_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Data.DataRowView DR = DataGridRegistros.SelectedItem as System.Data.DataRowView;
            if (DR != null)
            {
                if (!PedirPrivilegio(Tabla + " Tipo", TiposPrivilegio.Edicion)) return;
                // The column name comes from the first two letters of Tabla: "UsuariosRegistros"
                // gives "UsREntrada", a boolean where true means entry and false means exit. A
                // record that is already an entry returns here without notifying or refreshing.
                if (!(bool)DR[Tabla.Substring(0, 2) + "REntrada"])
                {
                    DbCore.setCampo(Tabla, (Guid)DR[0], Tabla.Substring(0, 2) + "REntrada", 1);
                }
                else
                {
                    return;
                }
                NotificarDatosGuardados(1, Tabla);
                Buscar_Click(null, null);
            }

        }
        private void Salida_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Data.DataRowView DR = DataGridRegistros.SelectedItem as System.Data.DataRowView;
            if (DR != null)
            {
                if (!PedirPrivilegio(Tabla + " Tipo", TiposPrivilegio.Edicion)) return;
                if ((bool)DR[Tabla.Substring(0, 2) + "REntrada"])
                {
                    // Mirrors Entrada_Click: only an entry record changes, with its flag set to 0.
                    DbCore.setCampo(Tabla, (Guid)DR[0], Tabla.Substring(0, 2) + "REntrada", 0);
                }
                else
                {
                    return;
                }
                NotificarDatosGuardados(1, Tabla);
                Buscar_Click(null, null);
            }

        }

        private void DataGridResgistros_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Edicion_Registro_Click(null, null);
        }


        protected virtual void Nuevo_Registro_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The new-id constant makes the detail dialog prefill a new record; the grid is
            // refreshed only if the dialog was accepted.
            if (!PedirPrivilegio(GetCode(), TiposPrivilegio.Alta)) return;
            if (ControlHorarioDet.Abre(DbCore.ConstanteNuevoId))
            {
                Buscar_Click(null, null);
                DataGridIr(DataGridRegistros, -1);
            }
        }
        protected virtual async void Baja_Registro_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PedirPrivilegio(GetCode(), TiposPrivilegio.Baja)) return;
            object o = DataGridRegistros.SelectedItem;
            System.Data.DataRowView DRV = o as System.Data.DataRowView; ;
            if (DRV == null) return;
            // Any answer other than Affirmative cancels the deletion.
            if (await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar, null, Alertas.Animaciones.Si, true, true) != MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                return;
            // The key column is "UsRId" for this table; the grid is refreshed only when DbCore
            // reports that the delete succeeded.
            if (await DbCore.delRow(Tabla,(Guid)DRV[Tabla.Substring(0, 2) + "RId"], ""))
            {
                NotificarDatosGuardados(1, Tabla);
                Buscar_Click(null, null);
                DataGridIr(DataGridRegistros, -1);
            }
        }

        protected virtual void Edicion_Registro_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opening the detail needs only the consult privilege; a double click on the grid also
            // lands here.
            if (!PedirPrivilegio(GetCode(), TiposPrivilegio.Consulta)) return;
            System.Data.DataRowView DRV = DataGridRegistros.SelectedItem as System.Data.DataRowView;
            if (DRV != null)
            {
                if (ControlHorarioDet.Abre((Guid)DRV[Tabla.Substring(0, 2) + "RId"]))
                {
                    Buscar_Click(null, null);
                    DataGridIr(DataGridRegistros, -1);
                }
            }
        }

        protected override async void Buscar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Filtro == null || Filtro.dtFiltro == null) return;
            DataRow DR = Filtro.drFiltro;
            FiltroTexto = Filtro.FiltroTexto;
            // An invalid date range stops the search and leaves the grid unchanged.
            if (!GDesdeHasta1.Validate(false)) return;
            // Desde and Hasta come from the filter row, and DbCore.IdSeleccionado restricts the
            // rows to the currently selected id.
            DataTable dt = await DbCore.getRegistros((DateTime)DR["Desde"],(DateTime)DR["Hasta"], (bool)DR["Entrada"], (bool)DR["Salida"], Tabla, DbCore.IdSeleccionado);

            DataGridRegistros.DataContext = dt.DefaultView;
            DataGridIr(DataGridRegistros, -1);
        }
    }
}
