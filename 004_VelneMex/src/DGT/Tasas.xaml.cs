/*
 * Lists DGT fees (tasas) in three grids (detail, summary and total) filled by
 * DbCore.GetTasasListado from the filter row. Fees are added, edited and deleted through the
 * TasasDet dialog, marked used or unused through DbCore.SetUsoTasa, and imported from XML files
 * through TasasImportacion. After each successful change the page notifies the affected tables and
 * runs the search again. A fee that has a use date (TasFUso) cannot be edited, deleted or marked
 * used again. Printing goes through MEventoImpCargaDatos, which adds a label table to the print
 * data set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorleLio;
using DevComponents.WPF.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using VelneMex.Impresion;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace VelneMex.DGT
{
    /// <summary>
    /// Lógica de interacción para Tasas.xaml
    /// </summary>
    public partial class Tasas
    {
        public Tasas()
        {
            InitializeComponent();
            Tabla = "Tasas";
            ConBtnSoloFiltro();
            // Print data is built through this hook, not directly by the page.
            EventoImpCargaDatos = MEventoImpCargaDatos;
        }

        /// <summary>
        /// Copies the first print view's table as "TasasEtiquetas" and puts Numero empty rows in
        /// front of the data rows. Example: Numero 3 with 5 fee rows gives 8 rows, the first 3
        /// empty. It returns without changes when there is no form or the form's first table has no
        /// "Numero" column.
        /// </summary>
        private async Task MEventoImpCargaDatos(PreImpresion mPreImpresion, EventArgs e)
        {
            if (mPreImpresion.MBaseForm == null || !mPreImpresion.MBaseForm.dsForm.Tables[0].Columns.Contains("Numero"))
            {
                return;
            }

            DataTable q = mPreImpresion.dws[0].Table.Copy();
            q.TableName = "TasasEtiquetas";

            int numeroCopias = Convert.ToInt32(mPreImpresion.MBaseForm.dsForm.Tables[0].Rows[0]["Numero"]);
            for (long i = 0; i < numeroCopias; i++)
            {
                // Inserting at index 0 keeps the data rows after all the blank ones.
                q.Rows.InsertAt(q.NewRow(), 0);
            }

            // Any table already named this is dropped first, because adding a second table with
            // the same name to a DataSet throws.
            if (mPreImpresion.ds.Tables.Contains(q.TableName))
            {
                mPreImpresion.ds.Tables.Remove(q.TableName);
            }

            mPreImpresion.ds.Tables.Add(q);
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // The three grid buttons are added only while PrimerLoaded is set, so they are not
            // added again on later loads.
            if (PrimerLoaded)
            {
                Botonera2.AddBoton("", PackIconModernKind.Add, Nueva_Tasa_Click);
                Botonera2.AddBoton("", PackIconModernKind.Minus, Baja_Tasa_Click);
                Botonera2.AddBoton("", PackIconModernKind.Edit, Edicion_Tasa_Click);
            }

            ConAutoBusqueda = false;
            // Retyped to string to hold the fee type code chosen in ComboTasa.
            Filtro.dtFiltro.Columns.Remove("TaTCode");
            Filtro.dtFiltro.Columns.Add("TaTCode", typeof(string));

            // By default the list shows unused fees and hides used ones.
            Filtro.drFiltro["SinUsar"] = true;
            Filtro.drFiltro["Usada"] = false;
            Filtro.DataContext = Filtro.dtFiltro.DefaultView[0];

            // PostCarga, below, sets the dates and runs the first search.
            SetPostCarga(3, 100);

            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, false, false, true, false), null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true);
            ComboUtils.CargaComboAsync(ComboTasa, DbCore.getComboTasaTipos(true), null, true);
        }

        protected override void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // The print is started only when the grid has rows.
            if (DataGridTasas.Items.Count > 0)
            {
                base.Imprimir_Click(sender, e);
            }
            else
            {
                Alertas.Toast("No hay nada a imprimir", ToastTipos.Info);
            }
        }

        private void DataGridTasas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Edicion_Tasa_Click(null, null);
        }

        protected virtual void Nueva_Tasa_Click(object sender, RoutedEventArgs e)
        {
            if (!PedirPrivilegio(GetCode(), TiposPrivilegio.Alta))
            {
                return;
            }

            // ConstanteNuevoId opens the detail dialog in new-fee mode. A true result means the
            // fee was saved, so the page notifies, searches again and moves the grid with
            // DataGridIr.
            if (DGT.TasasDet.Abre(DbCore.ConstanteNuevoId))
            {
                NotificarDatosGuardados(1, new List<string> { "Tasas", "TasaSecciones" });
                Buscar_Click(null, null);
                DataGridIr(DataGridTasas);
            }
        }

        protected virtual async void Baja_Tasa_Click(object sender, RoutedEventArgs e)
        {
            // The privilege is checked before the selection, so the user is asked for it even if
            // no row is selected.
            if (!PedirPrivilegio(GetCode(), TiposPrivilegio.Baja))
            {
                return;
            }

            object o = DataGridTasas.SelectedItem;
            if (o is DataRowView dr)
            {
                // A used fee cannot be deleted; its use must be undone first with SinUsar_Click.
                if (dr["TasFUso"] != DBNull.Value)
                {
                    Alertas.Aviso("No es posible borrar una tasa usada.");
                    return;
                }

                if (await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                {
                    // The grid is refreshed only if the delete reports success.
                    if (await DbCore.delRow("Tasas", (Guid)dr["TasId"], ""))
                    {
                        NotificarDatosGuardados(1, new List<string> { "Tasas", "TasaSecciones" });
                        Buscar_Click(null, null);
                        DataGridIr(DataGridTasas);
                    }
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una tasa.");
            }
        }

        protected virtual void Edicion_Tasa_Click(object sender, RoutedEventArgs e)
        {
            if (PedirPrivilegio(GetCode(), TiposPrivilegio.Edicion))
            {
                if (DataGridTasas.SelectedItem is DataRowView dr)
                {
                    // A used fee is read-only here.
                    if (dr["TasFUso"] != DBNull.Value)
                    {
                        Alertas.Aviso("No es posible editar una tasa usada.");
                        return;
                    }
                    if (DGT.TasasDet.Abre((Guid)dr["TasId"]))
                    {
                        NotificarDatosGuardados(1, new List<string> { "Tasas", "TasaSecciones" });
                        Buscar_Click(null, null);
                        DataGridIr(DataGridTasas);
                    }
                }
                else
                {
                    Alertas.Toast("Por favor seleccione una tasa.");
                }
            }
        }

        /// <summary>
        /// Sets a twelve-month range ending today and shows or hides the date controls to match the
        /// default Usada value (false, so hidden). It then turns auto-search on and runs the first
        /// search.
        /// </summary>
        protected override void PostCarga()
        {
            GDesdeHasta1.FechaReferencia = Ahora.Today;
            Filtro.drFiltro["Desde"] = Ahora.Today.AddMonths(-12);
            Usado_Checked(null, null);
            ConAutoBusqueda = true;
            Buscar_Click(null, null);
        }

        protected override void CargarBotones()
        {
            Botonera.AddBoton("Comprar|Tasas", PackIconMaterialKind.Bank, delegate { Process.Start("https://sedeclave.dgt.gob.es/WEB_Tasas7/"); });
            Botonera.AddBoton("Importar", PackIconMaterialKind.FileImport, Importar_Click);
            // The state buttons act on the grid's selected row.
            Botonera.AddBoton("Estado|Usada", PackIconMaterialKind.CheckboxMarkedOutline, delegate { Usada_Click(null, null); });
            Botonera.AddBoton("Estado|Sin usar", PackIconMaterialKind.CheckboxBlankOutline, delegate { SinUsar_Click(null, null); });
        }

        private void Usada_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridTasas.SelectedItem is DataRowView dr)
            {
                // The "Tasas usada" privilege is checked with the Imprimir type.
                if (!PedirPrivilegio("Tasas usada", TiposPrivilegio.Imprimir))
                {
                    return;
                }

                if (dr["TasFUso"] != DBNull.Value)
                {
                    Alertas.Aviso("Tasa ya en uso");
                    return;
                }

                // An empty or cancelled description leaves the fee unchanged. Otherwise the fee is
                // stamped with today's date, the selected user and the description.
                string o = ModalTexto.Abre("", "Marcar como usada", "Descripción de donde se uso");
                if (!string.IsNullOrEmpty(o))
                {
                    DbCore.SetUsoTasa((Guid)dr["TasId"], Ahora.Today, DbCore.UsuIdSeleccionada, o);
                    NotificarDatosGuardados(1, new List<string> { "Tasas" });
                    Buscar_Click(null, null);
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una tasa.");
            }
        }

        private async void SinUsar_Click(object sender, RoutedEventArgs e)
        {
            object o = DataGridTasas.SelectedItem;
            if (o is DataRowView dr)
            {
                if (!PedirPrivilegio("Tasas SinUsar", TiposPrivilegio.Imprimir))
                {
                    return;
                }

                // This only acts on a fee that is already used; for an unused fee nothing happens
                // and no message is shown.
                if (dr["TasFUso"] != DBNull.Value)
                {
                    if (await Alertas.Pregunta("¿Está seguro de marcar como sin usar?\n\nSi intenta usar una tasa más de una vez en la DGT no será aceptada", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                    {
                        // Clearing the date, user and description together returns the fee to the
                        // unused state that Usada_Click and the edit checks test for.
                        DbCore.SetUsoTasa((Guid)dr["TasId"], DBNull.Value, DBNull.Value, DBNull.Value);
                        NotificarDatosGuardados(1, new List<string> { "Tasas" });
                        Buscar_Click(null, null);
                    }
                }
            }
            else
            {
                Alertas.Toast("Por favor seleccione una tasa.");
            }
        }

        protected override async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // Every early return calls EndWait to match the Wait call on the same grids.
            if (Filtro == null || Filtro.dtFiltro == null)
            {
                EndWait(DataGridTasas, DataGridTasas, DataGridTotal);
                return;
            }
            DataRow drFiltro = Filtro.drFiltro;

            Wait(DataGridTasas, DataGridTasas, DataGridTotal);
            FiltroTexto = Filtro.FiltroTexto;

            // Validar filtros antes de proceder con la búsqueda
            if (!GDesdeHasta1.Validate(false))
            {
                EndWait(DataGridTasas, DataGridTasas, DataGridTotal);
                return;
            }

            // The date casts rely on the Validate call above. The notes and fee-number text boxes
            // are passed as free-text filters.
            DataSet ds = await DbCore.GetTasasListado((DateTime)drFiltro["Desde"], (DateTime)drFiltro["Hasta"], (bool)drFiltro["SinUsar"], (bool)drFiltro["Usada"], drFiltro["TaTCode"], drFiltro["SecId"], drFiltro["UsuId"], TextBoxObs.Text, TextBoxNTasa.Text);

            AsignarDataGrid(DataGridTasas, ds.Tables["Tasas"]);
            AsignarDataGrid(DataGridResumen, ds.Tables["Resumen"]);
            AsignarDataGrid(DataGridTotal, ds.Tables["Total"]);
            // Selects the single total row.
            DataGridTotal.SelectedIndex = 0;
        }

        private void Importar_Click(object sender, RoutedEventArgs e)
        {
            // The "Tasas Importar" privilege is checked with the Imprimir type.
            if (!PedirPrivilegio("Tasas Importar", TiposPrivilegio.Imprimir))
            {
                return;
            }

            OpenFileDialog op = new OpenFileDialog { Filter = "Xml|*.xml", FileName = "*.xml" };
            // Starts in the folder last used for an import, stored under "DirTasas". It falls back
            // to the Personal folder when no folder is stored or the stored one no longer exists.
            string initdir = ConfigLocal.Read("DirTasas", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            if (!System.IO.Directory.Exists(initdir))
            {
                initdir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            op.InitialDirectory = initdir;
            if (op.ShowDialog() == true)
            {
                ConfigLocal.Write("DirTasas", System.IO.Path.GetDirectoryName(op.FileName));
                DGT.TasasImportacion.Abre(op.FileName);
                // The list is searched again once the import dialog closes.
                Buscar_Click(null, null);
            }
        }

        private void Usado_Checked(object sender, RoutedEventArgs e)
        {
            // The use-date label and the date range are shown only when the Usada filter is on.
            LabelFechaUso.Visibility = (bool)Filtro.drFiltro["Usada"] ? Visibility.Visible : Visibility.Collapsed;
            GDesdeHasta1.Visibility = (bool)Filtro.drFiltro["Usada"] ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
