/*
 * Lists relations filtered by permit type, chief office, relation type, group and a date range, on
 * top of BaseListado. Picking a permit type stores its code and name in static fields, reloads the
 * type combo and shows the chief-office combo only for code 1. Picking a type reloads the group
 * combo, and picking a chief office stores its id and name statically. The first load prepares the
 * filter row and defers a search to another thread, while later loads search at once. Toolbar
 * buttons open copy, multi-edit and exam-split dialogs and search again when a dialog returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Alertas;
using static VelneMex.Controles.Base;

namespace VelneMex.Relaciones
{
    /// <summary>
    /// Lógica de interacción para BusRelaciones.xaml
    /// </summary>
    public partial class BusRelaciones : BaseListado
    {
        /// <summary>
        /// Static, so these values are shared by every instance; the constructor resets only the
        /// code and name, not JptId or JptNombre.
        /// </summary>
        public static int PTiCode = 1;
        public static Guid JptId = Guid.Empty;
        public static string PTiNombre = string.Empty;
        public static string JptNombre = String.Empty;

        public BusRelaciones()
        {
            InitializeComponent();
            Tabla = "Relaciones";
            conBtnDefecto = false;
            conBtnOrden = false; // hay multiventanas y no se puede grabar
            ComboPTi.SelectionChanged += ComboPTi_SelectionChanged;
            ComboTipo.SelectionChanged += ComboTipo_SelectionChanged;
            ComboJefatura.SelectionChanged += ComboJefatura_SelectionChanged;
            // Code 1 matches the value OnLoaded writes into the filter row on first load.
            PTiCode = 1;
            PTiNombre = "DGT";
        }

        private void ComboJefatura_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(e.AddedItems.Count > 0)
            {
                if(e.AddedItems[0] is DataRowView dr)
                {
                    // The combo rows expose "Display" as the shown text and "Value" as the Guid
                    // key.
                    JptNombre = dr["Display"].ToString();
                    JptId = (Guid)dr["Value"];
                }
            }
        }

        private void ComboTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the bound filter row, not the event's added item; when ReTId holds no Guid,
            // such as DBNull after clearing, the group list is emptied.
            object pJptId = Filtro.drFiltro["ReTId"];
            if(pJptId is Guid ReTId)
            {
                ComboUtils.CargaComboAsync(ComboGrupo, DbCore.GetComboRelacionGrupos(true, ReTId, true), null, true, null, true);
            }
            else
            {
                ComboGrupo.ItemsSource = null;
            }
        }

        private void ComboPTi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(e.AddedItems.Count > 0)
            {
                // The code comes from the filter row, but the name is taken from the newly
                // selected combo row.
                object pJptId = Filtro.drFiltro["PTiCode"];
                if(pJptId is int code)
                {
                    BusRelaciones.PTiCode = code;
                    BusRelaciones.PTiNombre = ((DataRowView)e.AddedItems[0])["Display"].ToString();
                    ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboRelacionTipos(true, PTiCode, false), null, true, null, true);
                    // The chief-office filter is only shown for permit type 1 and is collapsed for
                    // every other code.
                    ComboJefatura.Visibility = PTiCode == 1 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            if(PrimerLoaded)
            {
                ConAutoBusqueda = false;
                // Recreating the column as int lets the "is int" test in ComboPTi_SelectionChanged
                // and the (int) cast in Buscar_Click succeed on this value.
                Filtro.dtFiltro.Columns.Remove("PTiCode");
                Filtro.dtFiltro.Columns.Add("PTiCode", typeof(int));
                Filtro.drFiltro["PTiCode"] = 1;
                Filtro.drFiltro["JptId"] = DbCore.Cache.drSeccion["SecJptId"];
                // Rebinding to the first row view makes the filter controls pick up the recreated
                // column.
                Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];
                ComboUtils.CargaComboAsync(ComboPTi, DbCore.getComboPermisoTipos(), null, true, null, true);
                ComboUtils.CargaComboAsync(ComboJefatura, DbCore.getComboJefaturas(true), null, true, null, true);
                // ConAutoBusqueda stays false while the combos load and the reference date is set,
                // and is re-enabled just before the one explicit search.
                Controles.Base.LanzaEnOtroHilo((o, e) =>
                {
                    // The date range is referenced to one month before today.
                    GDesdeHasta1.FechaReferencia = Ahora.Today.AddMonths(-1);
                    ConAutoBusqueda = true;
                    Buscar_Click(null, null);
                });
            }
            else
            {
                Buscar_Click(null, null);
            }
        }

        protected override void CargarBotonesInicio()
        {
            Botonera.AddBoton("Copia|multiple", MahApps.Metro.IconPacks.PackIconModernKind.AddMultiple, MultiAlta_Click);
            Botonera.AddBoton("Edición|multiple", MahApps.Metro.IconPacks.PackIconModernKind.Conversation, MultiEdit_Click);
            Botonera.AddBoton("Dividir|examen", MahApps.Metro.IconPacks.PackIconModernKind.TagMultiple, DivExamen_ClickAsync);
        }

        private async void DivExamen_ClickAsync(object sender, RoutedEventArgs e)
        {
            if(PedirPrivilegio(GetCode()))
            {
                if(DataGrid1.SelectedItem is DataRowView dr)
                {
                    // Relations in any of the three AUES groups are refused before any dialog
                    // opens.
                    if(DbCore.ConstanteRelacionGruposAUESTeorico.Equals((Guid)dr["ReGId"]) || DbCore.ConstanteRelacionGruposAUESDestreza.Equals((Guid)dr["ReGId"]) || DbCore.ConstanteRelacionGruposAUESCirculacion.Equals((Guid)dr["ReGId"]))
                    {
                        await Alertas.Aviso("Los exámenes de tipo AUES no se pueden dividir");
                        return;
                    }
                    // The end date is required because it is cast to DateTime when the split
                    // dialog is opened.
                    if(dr["RelFechaFin"] == DBNull.Value)
                    {
                        await Alertas.Aviso("Para dividir el examen debe tener fecha de Examen.");
                        return;
                    }
                    if(DivExamen.Abre((Guid)dr["RelId"], (DateTime)dr["RelFechaIni"], (DateTime)dr["RelFechaFin"], (bool)dr["ReTDepenPrf"], (Guid)dr["RegId"]))
                    {
                        Buscar_Click(null, null);
                    }
                }
                else
                {
                    Alertas.Toast("Por favor seleccione una relación.", ToastTipos.Info);
                }
            }
        }

        private void MultiAlta_Click(object sender, RoutedEventArgs e)
        {
            if(PedirPrivilegio(GetCode()))
            {
                if(DataGrid1.SelectedItem is DataRowView dr)
                {
                    // Copy mode passes true, no end date and empty remarks; edit mode passes false
                    // with the row's raw end value, possibly DBNull, and its remarks.
                    if(MultiAlta.Abre(true, PTiCode, JptId, (DateTime)dr["RelFechaIni"], null, ""))
                    {
                        Buscar_Click(null, null);
                    }
                }
                else
                {
                    Alertas.Toast("Por favor seleccione una relación.", ToastTipos.Info);
                }
            }
        }

        private void MultiEdit_Click(object sender, RoutedEventArgs e)
        {
            // Editing checks the Modificar privilege on the code with "Listado" replaced by
            // "Detalles", unlike the other buttons, which check the listing code.
            if(PedirPrivilegio(GetCode().Replace("Listado", "Detalles"), TiposPrivilegio.Modificar))
            {
                if(DataGrid1.SelectedItem is DataRowView dr)
                {
                    if(MultiAlta.Abre(false, PTiCode, JptId, (DateTime)dr["RelFechaIni"], dr["RelFechaFin"], dr["RelObs"].ToString()))
                    {
                        Buscar_Click(null, null);
                    }
                }
                else
                {
                    Alertas.Toast("Por favor seleccione una relación.", ToastTipos.Info);
                }
            }
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            if(Filtro.drFiltro is DataRow dr)
            {
                FiltroTexto = Filtro.FiltroTexto;
                // Nothing is searched when the date range fails validation.
                if(GDesdeHasta1.Validate(false))
                {
                    // Dates go to the query as dd/MM/yyyy text under the invariant culture, so the
                    // format ignores the user's locale; the optional filters are passed as raw
                    // objects, DBNull included.
                    DataTable dt = await DbCore.BusRelaciones((int)dr["PTiCode"], dr["JptId"], dr["ReTId"], dr["ReGId"], ((DateTime)dr["Desde"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ((DateTime)dr["Hasta"]).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    DataGrid1.DataContext = dt.DefaultView;
                    DataGridIr(DataGrid1, -1);
                }
            }
        }

        protected async override Task AccionBaja()
        {
            if(!HaySeleccion)
            {
                return;
            }
            if(DataGrid1.SelectedItem is DataRowView dr)
            {
                bool dependiente = (bool)dr["ReTDepenPrf"];
                // The dependent flag of the selected row decides which groupings are fetched for
                // the selected id.
                foreach(DataRow drRel in (await DbCore.GetRelacionAgrupaciones(dependiente, DbCore.IdSeleccionado)).Rows)
                {
                    // Any grouping with an id and at least one client stops the whole deletion
                    // before anything is removed.
                    if(drRel["ReAId"] != DBNull.Value && DbCore.HayRelacionClientes((Guid)drRel["ReAId"]))
                    {
                        await Alertas.Aviso("La relación contiene alumnos, debe eliminarlos para poder borrar la relación.");
                        return;
                    }
                }
                if(await DbCore.delRow(Tabla, DbCore.IdSeleccionado))
                {
                    Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                }
                // Both tables are notified after the delete attempt, whatever delRow returned.
                NotificarDatosGuardados(1, new List<string>() { Tabla, "RelacionAgrupaciones" });
            }
        }
    }
}
