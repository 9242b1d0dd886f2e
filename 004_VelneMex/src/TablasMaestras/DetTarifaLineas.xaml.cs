/*
 * Edits the lines of the selected tariff, together with a grid of checkboxes that records which
 * tariff options apply to each line. CargaOpciones loads three tables: the lines, the options, and
 * the line-option links. Lines and links go into dsBase. Each option becomes a label and a
 * checkbox column. The links are pivoted into dtTarifaLinOpcInvertido, with one row per line and
 * one bool column per option id, and this table feeds DataGridOpciones. The two grids are kept
 * row-aligned and scroll together. GrabaDatos drops incomplete lines, writes the checkbox values
 * back into the link rows, saves through the base class, and then applies newly added lines to
 * active students.
 */
#pragma warning disable 1591

namespace VelneMex.TablasMaestras
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Threading;
    using MahApps.Metro.Controls.Dialogs;
    using System.CodeDom.Compiler;
    using VelneMex.Controles;
    using static VelneMex.Controles.Base;

    /// <summary>
    /// Lógica de interacción para DetTarifaLineas
    /// </summary>
    public partial class DetTarifaLineas : BaseDetalle
    {
        public DetTarifaLineas()
        {
            InitializeComponent();
            Tabla = "Tarifas";
            dsBaseCargaLibre = true;
            PanelCampos = null;
            DataGrid1.IsReadOnly = false;
            // DataGrid1 shows no vertical scroll bar. Its vertical position follows
            // DataGridOpciones through the two ScrollChanged handlers.
            DataGrid1.MargenScroll = 0;
            DataGrid1.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        }

        protected override async Task OnLoaded()
        {
            TituloSel1.Nombre =
                Traduce("Tipo de permiso: ") + BusTarifas.PTiNombre + Environment.NewLine +
                Traduce("Permiso: ") + BusTarifas.PerNombre + Environment.NewLine +
                Traduce("Tarifa: ") + await DbCore.GetCampoSeleccionado("Tarifas", "Nombre");

            ComboUtils.CargaItemsSourceAsync(ComboTarifaCargo, DbCore.getComboTarifaCargos(false));
            ComboUtils.CargaItemsSourceAsync(ComboConceptos, DbCore.getComboConceptosTarifa(BusTarifas.PTiCode));
            await base.OnLoaded();
        }

        /// <summary>
        /// Reloading always rebuilds all three tables and both grids. CopiarTarifa_Click also calls
        /// this after a successful copy.
        /// </summary>
        protected override async Task CargaDatos()
        {
            await CargaOpciones();
        }

        protected override bool GrabaDatos()
        {
            // Nothing is saved, and false is returned, unless both the line table and the link
            // table are loaded.
            if (dtTarifaLineas == null || dtTarifaLinOpc == null)
            {
                return false;
            }

            var toDel = new List<DataRow>();
            var lineasNuevasGrabar = new List<DataRow>();

            // Holds the value returned by the last AddTarifaLineaAlumnosActivos call, and that
            // value decides whether the closing notice is shown.
            int actCount = 0;

            foreach (DataRow row in dtTarifaLineas.Rows)
            {
                // A line without a charge moment, concept or name is discarded instead of saved.
                // Complete lines created in this session are queued for the post-save step.
                if (row["TaLTaCCode"].IsNullOrDbNull() || row["TaLConId"].IsNullOrDbNull() || row["TaLNombre"].IsNullOrDbNull())
                {
                    toDel.Add(row);
                }
                else if (TarifaLineasAdd.Contains((Guid)row["TaLId"]))
                {
                    lineasNuevasGrabar.Add(row);
                }
            }

            // Each discarded line is removed from the links, the pivot and the lines, matched by
            // TaLId, so no table keeps rows for it.
            foreach (DataRow row in toDel)
            {
                foreach (DataRow row2 in dtTarifaLinOpc.Select("TLOTaLId = '" + row["TaLId"].ToString() + "'"))
                {
                    dtTarifaLinOpc.Rows.Remove(row2);
                }
                dtTarifaLinOpcInvertido.Rows.Remove(dtTarifaLinOpcInvertido.Select("TaLId = '" + row["TaLId"].ToString() + "'")[0]);
                dtTarifaLineas.Rows.Remove(row);
            }

            // Pivot column 0 is TaLId and every later column is named after an option id. Each
            // cell is copied to the link row with that line and option. For example, if a line's
            // row has false under option O2, that line's O2 link gets TLOActivo = false. Cells
            // with no matching link row are ignored.
            foreach (DataRow row in dtTarifaLinOpcInvertido.Rows)
            {
                for (int r = 1; r < dtTarifaLinOpcInvertido.Columns.Count; r++)
                {
                    var tlo = dtTarifaLinOpc.Select("TLOTaLId = '" + row["TaLId"].ToString() + "' and TLOTaOId = '" + dtTarifaLinOpcInvertido.Columns[r].ColumnName + "'");

                    if (tlo.Length > 0)
                    {
                        tlo[0]["TLOActivo"] = row[r];
                    }
                }
            }

            bool result = base.GrabaDatos();

            if (result) // Para no hacer las consultas de más si no se ha podido grabar la tarifa
            {
                foreach (DataRow row in lineasNuevasGrabar)
                {
                    // Each queued new line is applied to active students only after the tariff has
                    // saved. It is then removed from TarifaLineasAdd, so a later save does not
                    // apply it again.
                    if (row["TaLId"] != null && row["TaLId"] != DBNull.Value)
                    {
                        actCount = DbCore.AddTarifaLineaAlumnosActivos((Guid)row["TaLId"]);
                        TarifaLineasAdd.Remove((Guid)row["TaLId"]);
                    }
                }
            }

            // The notice reports the count from the last line processed and appears only when that
            // count is positive.
            if (actCount > 0)
            {
                Alertas.Aviso("Se han incluido las líneas de tarifas nuevas en " + actCount.ToString() + " alumnos activos.", null);
            }

            return result;
        }

        /// <summary>
        /// The tariff's options. ButtonAdd_Click uses them to create one link row per option for a
        /// new line.
        /// </summary>
        DataTable dtTarifaOpciones;
        /// <summary>
        /// The pivot view of the links. It is not added to dsBase, so the base save sees only lines
        /// and links, and GrabaDatos copies the pivot values back into the links first.
        /// </summary>
        DataTable dtTarifaLinOpcInvertido;

        private async Task CargaOpciones()
        {
            Wait(DataGridOpciones);

            // A fresh DataSet replaces the previous tables on every load, so any unsaved edits in
            // them are dropped.
            dsBase = new DataSet();
            DataTable dt = await DbCore.getDetTarifaLineas(DbCore.IdSeleccionado);
            // Any change to a line row enables BtnCancelar.
            dt.RowChanged += delegate (object s, DataRowChangeEventArgs e) { BtnCancelar.IsEnabled = true; };
            // Horizontal scrolling stays hidden during the load. A deferred call restores it to
            // Auto after AplicaTipoCampos has run.
            DataGrid1.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            DataGrid1.DataContext = dt.DefaultView;
            dt.TableName = "TarifaLineas";
            dsBase.Tables.Add(dt);

            dt = await DbCore.getDetTarifaOpciones(DbCore.IdSeleccionado);
            dt.TableName = "TarifaOpciones";
            dtTarifaOpciones = dt;

            PanelOpcionesInner.Children.Clear();
            DataGridOpciones.Columns.Clear();
            Label lab = new Label();
            // Each option adds a label to PanelOpcionesInner, whose height is set to the column
            // width. It also adds a checkbox column bound to the pivot column named after the
            // option's TaOId.
            foreach (DataRow row in dt.Rows)
            {
                lab = new Label()
                {
                    Height = OpcionesWidth,
                    Content = row["TaONombre"].ToString()
                };

                PanelOpcionesInner.Children.Add(lab);

                DataGridCheckBoxColumn col = new DataGridCheckBoxColumn()
                {
                    Header = " ",
                    Width = (DataGridLength)OpcionesWidth,
                    CanUserReorder = false,
                    CanUserResize = false,
                    CanUserSort = false,
                    Binding = new Binding(row["TaOId"].ToString())
                };

                DataGridOpciones.Columns.Add(col);
            }
            // The options area gets OpcionesWidth per option plus 20. For example, 4 options give
            // 4 × 30 + 20 = 140.
            MainGrid.ColumnDefinitions[1].Width = new GridLength(dt.Rows.Count * OpcionesWidth + 20);

            dtTarifaLinOpcInvertido = new DataTable("TarifaLinOpcInvertido");
            dtTarifaLinOpcInvertido.Columns.Add("TaLId", typeof(Guid));
            // There is one bool pivot column per distinct option id, defaulting to false. A line
            // with no link for an option therefore shows that option unchecked.
            foreach (DataRow row in dt.Rows)
            {
                if (!dtTarifaLinOpcInvertido.Columns.Contains(row["TaOId"].ToString()))
                {
                    dtTarifaLinOpcInvertido.Columns.Add(row["TaOId"].ToString(), typeof(Boolean));
                    dtTarifaLinOpcInvertido.Columns[row["TaOId"].ToString()].DefaultValue = false;
                }
            }

            dt = await DbCore.getDetTarifaLinOpc(DbCore.IdSeleccionado);
            // The rest of the load runs only if dsBase is still set after the awaited query.
            // Either way, the wait indicator on DataGridOpciones is ended.
            if (dsBase != null)
            {
                dt.TableName = "TarifaLinOpc";
                dsBase.Tables.Add(dt);
                // Starting from Guid.Empty makes the first link row open the first pivot row.
                Guid TaLId = Guid.Empty;
                // A new pivot row starts whenever TLOTaLId changes from the previous link. Each
                // link then sets its option's cell on the latest pivot row. For example, links
                // (L1,O1,true), (L1,O2,false), (L2,O1,true) give L1{O1 true, O2 false} and L2{O1
                // true, O2 false by default}. Pivot rows follow the order in which line ids appear
                // in the links.
                foreach (DataRow row in dt.Rows)
                {
                    if (TaLId != (Guid)row["TLOTaLId"])
                    {
                        TaLId = (Guid)row["TLOTaLId"];
                        DataRow newrow = dtTarifaLinOpcInvertido.NewRow();
                        newrow["TaLId"] = TaLId;
                        dtTarifaLinOpcInvertido.Rows.Add(newrow);
                    }

                    dtTarifaLinOpcInvertido.Rows[dtTarifaLinOpcInvertido.Rows.Count - 1][row["TLOTaOId"].ToString()] = row["TLOActivo"];
                }
                // Checkbox changes in the pivot also enable BtnCancelar.
                dtTarifaLinOpcInvertido.RowChanged += delegate (object s, DataRowChangeEventArgs e) { BtnCancelar.IsEnabled = true; };
                DataGridOpciones.DataContext = dtTarifaLinOpcInvertido.DefaultView;
                CalculaHash(false);

                LanzaEnOtroHilo((sender, e) =>
                {
                    DataGrid1.AplicaTipoCampos();
                    DataGrid1.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                });

                // A later deferred call focuses DataGrid1 and selects its first row, if there is
                // one.
                LanzaEnOtroHilo(500, (sender, e) =>
                {
                    DataGrid1.Focus();
                    if (DataGrid1.Items.Count > 0)
                    {
                        DataGrid1.SelectedIndex = 0;
                    }
                });

                EndWait(DataGridOpciones);
            }
            else
            {
                EndWait(DataGridOpciones);
            }
        }

        private void DataGridOpciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // DataGridOpciones never keeps a selection, because any selection is cleared as soon
            // as it is made.
            DataGridOpciones.SelectedItem = null;
        }

        private DataTable dtTarifaLineas { get { return dsBase.Tables["TarifaLineas"]; } }
        private DataTable dtTarifaLinOpc { get { return dsBase.Tables["TarifaLinOpc"]; } }
        /// <summary>
        /// Ids of lines created in this session and not yet saved or deleted. GrabaDatos uses them
        /// to apply new lines to active students, and ButtonDel_Click removes an id when its line
        /// is deleted.
        /// </summary>
        private HashSet<Guid> TarifaLineasAdd = new HashSet<Guid>();
        /// <summary>
        /// Shared by the option label height, each checkbox column width and the width of the
        /// options area.
        /// </summary>
        private int OpcionesWidth = 30;

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            object seleccion = ModalCombo.Abre("Momento del cargo", DbCore.getComboTarifaCargos(false));

            if (seleccion == null)
            {
                return;
            }

            string TaLTaCCode = seleccion.ToString();

            // The new line goes after the last existing line with the same charge moment, or at
            // the end if there is none. For example, with codes [A,B,A,C], choosing A gives Pos =
            // 3, so the row lands before C.
            int Pos = dtTarifaLineas.Rows.Count;
            for (int x = 0; x < dtTarifaLineas.Rows.Count; x++)
            {
                if (dtTarifaLineas.Rows[x]["TaLTaCCode"].ToString() == TaLTaCCode)
                {
                    Pos = x + 1;
                }
            }

            Guid TaLId = Guid.NewGuid();
            TarifaLineasAdd.Add(TaLId);

            DataRow row;

            row = dtTarifaLineas.NewRow();
            row["TaLId"] = TaLId;
            row["TaLTarId"] = DbCore.IdSeleccionado;
            row["TaLUnidades"] = 1;
            row["TaLImporte"] = 0;
            row["TaLPersonalizable"] = false;
            row["TaLTaCCode"] = TaLTaCCode;
            row["_TaLVisNCExa"] = (TaLTaCCode == "ExC" || TaLTaCCode == "ExM" || TaLTaCCode == "ExT");
            row["TaLFAlta"] = Ahora.Now;
            row["TaLPrintContrato"] = false;
            row["TaCNombre"] = DbCore.GetCampoNoAsync("Fijas.TarifaCargos", "TaCNombre", TaLTaCCode);
            row["_EsTasa"] = false;
            row["TaLNCExa"] = 0;
            dtTarifaLineas.Rows.InsertAt(row, Pos);

            DataGrid1.SelectedItem = DataGrid1.Items[Pos];

            // A pivot row with every option checked is inserted at the same index, which keeps the
            // two grids row-aligned. One active link row is then added per option.
            row = dtTarifaLinOpcInvertido.NewRow();
            row[0] = TaLId;
            for (int x = 1; x < dtTarifaLinOpcInvertido.Columns.Count; x++)
            {
                row[x] = true;
            }
            dtTarifaLinOpcInvertido.Rows.InsertAt(row, Pos);

            foreach (DataRow drow in dtTarifaOpciones.Rows)
            {
                row = dtTarifaLinOpc.NewRow();
                row["TLOId"] = Guid.NewGuid();
                row["TLOTaOId"] = drow["TaOId"];
                row["TLOTaLId"] = TaLId;
                row["TLOActivo"] = true;
                dtTarifaLinOpc.Rows.Add(row);
            }
        }

        private async void ButtonDel_Click(object sender, RoutedEventArgs e)
        {
            if (dtTarifaLineas == null || dtTarifaLinOpc == null)
            {
                return;
            }

            object selected = DataGrid1.SelectedItem;
            DataRowView dr = selected as DataRowView;
            if (dr != null)
            {
                if (await Alertas.Pregunta("¿Está seguro de eliminar?", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
                {
                    // The line is deleted in the database immediately, with its link rows (by
                    // TLOTaLId) deleted before the line itself. It is then removed from the three
                    // local tables and changes are accepted. dr[0] is taken to be TaLId.
                    TarifaLineasAdd.Remove((Guid)dr[0]);

                    await DbCore.delRow(dtTarifaLinOpc.TableName, (Guid)dr[0], "TLOTaLId");
                    await DbCore.delRow(dtTarifaLineas.TableName, (Guid)dr[0]);

                    string taLId = dr[0].ToString();
                    dtTarifaLineas.Rows.Remove(dtTarifaLineas.Select(dtTarifaLineas.Columns[0].ColumnName + " = '" + taLId + "'")[0]);
                    dtTarifaLinOpcInvertido.Rows.Remove(dtTarifaLinOpcInvertido.Select(dtTarifaLinOpcInvertido.Columns[0].ColumnName + " = '" + taLId + "'")[0]);
                    foreach (DataRow row in dtTarifaLinOpc.Select("TLOTaLId = '" + taLId + "'"))
                    {
                        dtTarifaLinOpc.Rows.Remove(row);
                    }
                    dtTarifaLineas.AcceptChanges();
                    dtTarifaLinOpc.AcceptChanges();
                    dtTarifaLinOpcInvertido.AcceptChanges();

                    // Reports both affected tables as saved.
                    NotificarDatosGuardados(2, new List<string>() { dtTarifaLinOpc.TableName, dtTarifaLineas.TableName }, true);
                    Alertas.Toast("Eliminado con éxito", ToastTipos.Success);
                }
            }
        }

        /// <summary>
        /// Set while the concept handler writes into the row, so selection events raised by those
        /// writes are ignored. It is reset in a deferred call, after those events have passed.
        /// </summary>
        private bool EnCambioConcepto;

        private void SomeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EnCambioConcepto)
            {
                return;
            }

            try
            {
                if (DataGrid1.SelectedItem is DataRowView drv)
                {
                    if (sender is ComboBox cb)
                    {
                        if (cb.SelectedItem is DataRowView drvc)
                        {
                            var conNombre = drvc["Display"].ToString();

                            object obj = DbCore.GetCampoNoAsync("Fijas.TasaTipos", "TaTImporte", drvc["ConTaTCode"].ToString());

                            // The concept is copied only when the user picks a different one from
                            // an open dropdown, or when the line has no name yet. If the concept's
                            // tax type has an amount in Fijas.TasaTipos, the line takes that
                            // amount, becomes non-customisable and is marked as a tax. Otherwise
                            // it is only unmarked.
                            if ((cb.IsDropDownOpen && drv["TaLNombre"].ToString() != conNombre) || string.IsNullOrEmpty(drv["TaLNombre"].ToString()))
                            {
                                EnCambioConcepto = true;

                                drv["TaLNombre"] = conNombre;
                                drv["ConNombre"] = conNombre;
                                if (obj != null)
                                {
                                    drv["TaLImporte"] = obj;
                                    drv["TaLPersonalizable"] = false;
                                    drv["_EsTasa"] = true;
                                }
                                else
                                {
                                    drv["_EsTasa"] = false;
                                }
                                DataGrid1.CommitEdit();
                                dsBase.Tables[0].AcceptChanges();
                            }
                        }
                    }
                }
            }
            finally
            {
                if (EnCambioConcepto)
                {
                    LanzaEnOtroHilo((sender2, e2) => { EnCambioConcepto = false; });
                }
            }
        }

        /// <summary>
        /// Stops the two ScrollChanged handlers from triggering each other endlessly when one sets
        /// the other grid's offset.
        /// </summary>
        private bool EnSincroScroll;

        private void DataGridOpciones_ScrollChanged(object sender, RoutedEventArgs e)
        {
            if (EnSincroScroll)
            {
                return;
            }

            try
            {
                EnSincroScroll = true;

                ScrollViewer dataGridScrollViewer = Fun.GetVisualChild<ScrollViewer>(DataGrid1);
                ScrollViewer dataGridOptionsScrollViewer = Fun.GetVisualChild<ScrollViewer>(DataGridOpciones);

                // Scrolling the options grid moves the lines grid to the same vertical offset.
                // DataGrid1_ScrollChanged does the reverse.
                dataGridScrollViewer.ScrollToVerticalOffset(dataGridOptionsScrollViewer.VerticalOffset);
            }
            finally
            {
                EnSincroScroll = false;
            }
        }

        private void DataGrid1_ScrollChanged(object sender, RoutedEventArgs e)
        {
            if (EnSincroScroll)
            {
                return;
            }

            try
            {
                EnSincroScroll = true;

                ScrollViewer dataGridScrollViewer = Fun.GetVisualChild<ScrollViewer>(DataGrid1);
                ScrollViewer dataGridOptionsScrollViewer = Fun.GetVisualChild<ScrollViewer>(DataGridOpciones);

                dataGridOptionsScrollViewer.ScrollToVerticalOffset(dataGridScrollViewer.VerticalOffset);
            }
            finally
            {
                EnSincroScroll = false;
            }
        }

        private void DataGrid1_Selected(object sender, RoutedEventArgs e)
        {
            // Selecting a cell starts editing straight away, so a single click is enough to edit.
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                ((DataGrid)sender).BeginEdit(e);
            }
        }

        private void CopiarTarifa_Click(object sender, RoutedEventArgs e)
        {
            // The lines are reloaded only if the copy dialog was accepted.
            if (CopiarTarifa.Abre(true))
            {
                CargaDatos();
            }
        }

        private void ModificarTarifa_Click(object sender, RoutedEventArgs e)
        {
            ModificarTarifa.Abre();
        }

        private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
        {
        }

        protected override DataSet DsImprimir()
        {
            return base.DsImprimir();
        }

        private async void ActualizarTasas_Click(object sender, RoutedEventArgs e)
        {
            if (await Alertas.Pregunta("¿Está seguro de actualizar?", Alertas.TiposPregunta.AceptarCancelar) == MessageDialogResult.Affirmative)
            {
                int cuantos = 0;

                try
                {
                    // The update runs synchronously under a wait cursor, and the finally block
                    // restores the cursor even if the update throws.
                    Mouse.OverrideCursor = Cursors.Wait;
                    cuantos = DbCore.ActualizarImporteTasas();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }

                if (cuantos > 0)
                {
                    // A positive count is reported as changes to both client tariff lines and
                    // tariff lines.
                    NotificarDatosGuardados(cuantos, new List<string> { "ClienteTarifaLineas", "TarifaLineas" }, true);
                    Alertas.Toast("Actualizado con éxito", ToastTipos.Success);
                }
                else
                {
                    Alertas.Toast("No hay nada que actualizar", ToastTipos.Success);
                }
            }
        }
    }
}

#pragma warning restore 1591
