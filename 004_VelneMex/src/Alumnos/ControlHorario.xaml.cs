/*
 * Lists the entry and exit records of the ClientesRegistros table for the selected client over a
 * date range, and lets the user add, edit, delete or switch a record between entry and exit. Each
 * action first checks a privilege, then works on the grid's selected DataRowView. After a
 * successful change it calls Buscar_Click to reload the grid and DataGridIr with -1 to reposition
 * it. Column names come from the first two letters of Tabla, so "ClientesRegistros" gives "ClRId"
 * and "ClREntrada". Adding and editing go through the modal ControlHorarioDet.Abre, and the list
 * reloads only when it returns true.
 */
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace VelneMex.Alumnos
{
    public partial class ControlHorario : BaseListado
    {
        /// <summary>
        /// Tabla is set here because every column name and the privilege codes in this class are
        /// built from it.
        /// </summary>
        public ControlHorario()
        {
            InitializeComponent();

            Tabla = "ClientesRegistros";
            ConBtnSoloFiltro();

            conBtnSalir = true;
        }

        protected override async Task OnLoaded()
        {
            // The extra toolbar buttons are added only on the first load, so later loads do not
            // add them again.
            if (PrimerLoaded)
            {
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.Add, Nuevo_Registro_Click);
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.Minus, Baja_Registro_Click);
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.Edit, Edicion_Registro_Click);
            }

            await base.OnLoaded();

            // Automatic searching is switched off while the callback sets the default range, from
            // one month back to today. It is then switched back on and one explicit search is run.
            ConAutoBusqueda = false;
            LanzaEnOtroHilo((b, c) =>
            {
                GDesdeHasta1.Desde = Ahora.Today.AddMonths(-1);
                GDesdeHasta1.Hasta = Ahora.Today;

                ConAutoBusqueda = true;
                Buscar_Click(null, null);
            });

            //Filtro predeterminado
            Filtro.drFiltro["Entrada"] = true;
            // Together with the line above, this enables both the entry and exit filters, so the
            // first search returns records of both kinds.
            Filtro.drFiltro["Salida"] = true;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            ComprobarSeleccion();
        }
        protected override void CargarBotones()
        {
            // Both type buttons pass null arguments, because the handlers read only the grid
            // selection and not sender or e.
            Botonera.AddBoton("Tipo|Entrada", MahApps.Metro.IconPacks.PackIconModernKind.DoorEnter, (b, c) => { Entrada_Click(null, null); }, false, false, false);
            Botonera.AddBoton("Tipo|Salida", MahApps.Metro.IconPacks.PackIconModernKind.DoorLeave, (b, c) => { Salida_Click(null, null); }, false, false, false);
        }
        private void Entrada_Click(object sender, RoutedEventArgs e)
        {

            DataRowView dr = DataGridRegistros.SelectedItem as DataRowView;
            if (dr != null)
            {
                if (PedirPrivilegio(Tabla + " Tipo", TorleLio.TiposPrivilegio.Modificar) == false) return;

                // Only a record currently marked as exit is changed. If it is already an entry,
                // the method returns without notifying or reloading.
                if (((bool)dr[Tabla.Substring(0, 2) + "REntrada"] == false))
                {
                    DbCore.setCampo(Tabla, (Guid)dr[0], Tabla.Substring(0, 2) + "REntrada", 1);
                }
                else return;

                NotificarDatosGuardados(1, Tabla);
                Buscar_Click(null, null);
            }
            else
            {
                Alertas.Toast("Por favor seleccione un registro.", ToastTipos.Info, true);
            }
        }
        private void Salida_Click(object sender, RoutedEventArgs e)
        {

            DataRowView dr = DataGridRegistros.SelectedItem as DataRowView;
            if (dr != null)
            {
                if (PedirPrivilegio(Tabla + " Tipo", TorleLio.TiposPrivilegio.Modificar) == false) return;

                // This mirrors Entrada_Click: only an entry record is set to 0, and otherwise
                // nothing is saved or reloaded.
                if (((bool)dr[Tabla.Substring(0, 2) + "REntrada"] == true))
                {
                    DbCore.setCampo(Tabla, (Guid)dr[0], Tabla.Substring(0, 2) + "REntrada", 0);
                }
                else return;


                NotificarDatosGuardados(1, Tabla);
                Buscar_Click(null, null);
            }
            else
            {
                Alertas.Toast("Por favor seleccione un registro.", ToastTipos.Info, true);
            }
        }
        private void DataGridResgistros_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Edicion_Registro_Click(null, null);
        }
        protected virtual void Nuevo_Registro_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Alta) == false) return;

            // ConstanteNuevoId makes the detail view prefill a new record.
            if (ControlHorarioDet.Abre(DbCore.ConstanteNuevoId))
            {
                Buscar_Click(null, null);
                DataGridIr(DataGridRegistros, -1);
            }
        }
        protected virtual async void Baja_Registro_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Borrar) == false) return;

            if (DataGridRegistros.SelectedItem is DataRowView dr)
            {
                if (await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar, null, Alertas.Animaciones.Si) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                {
                    // The row is deleted by its RId column, and the list is refreshed only when
                    // the delete reports success.
                    if (await DbCore.delRow(Tabla, (Guid)dr[Tabla.Substring(0, 2) + "RId"]) == true)
                    {
                        NotificarDatosGuardados(1, Tabla);
                        Buscar_Click(null, null);
                        DataGridIr(DataGridRegistros, -1);
                    }
                }

            }
            else
            {
                Alertas.Toast("Por favor seleccione un registro.", ToastTipos.Info, true);
            }

        }
        protected virtual void Edicion_Registro_Click(object sender, RoutedEventArgs e)
        {
            // Opening a record requires only the Consultar privilege.
            if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Consultar) == false) return;

            DataRowView dr = DataGridRegistros.SelectedItem as DataRowView;
            if (dr != null)
            {
                if (ControlHorarioDet.Abre((Guid)dr[Tabla.Substring(0, 2) + "RId"]))
                {
                    Buscar_Click(null, null);
                    DataGridIr(DataGridRegistros, -1);
                }

            }
            else
            {
                Alertas.Toast("Por favor seleccione un registro.", ToastTipos.Info, true);
            }
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Returns without searching while the filter or its table is not set up yet.
            if (Filtro == null || Filtro.dtFiltro == null)
                return;

            DataRow dr = Filtro.drFiltro;
            FiltroTexto = Filtro.FiltroTexto;
            if (!GDesdeHasta1.Validate()) return;

            // Desde and Hasta are read from the filter row after GDesdeHasta1 validates the range.
            // The Entrada and Salida flags choose which kinds of records are returned, and
            // DbCore.IdSeleccionado limits the results to the selected client.
            DataTable dt = await DbCore.getRegistros((DateTime)(DateTime)dr["Desde"], (DateTime)(DateTime)dr["Hasta"], (bool)dr["Entrada"], (bool)dr["Salida"],Tabla, DbCore.IdSeleccionado);
            DataGridRegistros.DataContext = dt.DefaultView;

            DataGridIr(DataGridRegistros, -1);
        }
    }
}
