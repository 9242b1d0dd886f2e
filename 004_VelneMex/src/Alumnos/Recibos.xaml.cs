/*
 * Shows a student's receipts with their VAT breakdown and totals, along with the payments not yet
 * covered by a receipt. From here the user can view, delete, print or create receipts. The student
 * id captured at construction drives every query in CargaDatos, and OnUnloaded writes it back to
 * the shared selected id. Payments are marked through a _Selected column that double click
 * toggles. CargaDatos preselects the payments matching the last one's day and payment method, and
 * Recibo_Click requires all marked payments to share both before it opens the invoice modal in
 * receipt mode. Each action that changes data reloads through CargaDatos.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Alumnos {
    /// <summary>
    /// Lógica de interacción para Recibos.xaml
    /// </summary>
    public partial class Recibos:Controles.BaseDetalle {
        /// <summary>
        /// Unreceipted payments for the student, filled by CargaDatos; Recibo_Click reads its
        /// _Selected flags, and the payments button bar stays disabled while this table is being
        /// replaced.
        /// </summary>
        System.Data.DataTable dtPagos;
        public override bool SinControlPrivilegiosEditar() {
            return true;
        }

        /// <summary>
        /// Copy of the shared selected id taken at construction, so other forms that change
        /// DbCore.IdSeleccionado meanwhile do not change which student this view queries.
        /// </summary>
        Guid TempIdSeleccionado = Guid.Empty;
        public Recibos() {
            InitializeComponent();
            Tabla = "Clientes";
            conBtnImprimir = false;
            TempIdSeleccionado = Controles.Base.DbCore.IdSeleccionado;
        }

        protected override async Task OnLoaded() {
            await base.OnLoaded();
            // Button bars and the totals grid's visibility are set up only on the first load, so
            // reloading the view does not add duplicate buttons.
            if (base.PrimerLoaded) {
                if (!GetPrivilegio("AlumnoRecibosTotal", TorleLio.TiposPrivilegio.Escritura))
                    DataGridTotal.Visibility = Visibility.Collapsed;

                BotoneraRecibos.Clear();
                BotoneraRecibos.AddBoton("Recibos   ");
                BotoneraRecibos.AddBoton("Ver", MahApps.Metro.IconPacks.PackIconEntypoKind.Eye, Ver_Click);
                BotoneraRecibos.AddBoton("Eliminar", MahApps.Metro.IconPacks.PackIconMaterialKind.Close, Eliminar_Click);
                BotoneraRecibos.AddBoton("Imprimir", MahApps.Metro.IconPacks.PackIconModernKind.Print, Imprimir_Click);

                BotoneraPagos.Clear();
                BotoneraPagos.AddBoton("Pagos sin recibo   ");
                BotoneraPagos.AddBoton("Generar recibo de pago", MahApps.Metro.IconPacks.PackIconEntypoKind.MinusCircled, Recibo_Click);


            }
        }

        protected override async Task OnUnloaded() {
            // Restores the id this view was opened with, so the shared selection points at this
            // student again after any nested form changed it.
            Controles.Base.DbCore.IdSeleccionado = TempIdSeleccionado;
            await base.OnUnloaded();
        }

        protected override async Task CargaDatos() {
            EnCargaDatos = true;
            // Both branches below re-enable the payments bar and clear EnCargaDatos, whether or
            // not the data arrived.
            BotoneraPagos.IsEnabled = false;

            DataSet myDatasets = await Controles.Base.DbCore.getBusRecibos(TempIdSeleccionado);
            // At least three tables are expected: the first goes to the receipts grid, the second
            // to the VAT grid and the third to the totals grid; a shorter result ends in
            // SinSeleccion(false).
            if (myDatasets.Tables != null && myDatasets.Tables.Count>=3) {
                DataGrid1.DataContext = myDatasets.Tables[0];
                DataGridIva.DataContext = myDatasets.Tables[1].DefaultView;
                DataGridTotal.DataContext = myDatasets.Tables[2];
                DataGridTotal.SelectedIndex = 0;
                var tInf = await Controles.Base.DbCore.getDatosFacturacion(TempIdSeleccionado, true);
                TextBoxObjetivo.Text = tInf.ToString();

                dtPagos = await Controles.Base.DbCore.getAlumnosPagosSinRecibo(TempIdSeleccionado);
                // Preselects payments with the same day, compared as dd/MM/yyyy text so the time
                // of day is ignored, and the same PagFPaId as the last row. Example: rows (day 1,
                // A), (day 2, A), (day 2, B), (day 2, A) leave only the second and fourth marked.
                if (dtPagos.Rows.Count > 0) {
                    Guid lastPagFPaId = Controles.Base.Fun.GuidorEmpty( dtPagos.Rows[dtPagos.Rows.Count-1]["PagFPaId"]);
                    string lastFecha = ((DateTime)dtPagos.Rows[dtPagos.Rows.Count - 1]["PagFecha"]).ToString("dd/MM/yyyy");
                    foreach (DataRow dr in dtPagos.Rows) {
                        dr["_Selected"] = ((DateTime)dr["PagFecha"]).ToString("dd/MM/yyyy") == lastFecha && Controles.Base.Fun.GuidorEmpty(dr["PagFPaId"]) == lastPagFPaId;
                    }
                }
                DataGridPagos.DataContext = dtPagos.DefaultView;
                BotoneraPagos.IsEnabled = true;
                EnCargaDatos = false;
            } else {
                BotoneraPagos.IsEnabled = true;
                EnCargaDatos = false;
                SinSeleccion(false);
            }
        }

        protected override async Task<bool> NuevosDatos() {
            return await base.NuevosDatos();
        }

        protected override async Task CargaCombos() {


        }
        protected override bool GrabaDatos() {
            return true;
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        }

        /// <summary>
        /// Opens the selected receipt in the invoice detail modal after setting the static
        /// TabFacturas fields to income and receipt, then reloads so any change made there shows in
        /// the grids.
        /// </summary>
        private void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            DataRowView dr = DataGrid1.SelectedItem as DataRowView;
            if (dr != null) {

                VelneMex.Facturas.TabFacturas.EsIngresos = true;
                VelneMex.Facturas.TabFacturas.TipoFactura = VelneMex.Facturas.TabFacturas.TiposFacturas.Recibo;
                //abrir frm detalle
                VelneMex.Facturas.ModalDetFacturas.Abre((Guid)dr["FraId"]);
                CargaDatos();
            } else {
                Controles.Base.Alertas.Toast("Por favor seleccione un recibo.");
            }
        }
        private void Ver_Click(object sender, RoutedEventArgs e) {
            // Reuses the double-click handler, which reads only DataGrid1's selection and ignores
            // both arguments.
            DataGrid1_MouseDoubleClick(null, null);
        }
        /// <summary>
        /// Toggles the _Selected mark of the row selected in the payments grid; the edit goes
        /// through the DataRowView, so it lands in dtPagos, which Recibo_Click reads.
        /// </summary>
        private void DataGridCargos_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            DataRowView dr = DataGridPagos.SelectedItem as DataRowView;
            if (dr != null) {
                dr["_Selected"] = !(bool)dr["_Selected"];
            } else {
                Controles.Base.Alertas.Toast("Por favor seleccione un pago.");
            }
        }

        private void Recibo_Click(object sender, RoutedEventArgs e) {
            DataTable dtPagosSelecc = new DataTable();
            // If nothing is marked, the user is told to mark a payment and nothing else happens;
            // otherwise the marked rows are copied into a new table named Pagos, which is what the
            // modal receives.
            if (dtPagos.Select("_Selected=True").Length == 0) {
                Controles.Base.Alertas.Aviso("Use doble click para marcar algún pago");
                return;
            } else {
                dtPagosSelecc = dtPagos.Select("_Selected=True").CopyToDataTable();
                dtPagosSelecc.TableName = "Pagos";
            }
            // Every marked payment must match the first one's day and PagFPaId; a single mismatch
            // aborts before any TabFacturas field is changed.
            if (dtPagosSelecc.Rows.Count > 0) {
                Guid PriPagFPaId = Controles.Base.Fun.GuidorEmpty(dtPagosSelecc.Rows[0]["PagFPaId"]);
                string PriFecha = ((DateTime)dtPagosSelecc.Rows[0]["PagFecha"]).ToString("dd/MM/yyyy");
                foreach (DataRow dr in dtPagosSelecc.Rows) {
                    if (((DateTime)dr["PagFecha"]).ToString("dd/MM/yyyy") != PriFecha || Controles.Base.Fun.GuidorEmpty(dr["PagFPaId"]) != PriPagFPaId) {
                        Controles.Base.Alertas.Aviso("Los pagos del recibo seleccionados deben tener la misma fecha y forma de pago.");
                        return;
                    }
                }
            }
            // Clears AntDirId, AntFPaId and AntFecha before opening the modal with the new-record
            // id and the chosen payments, then reloads the lists.
            EnCargaDatos = true;
            VelneMex.Facturas.TabFacturas.EsIngresos = true;
            VelneMex.Facturas.TabFacturas.TipoFactura = VelneMex.Facturas.TabFacturas.TiposFacturas.Recibo;
            VelneMex.Facturas.TabFacturas.AntDirId = Guid.Empty;
            VelneMex.Facturas.TabFacturas.AntFPaId = Guid.Empty;
            VelneMex.Facturas.TabFacturas.AntFecha = DateTime.MinValue;
            //abrir frm crear
            VelneMex.Facturas.ModalDetFacturas.Abre(Controles.Base.DbCore.ConstanteNuevoId, dtPagosSelecc);
            CargaDatos();
        }

        /// <summary>
        /// Deletes the selected receipt's FraCab row only after the delete privilege is granted and
        /// the user confirms; AntDirId and AntFPaId are cleared first, then the list reloads and
        /// the FraCab change is notified.
        /// </summary>
        private async void Eliminar_Click(object sender, RoutedEventArgs e) {
            var Row = DataGrid1.SelectedItem;
            DataRowView dr = Row as DataRowView;
            if (dr != null) {
                if (PedirPrivilegio(GetCode(), TorleLio.TiposPrivilegio.Delete) == true) {
                    if (await Controles.Base.Alertas.Pregunta("¿Está seguro de eliminar?", Controles.Alertas.TiposPregunta.AceptarCancelar) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative) {
                        // CHAPUZADA PORQUE SI NO TRAE LA SEGUNDA FACTURA POR DEFECTO
                        VelneMex.Facturas.TabFacturas.AntDirId = Guid.Empty;
                        VelneMex.Facturas.TabFacturas.AntFPaId = Guid.Empty;
                        await Controles.Base.DbCore.delRow("FraCab", (Guid)dr["FraId"]);
                        CargaDatos();
                        NotificarDatosGuardados(1, "FraCab");
                    }
                }
            } else {
                Controles.Base.Alertas.Toast("Por favor seleccione un recibo.");
            }
        }
        /// <summary>
        /// Prints the selected receipt unless FraBorrador marks it as a draft.
        /// </summary>
        protected override async void Imprimir_Click(object sender, RoutedEventArgs e) {
            var Row = DataGrid1.SelectedItem;
            DataRowView dr = Row as DataRowView;
            if (dr != null) {
                if ((bool)dr["FraBorrador"] == true) {
                    Controles.Base.Alertas.Toast("Los recibos en borrador no se pueden imprimir.", Controles.ToastTipos.Warning);
                } else {
                    DataSet dsImp = await Controles.Base.DbCore.getFacturasImpLista(Controles.Base.Fun.ToSql(dr["FraId"]));
                    DataTable dtImp = dsImp.Tables["FraLin"];
                    VelneMex.Facturas.TabFacturas.TipoFactura = VelneMex.Facturas.TabFacturas.TiposFacturas.Recibo;
                    // Pads FraLin with blank lines that carry the receipt's FraId until the count
                    // is a multiple of 30: 12 lines become 30 and 31 become 60, while 0 or 30 stay
                    // unchanged.
                    while (dtImp.Rows.Count % 30 != 0) {
                        dtImp.Rows.Add(dtImp.NewRow());
                        dtImp.Rows[dtImp.Rows.Count - 1]["FrLFraId"] = (Guid)dr["FraId"];
                    }
                    // Adds the FraSeries row referenced by FraFrSId to the data set passed to the
                    // preview.
                    dsImp.Tables.Add(await Controles.Base.DbCore.getTable("FraSeries",(Guid)dr["FraFrSId"])); 
                    // The title is the receipt type name followed by " ingresos"; Impreso is
                    // recorded only when PreImpresion.Abre returns true.
                    if (Impresion.PreImpresion.Abre("Detalles", VelneMex.Facturas.TabFacturas.TipoFactura.ToString() + " ingresos", dsImp)) {
                        Impreso(NombreTab, Tabla);
                    } else {
                        return;
                    }
                }
            } else {
                Controles.Base.Alertas.Toast("Por favor seleccione una recibo.");
            }
        }

    }
}
