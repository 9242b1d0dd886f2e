/*
 * Builds a corrective invoice from an existing one and saves it. CargaDatosDatosRectificacion must
 * run first: it stores the original invoice id, the kind of correction, the totals tables and the
 * original data set, and CargaDatos copies that data set into dsBase as a new invoice linked to
 * the original. Edits to lines pass through the FraLin RowChanged handler into RefrescaLinea,
 * which works out each line's amounts, and then into RefrescaIvas, which adds them per tax rate
 * into dtsOriginal[1] and for the whole invoice into dtsOriginal[2]. On save, GrabaDatos picks a
 * path by the kind of correction. Annulment saves the negated original lines, difference saves
 * only the per-line changes, and substitution writes a negated credit invoice and then saves the
 * edited lines as a new charge invoice. Each path takes its number from the series' "Rec" counter
 * through WS and flags the original invoice before the base save.
 */
using TorleLio;
using static TorleLio.BaseWS;
using static TorleLio.dbAccess;
using Dal;
using DevComponents.WPF.Controls;
using VelneMex.Alumnos;
using VelneMex.Controles;
using VelneMex.Impresion;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Lógica de interacción para DetRectificativas.xaml
    /// </summary>
    public partial class DetRectificativas : BaseDetalle
    {
        /// <summary>
        /// Original invoice's data set as handed in; the code here only reads or copies it, so it
        /// keeps the original header and lines for the save paths to compare against.
        /// </summary>
        private DataSet dsBaseOriginal;
        /// <summary>
        /// Working id of the corrective invoice, fixed at construction; CargaDatos writes it into
        /// the header and into every line's FrLFraId, and print padding rows carry it too.
        /// </summary>
        private Guid FraId = Guid.NewGuid();
        /// <summary>
        /// Id of the invoice being corrected; setCampo flags it, and LlenarMovId and
        /// AbonaCargosFactura use it.
        /// </summary>
        private Guid FraIdOriginal;
        /// <summary>
        /// Kind of correction; it decides whether lines are editable, whether line ids are kept on
        /// load, and which save path GrabaDatos runs.
        /// </summary>
        private DetFacturas.SubTiposFacturas SubTipoFactura;
        /// <summary>
        /// Index 1 holds one totals row per tax rate (IvaId, Activo, IvaOrden and the underscore
        /// amount columns); index 2 holds the invoice totals in its first row. RefrescaIvas
        /// rebuilds both.
        /// </summary>
        private DataTable[] dtsOriginal;
        /// <summary>
        /// View model bound to DataGrid1; it holds the line view and the concept list, whose first
        /// row gives new lines their default concept.
        /// </summary>
        private VMDetRectificativas mVMDetRectificativas;
        /// <summary>
        /// Default tax rate for new lines, taken from the ComboIva row with Defecto = 1 once that
        /// combo has loaded.
        /// </summary>
        private Guid IvaIdDefecto;
        /// <summary>
        /// Table behind ComboIva; AsignaIva looks up a line's rate in it by its Value column.
        /// </summary>
        private DataTable dtIva;
        /// <summary>
        /// Reentrancy guard: while it is true, the RowChanged handler returns at once. It is set by
        /// NuevaFraLin, by the handler itself and during saving.
        /// </summary>
        private bool In_DetRectificativas_RowChanged;
        /// <summary>
        /// Text appended to the creation details in ActualizaTextos; here it is only set to empty.
        /// </summary>
        private string _TextoArqueo = String.Empty;

        public DetRectificativas() : base()
        {
            InitializeComponent();
            GrabaEnDispose = true;

            this.DataContext = this;
            Tabla = "FraCab";
            // Income invoices show "Cliente" as the watermark and expense invoices show
            // "Proveedor", both passed through Traduce.
            TextBoxObjetivo.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, Traduce(TabFacturas.EsIngresos ? "Cliente" : "Proveedor"));

            DataGrid1.CellEditEnding += HandleDataGridCellEditEnding;
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // An annulment only negates the original lines, so its grid is disabled and read-only,
            // and the line add and remove buttons are not created.
            DataGrid1.IsEnabled = SubTipoFactura != DetFacturas.SubTiposFacturas.Anulada;
            DataGrid1.IsReadOnly = SubTipoFactura == DetFacturas.SubTiposFacturas.Anulada;
            TextBoxObs.Visibility = Visibility.Hidden;
            BotoneraCliente.Visibility = Visibility.Hidden;
            Botonera1.Visibility = SubTipoFactura != DetFacturas.SubTiposFacturas.Anulada ? Visibility.Visible : Visibility.Collapsed;
            // Icon-only buttons: Add runs NuevaFraLin and ListDelete runs BorraFraLin.
            if (Botonera1.Visibility == Visibility.Visible)
            {
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.Add, NuevaFraLin);
                Botonera1.AddBoton("", MahApps.Metro.IconPacks.PackIconModernKind.ListDelete, BorraFraLin);
            }
            this.Opacity = 1;
            PanelCabecera.IsEnabled = true;
            PanelAlta.IsEnabled = true;
            PanelPago.IsEnabled = true;
            this.IsEnabled = true;

            // FindParent gives null when the control is not inside a BaseModal; the window's print
            // and cancel buttons are then left as they are.
            BaseModal wpfWindow = Base.FindParent(typeof(BaseModal), this) as BaseModal;
            if (wpfWindow != null)
            {
                wpfWindow.BtnImprimir.Visibility = Visibility.Hidden;
                wpfWindow.BtnCancelar.IsEnabled = true;
            }

            // The caption names the correction, for example the invoice type followed by "
            // rectificativa de Diferencia"; annulment uses the fixed word "Anulación".
            if (SubTipoFactura == DetFacturas.SubTiposFacturas.Anulada)
            {
                LabelCabecera.Content = TabFacturas.TipoFactura.ToString() + " rectificativa de Anulación";
            }
            else
            {
                LabelCabecera.Content = TabFacturas.TipoFactura.ToString() + " rectificativa de " + SubTipoFactura.ToString();
            }

            // Student picker. SelAlumno.Abre returns Guid.Empty when nothing is chosen, and
            // nothing changes then. The billing data is fetched through LanzaEnOtroHilo, while the
            // ids are written straight away. A student sets FraCliId and clears FraDirId, so only
            // one of the two is set. The concept list is then reloaded for the student type's
            // TipPTiCode; dt.Rows[0] needs the student to be present in vistaClientes.
            BotoneraCliente.AddBoton("Seleccionar alumno", MahApps.Metro.IconPacks.PackIconMaterialKind.Account, delegate(object b, RoutedEventArgs c) {
                Guid CliId = SelAlumno.Abre(-1);
                if (CliId != Guid.Empty) {
                    Base.LanzaEnOtroHilo(async delegate(object d, EventArgs f) {
                        DatosFacturacion DatosFacturacion = await Base.DbCore.getDatosFacturacion(CliId, false);
                        SetCliente(DatosFacturacion);
                    });

                    DrBase["FraCliId"] = CliId;
                    DrBase["FraDirId"] = System.DBNull.Value;
                    DataTable dt = Base.DbCore.getTableNoAsync("vistaClientes", CliId, "left join ClienteTipos on TipId = CliTipId");
                    CargaConceptos((int)dt.Rows[0]["TipPTiCode"], CliId);
                }
            });

            // Address picker limited to Cliente_Ingresos addresses. It works the opposite way to
            // the student button: it sets FraDirId, clears FraCliId and leaves the concept list as
            // it is.
            BotoneraCliente.AddBoton("Seleccionar cliente", MahApps.Metro.IconPacks.PackIconMaterialKind.Briefcase, delegate (object b, RoutedEventArgs c) {
                Guid DirId = SelDirecciones.Abre(Direcciones.DireccionTipos.Cliente_Ingresos, false);
                if (DirId != Guid.Empty) {
                    Base.LanzaEnOtroHilo(async delegate (object d, EventArgs e) {
                        DatosFacturacion DatosFacturacion = await Base.DbCore.getDatosFacturacion(DirId, false);
                        SetCliente(DatosFacturacion);
                    });

                    DrBase["FraCliId"] = System.DBNull.Value;
                    DrBase["FraDirId"] = DirId;
                }
            });

            // Reads the invoice's series row and puts its corrective prefix FrSPrefijoRec into the
            // header. Rows[0] needs the series to exist.
            DataTable ds = await DbCore.getTable("FraSeries", (Guid)DrBase["FraFrSId"]);
            DrBase["FraFrSPrefijo"] = ds.Rows[0]["FrSPrefijoRec"];
            LabelFechaUlt.Content = Traduce(TabFacturas.TipoFactura) + " " + await DbCore.getMaxFechaFacturaString((Guid)DrBase["FraFrSId"]);
            // Once the payment methods have loaded, ActualizaTextos rebuilds the creation and
            // payment texts.
            ComboUtils.CargaComboAsync(ComboPago, Controles.Base.DbCore.getComboPagoFormas(true, true, false), delegate (object b, EventArgs c) {
                ActualizaTextos();
            });
        }

        protected override async void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is printed before the data exists or while CargaDatos is still loading it.
            if (Fun.IsNull(dsBase) || EnCargaDatos) return;
            // DsImprimir returns a copy of dsBase, so the print padding rows added below never
            // reach the data that is saved.
            DataSet dsImp = DsImprimir();
            DataTable dtFraLin = dsImp.Tables["FraLin"];

            // Pads the lines with blank rows up to a multiple of 30. For example, 7 lines get 23
            // blank rows for a total of 30, while 30 or 0 lines get none. Each blank row carries
            // the invoice id, as the real lines do.
            while (dtFraLin.Rows.Count % 30 != 0) {
                dtFraLin.Rows.Add(dtFraLin.NewRow());
                dtFraLin.Rows[dtFraLin.Rows.Count - 1]["FrLFraId"] = FraId;
            }

            // The per-rate and totals tables are added as copies, because a DataTable can belong
            // to only one DataSet and these are already bound to the grids.
            dsImp.Tables.Add(await DbCore.getTable("FraSeries", (Guid)DrBase["FraFrSId"]));
            dsImp.Tables.Add(dtsOriginal[1].Copy());
            dsImp.Tables.Add(dtsOriginal[2].Copy());

            // Impreso records the print only when the preview returns true; otherwise the method
            // returns without changing tabs.
            if (PreImpresion.Abre("Detalles", TabFacturas.TipoFactura.ToString() + " rectificativa de " + SubTipoFactura.ToString(), dsImp))
                Impreso(NombreTab, Tabla);
            else return;

            // After the delay of 100 given to LanzaEnOtroHilo, the parent tab switches to
            // "Listado".
            Base.LanzaEnOtroHilo(100, delegate (object b, EventArgs c) {
                FindParentBaseTab()?.CambiarTab("Listado");
            });
        }

        private void SetCliente(DatosFacturacion DatosFacturacion)
        {
            // Returns without changes when there is no header row.
            if (Fun.IsNull(DrBase)) return;
            // Cuts name, tax id and address to 50, 12 and 128 characters before they go into the
            // header.
            DrBase["FraNombre"] = Fun.MaxLength(DatosFacturacion.Nombre, 50);
            DrBase["FraCif"] = Fun.MaxLength(DatosFacturacion.Cif, 12);
            DrBase["FraDireccion"] = Fun.MaxLength(DatosFacturacion.Direccion, 128);

            // Only a positive numbering is stored, so 0 or a negative value leaves any earlier
            // _CliNumeracion in place.
            if (DatosFacturacion.CliNumeracion > 0)
                DrBase["_CliNumeracion"] = DatosFacturacion.CliNumeracion;

            MuestraCliente();
        }

        private void MuestraCliente()
        {
            // Shows the header's name, tax id and address through DatosFacturacion's ToString; the
            // box is empty when there is no header row.
            TextBoxObjetivo.Text = Fun.IsNull(DrBase) ? "" : new DatosFacturacion(DrBase["FraNombre"].ToString(), DrBase["FraCif"].ToString(), DrBase["FraDireccion"].ToString()).ToString();
        }

        #region AsientoHelpers
        protected override async Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(true, true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, Base.DbCore.getComboSeccionesAsync(true, false, true), null, true, null, true);

            // Tax rates go in as ItemsSource. The callback keeps the underlying table and the
            // default rate; until it has run, dtIva is null and IvaIdDefecto is Guid.Empty.
            // Select("Defecto = 1")[0] needs at least one default row.
            ComboUtils.CargaItemsSourceAsync(ComboIva, Base.DbCore.getComboIvaPlus(true, true), delegate (object b, EventArgs c) {
                dtIva = ((DataView)ComboIva.ItemsSource).Table;
                IvaIdDefecto = (Guid)dtIva.Select("Defecto = 1")[0]["value"];
            });

            ComboUtils.CargaComboAsync(ComboUsuarioPago, DbCore.getComboUsuariosAsync(true, true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboSeccionPago, Base.DbCore.getComboSeccionesAsync(true, false, true), null, true, null, true);
        }

        #endregion

        private void NuevaFraLin(Object sender, RoutedEventArgs e)
        {
            // A line can only be added once a student or an address has been chosen.
            if ((DrBase["FraCliId"] == System.DBNull.Value) && (DrBase["FraDirId"] == System.DBNull.Value))
            {
                Base.Alertas.Toast("Es necesario asignar previamente cliente o proveedor", ToastTipos.Info, true);
                return;
            }
            if (!Fun.IsNull(BtnCancelar)) BtnCancelar.IsEnabled = true;

            DataRow NewRow = dsBase.Tables["FraLin"].NewRow();
            try
            {
                // The guard is set before the row is added, so Rows.Add and each column write
                // below do not run RefrescaLinea through RowChanged; the line is worked out once
                // at the end.
                In_DetRectificativas_RowChanged = true;

                dsBase.Tables["FraLin"].Rows.Add(NewRow);

                NewRow["FrLId"] = Guid.NewGuid();
                NewRow["FrLFraId"] = FraId;
                NewRow["FrLIvaId"] = IvaIdDefecto;
                // The default concept comes from the first row of the concept list, with its name
                // in column 1 and its id in column 0.
                NewRow["FrLNombre"] = mVMDetRectificativas.Conceptos.Table.Rows[0][1];
                NewRow["FrLUnidades"] = 1;
                NewRow["FrLImporte"] = 0;
                NewRow["FrLOrden"] = 1;
                NewRow["FrLConId"] = mVMDetRectificativas.Conceptos.Table.Rows[0][0];
                NewRow["_Base"] = 0;
                NewRow["_Cuota"] = 0;
                NewRow["_APagar"] = 0;
                NewRow["_Suplido"] = 0;
                NewRow["_Total"] = 0;
                NewRow["_CarId"] = Guid.Empty;
                NewRow["_PagId"] = Guid.Empty;

                // The first line keeps order 1. Otherwise the new line gets the highest FrLOrden
                // plus one: with orders 1, 2 and 5 the new line gets 6. If Fun.ToInt cannot read
                // the maximum it uses 0, giving order 1.
                if (dsBase.Tables["FraLin"].Rows.Count > 1)
                    NewRow["FrLOrden"] = Fun.ToInt(dsBase.Tables["FraLin"].AsEnumerable().Max(row => row["FrLOrden"]), 0) + 1;

                // Copies the default rate's Iva columns into the line first, because RefrescaLinea
                // skips lines whose IvaValor or IvaSuplido is null.
                AsignaIva(null, NewRow);

                RefrescaLinea(NewRow);
            }
            finally
            {
                // Runs even if a step above throws: it selects the last line and clears the guard
                // so later edits are recalculated.
                DataGrid1.SelectedIndex = (dsBase.Tables["FraLin"].Rows.Count - 1);
                In_DetRectificativas_RowChanged = false;
            }
        }

        private void BorraFraLin(Object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedItem is DataRowView drv)
            {
                if (!Fun.IsNull(BtnCancelar)) BtnCancelar.IsEnabled = true;
                // Removes every line with the selected FrLId, so duplicates of that id all go.
                foreach (DataRow dr in dsBase.Tables["FraLin"].Select("FrLId='" + drv["FrLId"] + "'"))
                {
                    dsBase.Tables["FraLin"].Rows.Remove(dr);
                }
                dsBase.Tables["FraLin"].AcceptChanges();
                // The removed row is detached, so its RowChanged leaves the totals alone; when no
                // line is left, no other row refreshes them either.
                RefrescaIvas();
                // Selects the new last line; with no lines left the index is -1 and nothing is
                // selected.
                DataGrid1.SelectedIndex = (dsBase.Tables["FraLin"].Rows.Count - 1);
            }
            else Base.Alertas.Toast("Por favor seleccione una línea de factura.", ToastTipos.Info, true);
        }

        #region CargaDatos

        protected override async Task CargaDatos()
        {
            // Each load starts from a new copy, so edits on screen never change dsBaseOriginal.
            dsBase = dsBaseOriginal.Copy();

            CalculaHash(false);
            await CargaCombos();

            // Difference corrections keep the original line ids, because
            // generaFacturaRectificadaDiferencia pairs edited lines with original ones by FrLId.
            // The other kinds get new ids. Every line gets the new invoice id.
            foreach (DataRow dr in dsBase.Tables["FraLin"].Rows)
            {
                if (SubTipoFactura != DetFacturas.SubTiposFacturas.Diferencia)
                    dr["FrLId"] = Guid.NewGuid();
                dr["FrLFraId"] = FraId;
            }

            // Marks the copied rows as unchanged, so the header values written next are the only
            // pending changes.
            dsBase.Tables["FraCab"].AcceptChanges();
            dsBase.Tables["FraLin"].AcceptChanges();
            // Binds the form fields to the header row.
            this.DataContext = dsBase.Tables[0].DefaultView[0];

            // Resets the header as a new manual invoice: new id, today's date, current section and
            // user, with the state flags cleared.
            DrBase["FraId"] = FraId;
            DrBase["FraFecha"] = Ahora.Today;
            DrBase["FraFAlta"] = Ahora.Now;
            DrBase["FraSecId"] = DbCore.SecIdSeleccionada;
            DrBase["FraUsuId"] = DbCore.UsuIdSeleccionada;
            DrBase["FraFactura"] = true;
            DrBase["FraIngreso"] = TabFacturas.EsIngresos;
            DrBase["FraArqueable"] = false;
            DrBase["FraFantasma"] = false;
            DrBase["FraAnulada"] = false;
            DrBase["FraRectificada"] = false;
            DrBase["FraImpresa"] = false;
            DrBase["FraEnviada"] = false;
            DrBase["FraBorrador"] = false;
            DrBase["FraManual"] = true;
            DrBase["FraMensual"] = false;

            // Links the new invoice to the original through its number, id, series and date.
            DrBase["FraNumRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"];
            DrBase["FraIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraId"];
            DrBase["FraFrSIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"];
            DrBase["FraFechaRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"];

            // While Carga runs, Imprimir_Click and EsTodoValido skip their work.
            EnCargaDatos = true;
            await Carga();
            EnCargaDatos = false;

            MuestraCliente();

            // For a student, the concepts are reloaded for the student's PTiCode. If the header
            // has no _CliNumeracion, it is read from Clientes and stored only when positive.
            if (!Fun.IsNull(DrBase) && DrBase["FraCliId"] != System.DBNull.Value)
            {
                CargaConceptos((int)DbCore.GetPTiCodeSeleccionado((Guid)DrBase["FraCliId"]), DrBase["FraCliId"]);
                if (Fun.IsNullOrDbNull(DrBase["_CliNumeracion"]))
                {
                    int iNum = Base.Fun.ToInt(await DbCore.GetCampo("Clientes", "CliNumeracion", (Guid)DrBase["FraCliId"]), 0);
                    if (iNum > 0) DrBase["_CliNumeracion"] = iNum;
                }
            }
            EnCargaDatos = false;
        }

        private async Task Carga()
        {
            // An annulment negates every line. For example, 3 units at 20.00 with IvaValor 21 and
            // no suplido become -3 units: _Total -60.00, _Base -60 / 1.21 ≈ -49.5868, _Cuota ≈
            // -10.4132, _APagar -60.00. A suplido line puts its amount into _Suplido and leaves
            // _Total, _Base and _Cuota at 0.
            if (SubTipoFactura == DetFacturas.SubTiposFacturas.Anulada)
            {
                foreach (DataRow row in dsBase.Tables["FraLin"].Rows)
                {
                    row["FrLUnidades"] = Convert.ToInt32(row["FrLUnidades"]) * -1;

                    if ((bool)row["IvaSuplido"])
                    {
                        row["_Suplido"] = (decimal)row["FrLImporte"] * (int)row["FrLUnidades"];
                        row["_Total"] = 0;
                    }
                    else
                    {
                        row["_Total"] = (decimal)row["FrLImporte"] * (int)row["FrLUnidades"];
                        row["_Suplido"] = 0;
                    }

                    row["_Base"] = (decimal)row["_Total"] / (((decimal)row["IvaValor"] / 100) + 1);
                    row["_APagar"] = (decimal)row["_Total"] + (decimal)row["_Suplido"];
                    row["_Cuota"] = (decimal)row["_Total"] - (decimal)row["_Base"];
                }
                // The totals are rebuilt here by hand, because the RowChanged handler is only
                // attached further down and the writes above raise nothing.
                RefrescaIvas();
            }

            mVMDetRectificativas = new VMDetRectificativas() { FraLin = dsBase.Tables["FraLin"].DefaultView };
            DataGrid1.DataContext = mVMDetRectificativas;

            // The per-rate grid shows only rates in use (Activo), sorted by IvaOrden.
            DataGridIva.DataContext = new DataView(dtsOriginal[1], "Activo=1", "IvaOrden", DataViewRowState.CurrentRows);
            DataGridTotal.DataContext = dtsOriginal[2].DefaultView;
            DataGridTotal.SelectedIndex = 0;

            // Attached after the first calculation, so that loading writes do not trigger
            // recalculation.
            dsBase.Tables["FraLin"].RowChanged += DetRectificativas_RowChanged;

            ActualizaTextos();

            // Concepts start with PTiCode 1 and the client id when the header has a student, and
            // with PTiCode 0 otherwise; CargaDatos reloads them afterwards with the student's own
            // PTiCode.
            if (!Fun.IsNull(DrBase) && DrBase["FraCliId"] != System.DBNull.Value)
            {
                await CargaConceptos(1, DrBase["FraCliId"]);
            }
            else
            {
                await CargaConceptos(0);
            }
        }

        private async Task CargaConceptos(int PTiCode, object CliId = null)
        {
            // Replaces the concept list in the view model; NuevaFraLin takes its default concept
            // from the first row of this list.
            DataTable dt = await DbCore.getComboConceptosFacturas(true, true, PTiCode, "", true, CliId);
            mVMDetRectificativas.Conceptos = dt.DefaultView;
        }

        private void DetRectificativas_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            // RefrescaLinea writes into the same row, and each write raises RowChanged again; with
            // the guard set, those nested calls return at once, so each outside change is worked
            // out once.
            if (In_DetRectificativas_RowChanged) return;
            try
            {
                In_DetRectificativas_RowChanged = true;
                RefrescaLinea(e.Row);
            }
            finally
            {
                In_DetRectificativas_RowChanged = false;
            }
            // Runs after the guard is cleared, so the creation and payment texts follow every line
            // change.
            ActualizaTextos();
        }

        private void RefrescaLinea(DataRow dr, bool AutoRefrecaIvas = true)
        {
            // Removed or detached rows have no current values to work with.
            if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached) return;

            // Lines without a tax rate yet, for example before AsignaIva runs, are left as they
            // are.
            if (dr["IvaValor"] == System.DBNull.Value || dr["IvaSuplido"] == System.DBNull.Value) return;

            // Rewrites the amount in the table's own number format, the one the decimal column
            // reads it back with, so it keeps its value under any thread culture.
            dr["FrLImporte"] = Convert.ToString(dr["FrLImporte"], dr.Table.Locale);

            // Prices include tax: the line amount is importe times units, and the base is that
            // amount divided by 1 + rate/100. For example, 2 units at 100 with IvaValor 10 give
            // _Total 200, _Base 181.8181…, _Cuota 18.1818… and _APagar 200. Suplido lines carry
            // their amount only in _Suplido and _APagar.
            if ((bool)dr["IvaSuplido"])
            {
                dr["_Suplido"] = (decimal)dr["FrLImporte"] * (int)dr["FrLUnidades"];
                dr["_Total"] = 0;
            }
            else
            {
                dr["_Total"] = (decimal)dr["FrLImporte"] * (int)dr["FrLUnidades"];
                dr["_Suplido"] = 0;
            }

            dr["_Base"] = (decimal)dr["_Total"] / (((decimal)dr["IvaValor"] / 100) + 1);
            dr["_APagar"] = (decimal)dr["_Total"] + (decimal)dr["_Suplido"];
            dr["_Cuota"] = (decimal)dr["_Total"] - (decimal)dr["_Base"];

            // Callers can pass false to work out a single line without rebuilding the rate and
            // invoice totals.
            if (AutoRefrecaIvas)
                RefrescaIvas();
        }

        private void RefrescaIvas()
        {
            // Clears every rate row and marks it unused; rates become active again only if some
            // line uses them.
            foreach (DataRow item in dtsOriginal[1].Rows)
            {
                item["_Base"] = 0;
                item["_Cuota"] = 0;
                item["_APagar"] = 0;
                item["_Suplido"] = 0;
                item["_Total"] = 0;
                item["Activo"] = false;
            }


            DataRow drOriginalFactura = dtsOriginal[2].Rows[0];
            drOriginalFactura["_Base"] = 0;
            drOriginalFactura["_Cuota"] = 0;
            drOriginalFactura["_APagar"] = 0;
            drOriginalFactura["_Suplido"] = 0;
            drOriginalFactura["_Total"] = 0;

            // Adds each line into its rate row, matched by FrLIvaId, and into the invoice totals.
            // Select(...)[0] needs every line's rate to be present in dtsOriginal[1]. For example,
            // two lines at 21% totalling 121 and 60.5 and one at 10% totalling 110 give a 21% row
            // with total 181.5, base 150 and tax 31.5, and invoice totals of 291.5, 250 and 41.5.
            foreach (DataRow drOriginal in dsBase.Tables["FraLin"].Rows)
            {
                DataRow drIva = dtsOriginal[1].Select("IvaId = '" + drOriginal["FrLIvaId"] + "'")[0];
                drIva["Activo"] = true;
                drIva["_Base"] = (decimal)drIva["_Base"] + (decimal)drOriginal["_Base"];
                drIva["_Cuota"] = (decimal)drIva["_Cuota"] + (decimal)drOriginal["_Cuota"];
                drIva["_APagar"] = (decimal)drIva["_APagar"] + (decimal)drOriginal["_APagar"];
                drIva["_Suplido"] = (decimal)drIva["_Suplido"] + (decimal)drOriginal["_Suplido"];
                drIva["_Total"] = (decimal)drIva["_Total"] + (decimal)drOriginal["_Total"];

                drOriginalFactura["_Base"] = (decimal)drOriginalFactura["_Base"] + (decimal)drOriginal["_Base"];
                drOriginalFactura["_Cuota"] = (decimal)drOriginalFactura["_Cuota"] + (decimal)drOriginal["_Cuota"];
                drOriginalFactura["_APagar"] = (decimal)drOriginalFactura["_APagar"] + (decimal)drOriginal["_APagar"];
                drOriginalFactura["_Suplido"] = (decimal)drOriginalFactura["_Suplido"] + (decimal)drOriginal["_Suplido"];
                drOriginalFactura["_Total"] = (decimal)drOriginalFactura["_Total"] + (decimal)drOriginal["_Total"];
            }

            // The grid view is rebuilt after the sums so that it reflects the new Activo flags. It
            // shows the current values of modified rows that have Activo set.
            DataGridIva.DataContext = new DataView(dtsOriginal[1], "Activo=1", "IvaOrden", DataViewRowState.ModifiedCurrent);
        }
        #endregion CargaDatos

        #region HelpersParaGrabar
        protected override bool GrabaDatos()
        {
            // Returns true, so leaving goes ahead without saving, when the form is read-only,
            // cancelled, disabled or has no data.
            if (SoloLectura || Cancelado || !this.IsEnabled || Fun.IsNull(dsBase)) return true;
            // An invoice with no lines is refused and stays open.
            if (!dsBase.Tables.Contains("FraLin") || dsBase.Tables["FraLin"].Rows.Count == 0)
            {
                Base.Alertas.Toast("No es posible guardar una factura sin líneas", ToastTipos.Warning, true);
                return false;
            }

            // Si no se anula esto, en ocasiones lo anterior impedía grabar.
            In_DetRectificativas_RowChanged = true;
            // Pushes any pending cell edit into its row while the guard is on, so no recalculation
            // runs during the save.
            DataGrid1.CommitEdit();

            dsBase.Tables["FraCab"].AcceptChanges();
            dsBase.Tables["FraLin"].AcceptChanges();

            try
            {
                // Picks the save path by the kind of correction; any other kind returns true and
                // saves nothing.
                if (SubTipoFactura == DetFacturas.SubTiposFacturas.Anulada)
                    return generaFacturaAnulada();
                else if (SubTipoFactura == DetFacturas.SubTiposFacturas.Sustitución)
                    return generaFacturaRectificadaSustitucion();
                else if (SubTipoFactura == DetFacturas.SubTiposFacturas.Diferencia)
                    return generaFacturaRectificadaDiferencia();
                else return true;
            }
            finally
            {
                // When the save stops, the user keeps editing, so line changes must refresh the
                // totals again.
                In_DetRectificativas_RowChanged = false;
            }
        }

        private bool generaFacturaAnulada()
        {
            // WS.Alive throws when the number service cannot be reached; the save then stops
            // before anything is written.
            try { WS.Alive(); }
            catch
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }

            // Takes one number from the series' "Rec" counter; -1 means no number could be taken.
            int iNum = WS.NextFrSNumeracion(DbCore.BBDD, (Guid)DrBase["FraFrSId"], "Rec", 1);

            if (iNum == -1)
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }

            // The annulment gets a new id, which replaces the working FraId in its header and in
            // all its lines.
            Guid NewFraId = Guid.NewGuid();

            DataRow row = dsBase.Tables["Fracab"].Rows[0];
            row["FraId"] = NewFraId;
            row["FraFecha"] = Ahora.Today;
            row["FraNumeracion"] = iNum;
            row["FraFAlta"] = Ahora.Now;
            row["FraSecId"] = DbCore.SecIdSeleccionada;
            row["FraUsuId"] = DbCore.UsuIdSeleccionada;
            row["FraIngreso"] = TabFacturas.EsIngresos;
            // "AN" marks the annulment. The header is reset as a new manual invoice and keeps the
            // payment fields from the screen.
            row["FraTipoFac"] = "AN";
            row["FraAnulada"] = false;
            row["FraRectificada"] = false;
            row["FraImpresa"] = false;
            row["FraEnviada"] = false;
            row["FraBorrador"] = false;
            row["FraManual"] = true;
            row["FraMensual"] = false;

            row["FraFPaId"] = DrBase["FraFPaId"];
            row["FraFPago"] = DrBase["FraFPago"];
            row["FraSecIdPago"] = DrBase["FraSecIdPago"];
            row["FraUsuIdPago"] = DrBase["FraUsuIdPago"];

            // Links the annulment to the invoice it cancels.
            row["FraNumRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"];
            row["FraIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraId"];
            row["FraFrSIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"];
            row["FraFechaRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"];

            // The note cites the original prefix, number and date as dd/MM/yyyy; if FraFecha is
            // not a DateTime, the "as" cast gives null and the date part is empty.
            row["FraObs"] = "Anula la factura factura Nro. : " + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSPrefijo"] + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"] + " de fecha " + (dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy");

            // The prefix comes from the corrective prefix of the original invoice's series.
            DataTable dtSeries = Base.DbCore.getTableNoAsync("FraSeries", (Guid)dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"]);
            row["FraFrSPrefijo"] = dtSeries.Rows[0]["FrSPrefijoRec"];

            // Every line gets a new id and the annulment's id.
            foreach (DataRow drFraLin in dsBase.Tables["FraLin"].Rows)
            {
                drFraLin["FrLId"] = Guid.NewGuid();
                drFraLin["FrLFraId"] = NewFraId;

            }

            // Marcamos como anulada o factura original
            Base.DbCore.setCampo("Fracab", FraIdOriginal, "FraAnulada", true);
            // The original's note cites the annulment's prefix, number and date; this is written
            // before the save below.
            Base.DbCore.setCampo("Fracab", FraIdOriginal, "FraObs", "Anulada la con factura Nro. " + row["FraFrSPrefijo"] + row["FraNumeracion"] + " de fecha " + (row["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy"));

            bool RetGraba = base.GrabaDatos();
            if (RetGraba)
            {
                // Charges are moved from the original to the annulment only when the base save
                // succeeded.
                Base.DbCore.AbonaCargosFactura(FraIdOriginal, NewFraId);
            }

            return RetGraba;
        }

        private bool generaFacturaRectificadaDiferencia()
        {
            // Works on a copy, so dsBaseOriginal keeps the original invoice.
            DataSet dsRectificativa = dsBaseOriginal.Copy();

            // The new header is a one-row table with the original header's schema and values; only
            // the fields set below change. Client and address come from the original, not from the
            // screen.
            DataTable dt = dsRectificativa.Tables["Fracab"].Clone();
            DataRow dr = dt.NewRow();
            dr.ItemArray = dsBaseOriginal.Tables["Fracab"].Rows[0].ItemArray.Clone() as object[];
            dt.Rows.Add(dr);

            Guid NewFraId = Guid.NewGuid();
            dr = dt.Rows[0];
            dr["FraId"] = NewFraId;
            dr["FraFecha"] = Ahora.Today;
            dr["FraFAlta"] = Ahora.Now;
            dr["FraSecId"] = DbCore.SecIdSeleccionada;
            dr["FraUsuId"] = DbCore.UsuIdSeleccionada;
            dr["FraIngreso"] = TabFacturas.EsIngresos;
            // "RP" marks a correction by differences; the payment fields are taken from the
            // screen.
            dr["FraTipoFac"] = "RP";
            dr["FraAnulada"] = false;
            dr["FraRectificada"] = false;
            dr["FraImpresa"] = false;
            dr["FraEnviada"] = false;
            dr["FraBorrador"] = false;
            dr["FraManual"] = true;
            dr["FraMensual"] = false;

            dr["FraFPaId"] = DrBase["FraFPaId"];
            dr["FraFPago"] = DrBase["FraFPago"];
            dr["FraSecIdPago"] = DrBase["FraSecIdPago"];
            dr["FraUsuIdPago"] = DrBase["FraUsuIdPago"];
            
            dr["FraNumRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"];
            dr["FraIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraId"];
            dr["FraFrSIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"];
            dr["FraFechaRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"];

            // The prefix comes from the corrective prefix of the original series.
            DataTable dtSeries = Base.DbCore.getTableNoAsync("FraSeries", (Guid)dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"]);
            dr["FraFrSPrefijo"] = dtSeries.Rows[0]["FrSPrefijoRec"];

            dr["FraObs"] = "Rectifica por diferencias la factura Nro. " + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSPrefijo"] + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"] + " de fecha " + (dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy");

            // Original lines, each extended with a _MovId that LlenarMovId fills for the original
            // invoice.
            DataTable dtLinAnterior = dsRectificativa.Tables["FraLin"];
            dtLinAnterior.Columns.Add(new DataColumn("_MovId", typeof(Guid)));
            Base.DbCore.LlenarMovId(dtLinAnterior, FraIdOriginal);
            // Empty table with the same schema, including _MovId, which gathers only the
            // difference lines.
            DataTable dtLinNueva = dsRectificativa.Tables["FraLin"].Clone();
            foreach (DataRow drFraLinOri in dtLinAnterior.Rows)
            {
                // Comprobamos si existe en las nuevas:
                DataRow drLin = dsBase.Tables["FraLin"].AsEnumerable().FirstOrDefault(r => r.Field<Guid?>("FrLId") == drFraLinOri.Field<Guid?>("FrLId") && r.Field<int>("FrLUnidades") != 0 && r.Field<Guid?>("FrLId").HasValue == true);
                // An original line that was removed on screen, or set to zero units, is fully
                // reversed. For example, 2 units at 50 become -2 units at 50, a total of -100.
                if (Fun.IsNull(drLin))
                {
                    // Añadir directamente la línea de dtLinAnterior
                    DataRow drNew = dtLinNueva.Rows.Add(drFraLinOri.ItemArray.Clone() as object[]);
                    drNew["FrLId"] = Guid.NewGuid();
                    drNew["FrLFraId"] = NewFraId;
                    drNew["FrLUnidades"] = Convert.ToInt32(drNew["FrLUnidades"]) * -1;
                    drNew["FrLImporte"] = drNew["FrLImporte"];

                    // Works out the reversed line's amounts as RefrescaLinea does, but only when
                    // it has a tax rate.
                    if (drNew["IvaValor"] != System.DBNull.Value && drNew["IvaSuplido"] != System.DBNull.Value)
                    {
                        if ((bool)drNew["IvaSuplido"])
                        {
                            drNew["_Suplido"] = (decimal)drNew["FrLImporte"] * (int)drNew["FrLUnidades"];
                            drNew["_Total"] = 0;
                        }
                        else
                        {
                            drNew["_Total"] = (decimal)drNew["FrLImporte"] * (int)drNew["FrLUnidades"];
                            drNew["_Suplido"] = 0;
                        }

                        drNew["_Base"] = (decimal)drNew["_Total"] / (((decimal)drNew["IvaValor"] / 100) + 1);
                        drNew["_APagar"] = (decimal)drNew["_Total"] + (decimal)drNew["_Suplido"];
                        drNew["_Cuota"] = (decimal)drNew["_Total"] - (decimal)drNew["_Base"];
                    }
                }
                else
                {
                    // A matched line produces a difference line only when its units or its _Total
                    // changed; a change to concept or rate alone with the same total produces
                    // nothing.
                    if (drFraLinOri.Field<int>("FrLUnidades") != drLin.Field<int>("FrLUnidades") || drFraLinOri.Field<decimal>("_Total") != drLin.Field<decimal>("_Total"))
                    {
                        DataRow drNew = dtLinNueva.Rows.Add(drFraLinOri.ItemArray.Clone() as object[]);
                        if (drLin.Field<int>("FrLUnidades") != drFraLinOri.Field<int>("FrLUnidades") && drLin.Field<decimal>("FrLImporte") != drFraLinOri.Field<decimal>("FrLImporte"))
                        {
                            // Si cambian los dos campos, hay que hacer un montaje

                            int num = Math.Abs(drLin.Field<int>("FrLUnidades") - drFraLinOri.Field<int>("FrLUnidades"));
                            if (num == 0) num = 1;

                            decimal dec = ((drLin.Field<decimal>("FrLImporte") * drLin.Field<int>("FrLUnidades")) - (drFraLinOri.Field<decimal>("FrLImporte") * drFraLinOri.Field<int>("FrLUnidades")));

                            drNew["FrLUnidades"] = num;
                            drNew["FrLImporte"] = dec / num;
                        }
                        else if (drLin.Field<int>("FrLUnidades") != drFraLinOri.Field<int>("FrLUnidades"))
                        {
                            // Only the units changed: the line keeps the original price with the
                            // change in units, so 2×50 changed to 5×50 gives 3 units at 50.
                            drNew["FrLUnidades"] = drLin.Field<int>("FrLUnidades") - drFraLinOri.Field<int>("FrLUnidades");
                        }
                        else if (drLin.Field<decimal>("FrLImporte") != drFraLinOri.Field<decimal>("FrLImporte"))
                        {
                            // Only the price changed: the line keeps the original units with the
                            // change in price, so 2×50 changed to 2×45 gives 2 units at -5.
                            drNew["FrLImporte"] = drLin.Field<decimal>("FrLImporte") - drFraLinOri.Field<decimal>("FrLImporte");
                        }

                        drNew["FrLId"] = Guid.NewGuid();
                        drNew["FrLFraId"] = NewFraId;

                        // If the price changed but the units came out as 0, the line gets 1 unit
                        // so that the price change still produces an amount.
                        if ((decimal)drLin.Field<decimal>("FrLImporte") - (decimal)drFraLinOri.Field<decimal>("FrLImporte") != (decimal)0
                            && drNew.Field<int>("FrLUnidades") == 0)
                        {
                            drNew["FrLUnidades"] = 1;
                        }

                        // Works out the difference line's amounts with the same formula as
                        // RefrescaLinea, only when it has a tax rate.
                        if (drNew["IvaValor"] != System.DBNull.Value && drNew["IvaSuplido"] != System.DBNull.Value)
                        {
                            if ((bool)drNew["IvaSuplido"])
                            {
                                drNew["_Suplido"] = (decimal)drNew["FrLImporte"] * (int)drNew["FrLUnidades"];
                                drNew["_Total"] = 0;
                            }
                            else
                            {
                                drNew["_Total"] = (decimal)drNew["FrLImporte"] * (int)drNew["FrLUnidades"];
                                drNew["_Suplido"] = 0;
                            }

                            drNew["_Base"] = (decimal)drNew["_Total"] / (((decimal)drNew["IvaValor"] / 100) + 1);
                            drNew["_APagar"] = (decimal)drNew["_Total"] + (decimal)drNew["_Suplido"];
                            drNew["_Cuota"] = (decimal)drNew["_Total"] - (decimal)drNew["_Base"];
                        }
                    }
                }
            }

            // Lines added on screen have no original line with their FrLId, so they go into the
            // difference invoice whole.
            foreach (DataRow drLinAdd in dsBase.Tables["FraLin"].AsEnumerable().Where(r => !dtLinAnterior.AsEnumerable().Any(o => o.Field<Guid?>("FrLId") == r.Field<Guid?>("FrLId")) && r.Field<int>("FrLUnidades") != 0))
            {
                // Added lines keep their own id and amounts and only take the new invoice id;
                // lines with zero units are skipped.
                DataRow drNew = dtLinNueva.Rows.Add(drLinAdd.ItemArray.Clone() as object[]);
                drNew["FrLFraId"] = NewFraId;
            }

            // The set to save holds only the new header and the difference lines.
            DataSet dsRectificativa2 = new DataSet();
            dsRectificativa2.Tables.Add(dt);
            dsRectificativa2.Tables.Add(dtLinNueva);

            // With no differences, nothing is saved and no number is taken.
            if (dtLinNueva.Rows.Count == 0)
            {
                Base.Alertas.Toast("No se han hecho cambios en la factura. No se generará ninguna factura rectificativa.", ToastTipos.Warning, true);
                return false;
            }

            try { WS.Alive(); }
            catch
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }

            // Takes one number from the series' "Rec" counter only after the differences are
            // known.
            int iNum = WS.NextFrSNumeracion(DbCore.BBDD, (Guid)DrBase["FraFrSId"], "Rec", 1);
            if (iNum == -1)
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }
            dr["FraNumeracion"] = iNum;

            // Flags the original as rectified and writes a note citing the new number; both happen
            // before the save.
            DbCore.setCampo("Fracab", FraIdOriginal, "FraRectificada", true);

            DbCore.setCampo("Fracab", FraIdOriginal, "FraObs", "Rectificada por diferencias. Factura: " + dr["FraFrSPrefijo"] + dr["FraNumeracion"] + " de fecha " + (dr["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy"));

            // Replaces the screen's data with the difference set, so base.GrabaDatos saves that
            // set and not the edited lines.
            dsBase = dsRectificativa2.Copy();
            bool RetGraba = base.GrabaDatos();
            // Charges for the correction are created only when the save succeeded and the original
            // invoice was not manual.
            if (RetGraba && !(bool)dsBaseOriginal.Tables["Fracab"].Rows[0]["FraManual"])
            {
                DbCore.CargosRectificada(dsRectificativa2);
            }

            return RetGraba;
        }

        private bool generaFacturaRectificadaSustitucion()
        {
            // A copy of the original that becomes the negated credit invoice.
            DataSet dsRectificativa = dsBaseOriginal.Copy();

            bool tocado = false;

            // tocado becomes true when the lines differ from the original; when it stays false
            // the save stops with the "no changes" message.
            if (dsBase.Tables["FraLin"].Rows.Count != dsRectificativa.Tables["FraLin"].Rows.Count)
            {
                tocado = true;
            }
            else
            {
                foreach (DataRow drFraLinOri in dsRectificativa.Tables["FraLin"].Rows)
                {
                    // The edited lines got new ids in CargaDatos, so each is compared with the
                    // original line in the same position.
                    DataRow drLin = dsBase.Tables["FraLin"].Rows[dsRectificativa.Tables["FraLin"].Rows.IndexOf(drFraLinOri)];
                    if (!Fun.IsNull(drLin))
                    {
                        // Y además dtLinAnterior tenga una línea modificada.
                        if (drFraLinOri.Field<int>("FrLUnidades") != drLin.Field<int>("FrLUnidades") || drFraLinOri.Field<decimal>("_Total") != drLin.Field<decimal>("_Total"))
                        {
                            tocado = true;
                        }
                    }
                }
            }

            if (!tocado)
            {
                Base.Alertas.Toast("No se han hecho cambios en la factura.\n No se generará ninguna factura rectificativa.", ToastTipos.Warning, true);
                return false;
            }


            try { WS.Alive(); }
            catch
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }

            // Takes two numbers: the credit invoice gets iNum - 1 and the charge invoice gets
            // iNum, so a returned 15 gives credit 14 and charge 15.
            int iNum = WS.NextFrSNumeracion(DbCore.BBDD, (Guid)DrBase["FraFrSId"], "Rec", 2);
            if (iNum == -1)
            {
                Base.Alertas.Toast("Error al generar el numero de factura.", ToastTipos.Warning, true);
                return false;
            }

            // The credit header is a copy of the original header and keeps its client; "AR" marks
            // it, and the payment fields come from the screen.
            DataTable dt = dsRectificativa.Tables["Fracab"].Clone();
            DataRow dr = dt.NewRow();
            dr.ItemArray = dsBaseOriginal.Tables["Fracab"].Rows[0].ItemArray.Clone() as object[];
            dt.Rows.Add(dr);

            Guid NewFraId = Guid.NewGuid();
            dr = dt.Rows[0];
            dr["FraId"] = NewFraId;
            dr["FraFecha"] = Ahora.Today;
            dr["FraNumeracion"] = iNum - 1;
            dr["FraFAlta"] = Ahora.Now;
            dr["FraSecId"] = DbCore.SecIdSeleccionada;
            dr["FraUsuId"] = DbCore.UsuIdSeleccionada;
            dr["FraIngreso"] = TabFacturas.EsIngresos;
            dr["FraTipoFac"] = "AR";
            dr["FraAnulada"] = false;
            dr["FraRectificada"] = false;
            dr["FraImpresa"] = false;
            dr["FraEnviada"] = false;
            dr["FraBorrador"] = false;
            dr["FraManual"] = true;
            dr["FraMensual"] = false;

            dr["FraFPaId"] = DrBase["FraFPaId"];
            dr["FraFPago"] = DrBase["FraFPago"];
            dr["FraSecIdPago"] = DrBase["FraSecIdPago"];
            dr["FraUsuIdPago"] = DrBase["FraUsuIdPago"];

            dr["FraNumRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"];
            dr["FraIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraId"];
            dr["FraFrSIdRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"];
            dr["FraFechaRect"] = dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"];

            dr["FraObs"] = "Rectifica por sustitución abonando la factura Nro. " + dsBaseOriginal.Tables[0].Rows[0]["FraFrSPrefijo"] + dsBaseOriginal.Tables[0].Rows[0]["FraNumeracion"] + " de fecha " + (dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy");

            DataTable dtSeries = Base.DbCore.getTableNoAsync("FraSeries", (Guid)dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSId"]);
            dr["FraFrSPrefijo"] = dtSeries.Rows[0]["FrSPrefijoRec"];

            // The credit lines are the original lines with negated units, new ids and the credit
            // invoice's id.
            DataTable dtLinModif = dsRectificativa.Tables["FraLin"];
            foreach (DataRow drFraLinMod in dtLinModif.Rows)
            {
                drFraLinMod.ItemArray = drFraLinMod.ItemArray.Clone() as object[];
                drFraLinMod["FrLId"] = Guid.NewGuid();
                drFraLinMod["FrLUnidades"] = Convert.ToInt32(drFraLinMod["FrLUnidades"]) * -1;
                drFraLinMod["FrLFraId"] = NewFraId;
            }

            // The credit header and lines are written directly with setDataTable, apart from
            // base.GrabaDatos, which saves the charge invoice further down.
            Dal.DbBase.QuitarCamposDiferentePrefijo(dt);
            Controles.Base.DbCore.setDataTable(dt, false);
            Dal.DbBase.QuitarCamposDiferentePrefijo(dtLinModif);
            Controles.Base.DbCore.setDataTable(dtLinModif, false);

            // The charge invoice is the edited screen data, typed "CR" and numbered iNum.
            dsBase.Tables["Fracab"].Rows[0]["FraObs"] = "Rectifica por sustitución con cargos la factura Nro. " + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFrSPrefijo"] + dsBaseOriginal.Tables["Fracab"].Rows[0]["FraNumeracion"] + " de fecha " + (dsBaseOriginal.Tables["Fracab"].Rows[0]["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy");
            dsBase.Tables["Fracab"].Rows[0]["FraTipoFac"] = "CR";
            dsBase.Tables["Fracab"].Rows[0]["FraNumeracion"] = iNum;

            DbCore.setCampo("Fracab", FraIdOriginal, "FraRectificada", true);
            // The original's note cites both the credit and the charge numbers.
            DbCore.setCampo("Fracab", FraIdOriginal, "FraObs", "Rectificada por sustitución con Abono: " + dr["FraFrSPrefijo"] + dr["FraNumeracion"] + " y Cargo: " + dsBase.Tables["Fracab"].Rows[0]["FraFrSPrefijo"] + dsBase.Tables["Fracab"].Rows[0]["FraNumeracion"] + " de fecha " + (dr["FraFecha"] as DateTime?)?.ToString("dd/MM/yyyy"));

            // Keeps a copy of the charge invoice as it stands before the base save, for
            // CargosRectificada.
            DataSet dsFinal = dsBase.Copy();
            bool RetGraba = base.GrabaDatos();
            if (RetGraba)
            {
                // After a successful save, the original's charges are moved to the credit invoice
                // and new charges are created from the charge invoice.
                DbCore.AbonaCargosFactura(FraIdOriginal, NewFraId);
                DbCore.CargosRectificada(dsFinal);
            }
            return RetGraba;
        }
        #endregion

        public override bool EsTodoValido()
        {
            // Skips validation when hidden, cancelled, disabled, without data, or while loading.
            if (!this.IsVisible || Cancelado || !this.IsEnabled || Fun.IsNull(dsBase) || EnCargaDatos) return true;

            // Refuses a header with no lines.
            if (!Fun.IsNull(DrBase) && dsBase.Tables.Contains("FraLin") && dsBase.Tables["FraLin"].Rows.Count == 0 && this.IsEnabled)
            {
                Base.Alertas.Toast("No es posible guardar una factura sin líneas", ToastTipos.Info, true);
                return false;
            }

            return base.EsTodoValido();
        }


        private void ComboConceptos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            // Needs a selected line in the grid.
            if (Fun.IsNull(DataGrid1.SelectedItem) || DataGrid1.SelectedItem.GetType() != typeof(DataRowView) || DataGrid1.SelectedIndex < 0) return;

            DataRow dr = ((DataRowView)DataGrid1.SelectedItem).Row;
            DataRowView drvAdded = (DataRowView)e.AddedItems[0];

            // Para que se produzca este evento, cambiando el selected Item
            if (!((ComboBox)sender).IsDropDownOpen) return;

            // The concept's rate becomes the line's rate. Each write raises RowChanged, so the
            // line is worked out again once AsignaIva has copied the new rate columns.
            dr["FrLIvaId"] = drvAdded["ConIvaId"];
            dr["FrLConId"] = drvAdded["Value"];
            AsignaIva();
        }

        private void ComboIva_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;

            // With no rate or no line selected, nothing changes; otherwise the chosen rate row's
            // columns go into the selected line.
            if (Fun.IsNull(combo.SelectedItem) || DataGrid1.SelectedIndex < 0) return;
            AsignaIva(((DataRowView)combo.SelectedItem).Row);
        }

        decimal calculaTotalFactura(DataSet ds)
        {
            // Adds up _Total over lines whose _Cuota, converted to int, is not zero; suplido lines
            // and zero-tax lines are left out, and so is a line whose tax is 0.5 or less in size,
            // because it converts to 0.
            decimal totalImponible = 0;
            foreach (DataRow dr in ds.Tables["FraLin"].Rows)
            {
                if (dr["_Cuota"] != System.DBNull.Value && Convert.ToInt32(dr["_Cuota"]) != 0) totalImponible += Convert.ToDecimal(dr["_Total"]);
            }
            return totalImponible;
        }

        private void AsignaIva(DataRow drIva = null, DataRow dr = null)
        {
            // Without a line given, the rate goes to the line selected in the grid.
            if (Fun.IsNull(dr) && (Fun.IsNull(DataGrid1.SelectedItem) || DataGrid1.SelectedItem.GetType() != typeof(DataRowView) || DataGrid1.SelectedIndex < 0)) return;

            if (Fun.IsNull(dr)) dr = ((DataRowView)DataGrid1.SelectedItem).Row;
            // Without a rate row, one is looked up in dtIva by the line's FrLIvaId; [0] needs a
            // match.
            if (Fun.IsNull(drIva) && !Fun.IsNull(dtIva) && dtIva.Rows.Count > 0) drIva = dtIva.Select("Value='" + dr["FrLIvaId"] + "'")[0];
            // Copies every line column whose name starts with "Iva" from the rate row column of
            // the same name, so the rate row must have all of those columns.
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dc.ColumnName.StartsWith("Iva")) dr[dc] = drIva[dc.ColumnName];
            }
        }

        private void DataGrid_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Public entry to the protected Imprimir_Click for callers outside the class.
        /// </summary>
        public void Public_Imprimir_Click(object sender, RoutedEventArgs e)
        {
            Imprimir_Click(sender, e);
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In read-only mode, selection goes to DataGridSinSeleccion_SelectionChanged.
            if (SoloLectura) DataGridSinSeleccion_SelectionChanged(sender, e);
        }

        /// <summary>
        /// Must run before loading, because CargaDatos, Carga and the save paths read these fields.
        /// It stores references to the given tables and data set, not copies.
        /// </summary>
        public void CargaDatosDatosRectificacion(Guid FraId, DetFacturas.SubTiposFacturas SubTipoFactura, DataTable[] dts, DataSet dsOriginal)
        {
            FraIdOriginal = FraId;
            this.SubTipoFactura = SubTipoFactura;
            dsBaseOriginal = dsOriginal;
            dtsOriginal = dts;
        }

        public void Cancelar()
        {
            // Once set, GrabaDatos returns true without saving and EsTodoValido skips its checks.
            this.Cancelado = true;
        }

        private void ComboPago_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            // Ignores changes the user did not make, when the combo is neither focused nor open.
            if (!combo.IsFocused && !combo.IsDropDownOpen) return;
            // Choosing a method records now as the payment date, plus the current section and
            // user; clearing it empties the method, section and user but keeps FraFPago.
            if (!Fun.IsNull(combo.SelectedValue))
            {
                DatePickerFechaPago.SelectedDateTime = Ahora.Now;
                DrBase["FraSecIdPago"] = DbCore.SecIdSeleccionada;
                DrBase["FraUsuIdPago"] = DbCore.UsuIdSeleccionada;
            }
            else
            {
                DrBase["FraFPaId"] = System.DBNull.Value;
                DrBase["FraSecIdPago"] = System.DBNull.Value;
                DrBase["FraUsuIdPago"] = System.DBNull.Value;
            }

            ActualizaTextos();
        }

        private void ActualizaTextos()
        {
            // The creation text has three lines: "Fecha:" with FraFAlta as dd/MM/yyyy HH:mm, then
            // section, then user, followed by _TextoArqueo. The cast needs FraFAlta to be set.
            DrBase["_TextoAlta"] = Traduce("Fecha: ") + ((DateTime)DrBase["FraFAlta"]).ToString("dd/MM/yyyy HH:mm") + Environment.NewLine + Traduce("Sección: ") + ComboSeccion.Text + Environment.NewLine + Traduce("Usuario: ") + ComboUsuario.Text + _TextoArqueo;

            DrBase["_TextoPago"] = String.Empty;
            // Unless Fun.IsNull reports FraFPaId as empty, a missing payment date, section or user
            // is filled in before the payment text is built.
            if (!Fun.IsNull(DrBase["FraFPaId"]))
            {
                if (Fun.IsNull(DrBase["FraFPago"])) DrBase["FraFPago"] = Ahora.Now;
                if (Fun.IsNull(DrBase["FraSecIdPago"])) DrBase["FraSecIdPago"] = DbCore.SecIdSeleccionada;
                if (Fun.IsNull(DrBase["FraUsuIdPago"])) DrBase["FraUsuIdPago"] = DbCore.UsuIdSeleccionada;

                DrBase["_TextoPago"] = Traduce("Sección: ") + ComboSeccionPago.Text + Environment.NewLine + Traduce("Usuario: ") + ComboUsuarioPago.Text;
            }


            // The labels are set directly from the header's text columns.
            LabelAlta.Text = DrBase["_TextoAlta"].ToString();
            LabelPago.Text = DrBase["_TextoPago"].ToString();
        }
    }
}
