/*
 * Runs the detail form for one invoice or receipt, income or expense: the header is the row DrBase
 * and the lines sit in dsBase under "FraLin", taken from the first of the tables that Carga loads.
 * Each line edit goes from DetFacturas_RowChanged to RefrescaLinea, which works out the line's
 * base, VAT share, pass-through amount and amount due, and then to RefrescaIvas, which sums the
 * lines into a row per VAT rate and a single totals row. OnLoaded builds the header labels and the
 * action buttons from the record's state flags. Those buttons issue, annul, rectify, print, or
 * open linked invoices. Saving runs through PreGrabaDatos, GrabaDatos and PosGrabaDatos, which
 * share the CarIds and PagIds lists and the FrLIdaBorrar list. The In_DetFacturas_RowChanged flag
 * is shared by every method that writes into line rows, so that bulk writes do not trigger
 * recalculation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorleLio;
using static TorleLio.dbAccess;
using VelneMex.Controles;
using VelneMex.Impresion;
using MahApps.Metro.IconPacks;

#pragma warning disable IDE0060 // Quitar el parámetro sin usar

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for DetFacturas_xaml
    /// </summary>
    public partial class DetFacturas
    {
        /// <summary>
        /// Each value is passed by one of the three confirmation handlers to
        /// ModalDetRectificativas.Abre to choose the kind of rectification.
        /// </summary>
        public enum SubTiposFacturas { Sustitución, Diferencia, Anulada }

        /// <summary>
        /// Only set when an existing draft invoice loads while EspecialClientes is off, so
        /// BtnEditar_Click checks it for null before hiding it.
        /// </summary>
        protected Button BtnEmitir;
        /// <summary>
        /// Created in Carga; its FraLin view feeds DataGrid1 and its Conceptos view supplies the
        /// default concept name and id for new lines. PrimFraLin and NuevaFraLin therefore need
        /// Carga and CargaConceptos to have run first.
        /// </summary>
        private VMDetFacturas mVMDetFacturas;
        /// <summary>
        /// Set when ComboIva's items arrive, from the row flagged Defecto = 1; a line created
        /// before that gets Guid.Empty as its VAT id.
        /// </summary>
        private Guid IvaIdDefecto = Guid.Empty;
        /// <summary>
        /// Filled by Carga: index 0 is the lines table, which is added to dsBase; index 1 has one
        /// row per VAT rate with running sums and an Activo flag; the first row of index 2 holds
        /// the grand totals.
        /// </summary>
        public DataTable[] dts;
        /// <summary>
        /// Table behind ComboIva; AsignaIva copies its Iva* columns into a line when no VAT row is
        /// passed in.
        /// </summary>
        private DataTable dtIva = null;
        /// <summary>
        /// CargaDatos sets this to true for a stored record that is annulled, rectified or carries
        /// a FraTipoFac code. OnLoaded offers the annul and rectify buttons only when it is false.
        /// </summary>
        public bool IsRectificada = true;
        /// <summary>
        /// Loaded in ComboSerie_SelectionChanged only for new invoices; EsTodoValido compares
        /// FraFecha against it. While it stays at MinValue, that date check cannot fail.
        /// </summary>
        private DateTime MaxFecha = DateTime.MinValue;
		/// <summary>
		/// Ids of lines removed from the grid; GrabaDatos deletes each one through DbCore.delRow
		/// before the base save.
		/// </summary>
		private readonly List<Guid> FrLIdaBorrar = new List<Guid>();
        /// <summary>
        /// While true, DetFacturas_RowChanged returns before recalculating. Code that writes many
        /// cells into a line sets it, and so does the handler itself, because RefrescaLinea writes
        /// back into the same row and would otherwise raise RowChanged again.
        /// </summary>
        private bool In_DetFacturas_RowChanged = false;
        /// <summary>
        /// Extra line appended to the creation text by ActualizaTextos; CargaDatos fills it when
        /// the header has an FraArqId, and it stays empty otherwise.
        /// </summary>
        private string _TextoArqueo = string.Empty;

        /// <summary>
        /// Sets the table name and a privilege code, then adapts watermarks to the current invoice
        /// kind held in TabFacturas.
        /// </summary>
        public DetFacturas()
        {
            InitializeComponent();
            GrabaEnDispose = true;
            // Bindings in the XAML resolve against this control itself.
            DataContext = this;
            Tabla = "FraCab";
            // The privilege code is the DrTCode text with "Cliente" and "Proveedor" replaced by
            // the name of the current TipoFactura value, so each document kind gets its own code.
            PrivilegiosTabla = TabDirecciones.DrTCode.ToString().Replace("Cliente", TabFacturas.TipoFactura.ToString()).Replace("Proveedor", TabFacturas.TipoFactura.ToString());
            TextBoxObjetivo.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, Traduce(TabFacturas.EsIngresos ? "Cliente" : "Proveedor"));
            // For receipts, the two date pickers swap roles: DatePickerFechaPago shows the receipt
            // date and DatePickerFecha shows the payment date.
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
            {
                DatePickerFechaPago.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Fecha del recibo");
                DatePickerFecha.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Fecha del pago");
            }

            // The same handler is reused by SoloLectura_Change, so a change to either enabled
            // state or read-only state reapplies the grid and panel rules.
            IsEnabledChanged += DetFacturas_IsEnabledChanged;
            DataGrid1.CellEditEnding += HandleDataGridCellEditEnding;
        }

        /// <summary>
        /// After the user confirms, opens the rectification modal in annul mode with the loaded
        /// tables and dataset, then returns the parent tab to the list.
        /// </summary>
        private async void Anular_Click(object sender, RoutedEventArgs e)
        {
            if ((await Alertas.Pregunta("¿Desea realizar una anulación de esta factura?", Alertas.TiposPregunta.AceptarCancelar)) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, SubTiposFacturas.Anulada, dts, dsBase);
                FindParentBaseTab()?.CambiarTab("Listado");
            }
        }

        /// <summary>
        /// Same flow as Anular_Click, but opens the modal in difference mode.
        /// </summary>
        private async void Rect_Dif_Click(object sender, RoutedEventArgs e)
        {
            if ((await Alertas.Pregunta("¿Desea realizar una rectificación por Diferencia de esta factura?", Alertas.TiposPregunta.AceptarCancelar)) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, SubTiposFacturas.Diferencia, dts, dsBase);
                FindParentBaseTab()?.CambiarTab("Listado");
            }
        }

        /// <summary>
        /// Same flow as Anular_Click, but opens the modal in substitution mode.
        /// </summary>
        private async void Rect_Sus_Click(object sender, RoutedEventArgs e)
        {
            if ((await Alertas.Pregunta("¿Desea realizar una rectificación por Sustitución de esta factura?", Alertas.TiposPregunta.AceptarCancelar)) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, SubTiposFacturas.Sustitución, dts, dsBase);
                FindParentBaseTab()?.CambiarTab("Listado");
            }
        }
        /// <summary>
        /// Issues a draft after the user picks a date. The lowest allowed date is the latest date
        /// already issued in this series and section, or today when there is none; the highest is
        /// today. For example, with a last issue date of 10/03 and today 15/03, any date from 10/03
        /// to 15/03 inclusive is accepted.
        /// </summary>
        private async void Emitir_Click(object sender, RoutedEventArgs e)
        {
            // Only drafts can be issued; an issued invoice only gets a warning.
            if ((bool)DrBase["FraBorrador"] == false)
            {
                Alertas.Toast("La factura ya está emitida.", ToastTipos.Warning);
            }
            else
            {
                // The action buttons stay disabled while the dialogs are open; the finally block
                // turns them back on and returns to the list, even when the user cancels.
                Botonera.IsEnabled = false;
                try
                {
                    if ((await Alertas.Pregunta("¿Desea emitir esta factura?", Alertas.TiposPregunta.AceptarCancelar)) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
                    {
                        var lstId = new List<Guid> { DbCore.IdSeleccionado };
                        DateTime dt = DbCore.getMaxFechaFactura((Guid)DrBase["FraFrSId"], false, (Guid)DrBase["FraSecId"]);
                        // When the lookup returns the SQL Server minimum date, there is no earlier
                        // issued invoice, so the lower bound becomes today.
                        if (dt == System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                        {
                            dt = Ahora.Today;
                        }
                        var resu = Calendario.Abre(dt);
                        // A null result means the calendar was closed without a choice, and
                        // nothing is issued.
                        if (resu.HasValue)
                        {
                            if (resu < dt || resu > Ahora.Today)
                            {
                                await Alertas.Aviso(
                                    "Fecha factura incorrecta, rango admitido de " + dt.ToString("dd/MM/yyyy",
                                        System.Globalization.CultureInfo.InvariantCulture) + " a " +
                                    Ahora.Today.ToString("dd/MM/yyyy",
                                        System.Globalization.CultureInfo.InvariantCulture) + " incluidos.");
                            }
                            else
                            {
                                // Issues just this invoice with the "Fra" kind and the chosen
                                // date; only on success is one FraCab change reported.
                                if (DbCore.EmitirFacturas(DbCore.BBDD, lstId, (Guid)DrBase["FraFrSId"], "Fra", resu))
                                {
                                    NotificarDatosGuardados(1, new List<string> { "Fracab" });
                                }
                            }
                        }
                    }
                }
                finally
                {
                    Botonera.IsEnabled = true;
                    FindParentBaseTab()?.CambiarTab("Listado");
                }
            }
        }

        /// <summary>
        /// The four Ver_* handlers switch the shared TipoFactura to Factura, fetch the invoice
        /// linked by a type code (the same codes OnLoaded maps to header labels), and open it in a
        /// modal only when one is found.
        /// </summary>
        private async void Ver_Anulada_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
            object oGuid = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "AN");
            if (!Fun.IsNullOrDbNull(oGuid)) { ModalDetFacturas.Abre((Guid)oGuid); }
        }

        private async void Ver_Rectificada_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
            object oGuid = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "RP");
            if (!Fun.IsNullOrDbNull(oGuid)) { ModalDetFacturas.Abre((Guid)oGuid); }
        }

        private async void Ver_Abono_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
            object oGuid = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "AR");
            if (!Fun.IsNullOrDbNull(oGuid)) { ModalDetFacturas.Abre((Guid)oGuid); }
        }

        private async void Ver_Cargo_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
            object oGuid = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "CR");
            if (!Fun.IsNullOrDbNull(oGuid)) { ModalDetFacturas.Abre((Guid)oGuid); }
        }

        /// <summary>
        /// Reuses the enabled-state handler, which reads neither of its arguments, so a null sender
        /// and default event args are enough.
        /// </summary>
        protected override void SoloLectura_Change()
        {
            DetFacturas_IsEnabledChanged(null, default(DependencyPropertyChangedEventArgs));
        }

        /// <summary>
        /// Decides whether lines and the client selector can be edited. For a manual, draft, income
        /// invoice that is not read-only, they are offered only when EspecialClientes is off and no
        /// Cargos row points at this invoice through CarFraId; in every other case they simply
        /// follow SoloLectura.
        /// </summary>
        private void DetFacturas_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DrBase != null)
            {
                if (SoloLectura == false && (bool)DrBase["FraIngreso"] && (bool)DrBase["FraFactura"] &&
                    (bool)DrBase["FraBorrador"] && (bool)DrBase["FraManual"])
                {
                    var enableGUI = false;
                    if (!BaseTab.EspecialClientes)
                    {
                        // True only when the lookup finds no charge row, which means this invoice
                        // was not generated from student charges.
                        enableGUI = Fun.IsNull(DbCore.GetRowNoAsync("Cargos", (Guid) DrBase["FraId"], "CarFraId"));
                    }
                    BotoneraCliente.Visibility = Fun.BoolToVisibility(enableGUI);
                    Botonera1.Visibility = Fun.BoolToVisibility(enableGUI);
                    DataGrid1.IsReadOnly = !enableGUI;
                }
                else
                {
                    BotoneraCliente.Visibility = Fun.BoolToVisibility(!SoloLectura);
                    Botonera1.Visibility = Fun.BoolToVisibility(!SoloLectura);
                    Opacity = 1;
                    DataGrid1.IsReadOnly = SoloLectura;
                }
                // Header, creation, payment and notes panels follow SoloLectura in both branches.
                PanelCabecera.IsEnabled = !SoloLectura;
                PanelAlta.IsEnabled = !SoloLectura;
                PanelPago.IsEnabled = !SoloLectura;
                TextBoxObs.IsEnabled = !SoloLectura;
                // The control itself is kept enabled; read-only state is shown through the panels
                // and grid above instead.
                IsEnabled = true;
            }
        }

        protected override async Task OnLoaded()
        {
            await base.OnLoaded();
            // Buttons, labels and selectors are set up only when PrimerLoaded is set.
            if (PrimerLoaded)
            {
                // The series combo can be changed only with both read privileges: all groups, and
                // all series for the current income or expense side.
                ComboSerie.IsEnabled = GetPrivilegio("TodoGrupos", TiposPrivilegio.Lectura) && GetPrivilegio("Todas_Series_" + (TabFacturas.EsIngresos ? "Ingresos" : "Gastos"), TiposPrivilegio.Lectura);
                DataGrid1.IsReadOnly = SoloLectura;

                LabelCabecera.Content = TabFacturas.TipoFactura + " de " + (TabFacturas.EsIngresos ? "ingresos" : "gastos");
                // Each hidden status icon gives its grid column to LabelEstado. With both icons
                // hidden, a span of 1 becomes 3.
                if ((bool)DrBase["FraImpresa"] == false)
                {
                    IconImpresa.Visibility = Visibility.Collapsed;
                    LabelEstado.SetValue(Grid.ColumnSpanProperty, (int)LabelEstado.GetValue(Grid.ColumnSpanProperty) + 1);
                }
                if ((bool)DrBase["FraEnviada"] == false)
                {
                    IconEnviada.Visibility = Visibility.Collapsed;
                    LabelEstado.SetValue(Grid.ColumnSpanProperty, (int)LabelEstado.GetValue(Grid.ColumnSpanProperty) + 1);
                }
                // Buttons to add and remove invoice lines, handled by NuevaFraLin and BorraFraLin.
                Botonera1.AddBoton(string.Empty, PackIconModernKind.DatabaseAdd, NuevaFraLin);
                Botonera1.AddBoton(string.Empty, PackIconModernKind.DatabaseRemove, BorraFraLin);

                // Income documents hide the counterpart's own number field and offer two
                // selectors, student or client. The student path sets FraCliId and clears
                // FraDirId, and the client path does the reverse. Each path calls PrimFraLin
                // before setting an id, because it only adds the first line while both ids are
                // still DBNull.
                if (TabFacturas.EsIngresos)
                {
                    TextBoxSuNumeracion.Visibility = Visibility.Collapsed;
                    BotoneraCliente.AddBoton("Seleccionar alumno", PackIconMaterialKind.AirplaneTakeoff,
                        (b, c) =>
                        {
                            var CliId = VelneMex.Alumnos.SelAlumno.Abre();
                            if (CliId != Guid.Empty)
                            {
                                PrimFraLin();
                                // Billing data is fetched on another thread and written to the
                                // header by SetCliente, which also updates the text shown for the
                                // counterpart.
                                LanzaEnOtroHilo(async (d, f) =>
                                    SetCliente(await DbCore.getDatosFacturacion(CliId,
                                        TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)));
                                DrBase["FraCliId"] = CliId;
                                DrBase["FraDirId"] = DBNull.Value; //si es alumno de los CEIP no está en direcciones
                                // The student's client type supplies the PTiCode that filters the
                                // concepts offered for the lines.
                                var dtCli = DbCore.getTableNoAsync("vistaClientes", CliId, "left join ClienteTipos on TipId = CliTipId");
                                CargaConceptos((int)dtCli.Rows[0]["TipPTiCode"], CliId);
                            }
                        });
                    BotoneraCliente.AddBoton("Seleccionar cliente", PackIconMaterialKind.AccountMultipleCheck,
                        (b, c) =>
                        {
                            var mDirId = SelDirecciones.Abre(Direcciones.DireccionTipos.Cliente_Ingresos, false);
                            if (mDirId != Guid.Empty)
                            {
                                PrimFraLin();
                                LanzaEnOtroHilo(async (d, e) =>
                                    SetCliente(await DbCore.getDatosFacturacion(mDirId,
                                        TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)));
                                DrBase["FraCliId"] = DBNull.Value;
                                DrBase["FraDirId"] = mDirId;
                            }
                        });
                }
                else
                {
                    // Expense documents offer only a supplier selector, which follows the same
                    // steps as the client path.
                    BotoneraCliente.AddBoton("Seleccionar proveedor", PackIconMaterialKind.AccountMultipleCheck,
                        (b, c) =>
                        {
                            var mDirId = SelDirecciones.Abre(Direcciones.DireccionTipos.Proveedor_Gastos, false);
                            if (mDirId != Guid.Empty)
                            {
                                PrimFraLin();
                                LanzaEnOtroHilo(async (d, e) =>
                                    SetCliente(await DbCore.getDatosFacturacion(mDirId,
                                        TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)));
                                DrBase["FraCliId"] = DBNull.Value;
                                DrBase["FraDirId"] = mDirId;
                            }
                        });
                }

                // A record that has never been saved cannot be printed, so the print button is
                // hidden and disabled.
                if (EsNuevo)
                {
                    if (BtnImprimir != null)
                    {
                        BtnImprimir.Visibility = Visibility.Collapsed;
                        BtnImprimir.IsEnabled = false;
                    }
                }
                // For invoices, the header has three states: new draft, stored draft, or issued.
                // Only stored drafts get the issue button, and only issued invoices show prefix,
                // number and date.
                if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
                {
                    //Cabecera ------------------------------------------------------------------
                    if (EsNuevo)
                    {
                        LabelEstado.Content = "En borrador";
                        LabelEstado.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                        TextBoxPrefijo.Visibility = Visibility.Collapsed;
                        TextBoxNumero.Visibility = Visibility.Collapsed;
                        // In a new invoice, the date can be entered only for expenses; for income
                        // invoices the date is chosen when the invoice is issued.
                        DatePickerFecha.Visibility = Fun.BoolToVisibility(!TabFacturas.EsIngresos);
                    }
                    else if ((bool) DrBase["FraBorrador"])
                    {
                        if (!BaseTab.EspecialClientes)
                        {
                            BtnEmitir = Botonera.AddBoton("Emitir|Factura", PackIconMaterialKind.CloudUpload,
                                Emitir_Click);
                        }

                        LabelEstado.Content = "En borrador";
                        LabelEstado.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                        TextBoxPrefijo.Visibility = Visibility.Collapsed;
                        TextBoxNumero.Visibility = Visibility.Collapsed;
                        DatePickerFecha.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TextBoxPrefijo.Visibility = Visibility.Visible;
                        TextBoxNumero.Visibility = Visibility.Visible;
                        // The issued number can be edited only for expense invoices.
                        TextBoxNumero.IsEnabled = !TabFacturas.EsIngresos;
                        DatePickerFecha.Visibility = Visibility.Visible;

                        // Annul and rectify actions are offered only for issued income invoices
                        // that are not already annulled, rectified or themselves a rectification,
                        // as recorded in IsRectificada.
                        if (!BaseTab.EspecialClientes && !IsRectificada && TabFacturas.EsIngresos)
                        {
                            Botonera.AddBoton("Anular|Factura", PackIconMaterialKind.CloseBox, Anular_Click);
                            Botonera.AddBoton("Rectificar|Diferencia", PackIconMaterialKind.DeleteOutline, Rect_Dif_Click);
                            Botonera.AddBoton("Rectificar|Sustitución", PackIconMaterialKind.DeleteCircleOutline, Rect_Sus_Click);
                        }
                        if ((bool) DrBase["FraEnviadoTBAI"])
                        {
                            LabelEstado.Content = "Enviado TBAI";
                        }
                        else
                        {
                            LabelEstado.Content = "Emitida";
                            LabelEstado.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                        }

                        // Annulled takes priority over rectified, and rectified takes priority
                        // over a FraTipoFac code; the status text gets a suffix for the first two.
                        if ((bool) DrBase["FraAnulada"])
                        {
                            LabelCabecera.Content = "Factura Anulada";
                            LabelEstado.Content += " y anulada";
                            if (!BaseTab.EspecialClientes)
                            {
                                Botonera.AddBoton("Ver|Anulada", PackIconMaterialKind.CloseBox, Ver_Anulada_Click);
                            }
                        }
                        else if ((bool) DrBase["FraRectificada"])
                        {
                            LabelEstado.Content += " y rectificada";
                            // The kind of rectification is read from the notes: if FraObs contains
                            // the lowercase word "diferencia", it counts as a difference
                            // rectification, and otherwise as a substitution.
                            if (DrBase["FraObs"].ToString().Contains("diferencia"))
                            {
                                LabelCabecera.Content = "Factura Rectificada por diferencia";
                                if (!BaseTab.EspecialClientes)
                                {
                                    Botonera.AddBoton("Ver|Rectificada", PackIconMaterialKind.CloudUpload,
                                        Ver_Rectificada_Click);
                                }
                            }
                            else
                            {
                                LabelCabecera.Content = "Factura Rectificada por sustitución";
                                if (!BaseTab.EspecialClientes)
                                {
                                    Botonera.AddBoton("Ver|Abono", PackIconMaterialKind.LogoutVariant,
                                        Ver_Abono_Click);
                                    Botonera.AddBoton("Ver|Cargo", PackIconMaterialKind.CloudUpload, Ver_Cargo_Click);
                                }
                            }
                        }
                        else if (Fun.IsNullOrDbNull(DrBase["FraTipoFac"]) == false)
                        {
                            // Maps each rectification type code to a header title; any other
                            // non-null code throws, which stops the load.
                            switch (DrBase["FraTipoFac"].ToString())
                            {
                                case "AN":
                                    LabelCabecera.Content = "Factura de Anulación (Abono)";
                                    break;
                                case ("RP"):
                                    LabelCabecera.Content = "Factura de rectificación por diferencia";
                                    break;
                                case ("AR"):
                                    LabelCabecera.Content = "Factura de rectificación por sustitución (Abono)";
                                    break;
                                case ("CR"):
                                    LabelCabecera.Content = "Factura de rectificación por sustitución (Cargo)";
                                    break;

                                default:
                                    throw new Exception("Clave base del registro no válida");
                            }

                        }

                    }
                }
                else
                {
                    // Receipts only distinguish new from stored; a stored receipt shows prefix and
                    // number.
                    if (EsNuevo)
                    {
                        LabelEstado.Content = "En borrador";
                        LabelEstado.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                        TextBoxPrefijo.Visibility = Visibility.Collapsed;
                        TextBoxNumero.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        LabelEstado.Content = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura
                            ? "Emitida"
                            : "Emitido";
                        LabelEstado.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                        TextBoxPrefijo.Visibility = Visibility.Visible;
                        TextBoxNumero.Visibility = Visibility.Visible;
                    }
                }
                //Cabecera ------------------------------------------------------------------
                await AplicaCargaDatosFraCliente();
            }
        }

        /// <summary>
        /// Prints nothing while there is no data or a load is running. After a confirmed print, it
        /// marks the record as printed and then returns to the list.
        /// </summary>
        protected override async void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            if (dsBase == null || EnCargaDatos)
            {
                return;
            }
            //Para añadir una solución auxiliar de formato
            dsBase = dsBase.Copy();
            var dsImp = DsImprimir();
            var dt = dsImp.Tables["FraLin"];
            //En caso de rellenar la tabla FraLin se veía en el Preview del Word la página siguinte en blanco, con esta rutina se evita 
            while ((dt.Rows.Count % 30) != 0)
            {
                dt.Rows.Add(dt.NewRow());
                dt.Rows[dt.Rows.Count - 1]["FrLFraId"] = DbCore.IdSeleccionado;
            }
            // The series row and copies of the VAT and totals tables go into the print DataSet;
            // the copies are used because a DataTable can belong to only one DataSet, and the
            // originals stay bound to the grids.
            dsImp.Tables.Add(await DbCore.getTable("FraSeries", (Guid)DrBase["FraFrSId"]));
            dsImp.Tables.Add(dts[1].Copy());
            dsImp.Tables.Add(dts[2].Copy());
            // If the preview returns false, the method ends without marking the record as printed
            // or switching tabs.
            if (PreImpresion.Abre("Detalles", TabFacturas.TipoFactura + " " + (TabFacturas.EsIngresos ? "ingresos" : "gastos"),
                dsImp))
            {
                Impreso(NombreTab, Tabla);
            } else return;
            // The tab switch is queued with a short delay after the print.
            LanzaEnOtroHilo(100, (ho, c) =>
            {
                FindParentBaseTab()?.CambiarTab("Listado");
            });
        }

        /// <summary>
        /// Adds one default line, but only while neither client nor address is set, which happens
        /// on the first counterpart selection. The guard flag stops each cell write from
        /// recalculating; RefrescaLinea runs once at the end instead.
        /// </summary>
        private void PrimFraLin() //para que no tenga que haber líneas vacías de factura
        {
            if (DrBase["FraCliId"] == DBNull.Value && DrBase["FraDirId"] == DBNull.Value)
            {
                if (BtnCancelar != null)
                {
                    BtnCancelar.IsEnabled = true;
                }
                DataRow dr = dsBase.Tables["FraLin"].NewRow();
                try
                {
                    In_DetFacturas_RowChanged = true;
                    dsBase.Tables["FraLin"].Rows.Add(dr);
                    // The row is selected before the cells are filled because AsignaIva works on
                    // the grid's selected item; index 0 is this row when the table was empty.
                    DataGrid1.SelectedIndex = 0; //lo hago para que en selectindex changed se pueda hacer lo que sea
                    dr["FrLId"] = Guid.NewGuid();
                    dr["FrLFraId"] = DbCore.IdSeleccionado;
                    dr["FrLIvaId"] = IvaIdDefecto;
                    // Income uses the first concept row and expenses the second; column 1 holds
                    // the name and column 0 the id.
                    dr["FrLNombre"] = TabFacturas.EsIngresos
                        ? mVMDetFacturas.Conceptos.Table.Rows[0][1]
                        : mVMDetFacturas.Conceptos.Table.Rows[1][1]; //"Curso"
                    dr["FrLUnidades"] = 1;
                    dr["FrLImporte"] = 0;
                    dr["FrLOrden"] = 1;
                    dr["FrLConId"] = TabFacturas.EsIngresos
                        ? mVMDetFacturas.Conceptos.Table.Rows[0][0]
                        : mVMDetFacturas.Conceptos.Table.Rows[1][0];
                    dr["_Base"] = 0;
                    dr["_Cuota"] = 0;
                    dr["_APagar"] = 0;
                    dr["_Suplido"] = 0;
                    dr["_Total"] = 0;
                    dr["_CarId"] = Guid.Empty;
                    dr["_PagId"] = Guid.Empty;
                    // Copies the VAT columns into the line; without them RefrescaLinea returns
                    // early, because IvaValor and IvaSuplido would still be DBNull.
                    AsignaIva();
                    RefrescaLinea(dr);
                }
                finally
                {
                    In_DetFacturas_RowChanged = false;
                }
            }
        }

        /// <summary>
        /// Writes the counterpart's name, tax id and address into the header, cut to 50, 12 and 128
        /// characters. The numbering value is kept only when it is positive, so a missing value
        /// never overwrites one already set.
        /// </summary>
        private void SetCliente(DatosFacturacion DatosFacturacion)
        {
            if (DrBase == null)
            {
                return;
            }
            DrBase["FraNombre"] = Fun.MaxLength(DatosFacturacion.Nombre, 50);
            DrBase["FraCif"] = Fun.MaxLength(DatosFacturacion.Cif, 12);
            DrBase["FraDireccion"] = Fun.MaxLength(DatosFacturacion.Direccion, 128);
            if (DatosFacturacion.CliNumeracion > 0) //si lo he cargado
            {
                DrBase["_CliNumeracion"] = DatosFacturacion.CliNumeracion;
            }
            MuestraCliente();
        }

        /// <summary>
        /// Rebuilds the counterpart text from the three header fields through
        /// DatosFacturacion.ToString; it is empty when no header is loaded.
        /// </summary>
        private void MuestraCliente()
        {
            TextBoxObjetivo.Text = DrBase == null ? "" : new DatosFacturacion(DrBase["FraNombre"].ToString(), DrBase["FraCif"].ToString(), DrBase["FraDireccion"].ToString()).ToString();
        }

        /// <summary>
        /// Loads every combo asynchronously. Some of them run a callback when their data arrives,
        /// so the value they set is not there as soon as this method returns.
        /// </summary>
        protected override async Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(ComboUsuario, DbCore.getComboUsuariosAsync(), null, true);
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(), null, true);
            // A new record preselects the payment form remembered from the last saved new record,
            // once the payment options have loaded.
            if (EsNuevo && TabFacturas.AntFPaId != Guid.Empty)
            {
                ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, EsNuevo, false),
                    (a, b) => { ComboUtils.ComboSelect(ComboPago, TabFacturas.AntFPaId); });
            }
            else
            {
                ComboUtils.CargaComboAsync(ComboPago, DbCore.getComboPagoFormas(true, EsNuevo, false));
            }

            // Receipts use the "Alb" series numbering and invoices the "Fra" one.
            var Campo = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo ? "Alb" : "Fra";
            ComboSerie.SetValue(MahApps.Metro.Controls.TextBoxHelper.WatermarkProperty, "Prefijo serie");
            ComboUtils.CargaComboAsync(ComboSerie, DbCore.getComboFraSeries(TabFacturas.EsIngresos, EsNuevo, false, -1, Campo));
            // When the VAT rows arrive, their table becomes dtIva and the default rate is the
            // first row with Defecto = 1; at least one such row must exist.
            ComboUtils.CargaItemsSourceAsync(ComboIva, DbCore.getComboIvaPlus(), (a, b) =>
            {
                dtIva = ((DataView)ComboIva.ItemsSource).Table;
                IvaIdDefecto = (Guid)dtIva.Select("Defecto = 1")[0]["value"];
            });
            ComboUtils.CargaComboAsync(ComboUsuarioPago, DbCore.getComboUsuariosAsync());
            ComboUtils.CargaComboAsync(ComboSeccionPago, DbCore.getComboSeccionesAsync());
        }

        /// <summary>
        /// Name of the series column holding the prefix: FrSPrefijoFra for invoices and
        /// FrSPrefijoAlb for other kinds.
        /// </summary>
        private string CampoPrefijo
        {
            get
            {
                return "FrSPrefijo" + (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura ? "Fra" : "Alb");
            }
        }

        /// <summary>
        /// Copies the chosen series' prefix into the header when the record is new or the user
        /// changes the series through the open drop-down, so programmatic selection on existing
        /// records leaves the stored prefix alone. For new invoices it also loads and shows the
        /// latest date in that series.
        /// </summary>
        private async void ComboSerie_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((DrBase != null && EsNuevo) || ComboSerie.IsDropDownOpen)
            {
                // The series id is read from the header field that the combo is bound to.
                var dt = await DbCore.getTable("FraSeries", (Guid)DrBase["FraFrSId"]);
                DrBase["FraFrSPrefijo"] = dt.Rows[0][CampoPrefijo];
            }
            if (DrBase != null && EsNuevo && TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
            {
                MaxFecha = await DbCore.getMaxFechaFacturaAsync((Guid)DrBase["FraFrSId"]);
                LabelFechaUlt.Content = Traduce(TabFacturas.TipoFactura) + " " +
                                        MaxFecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Appends a default line; a counterpart must be chosen first, because the default concept
        /// and the VAT data depend on it.
        /// </summary>
        private void NuevaFraLin(object sender, RoutedEventArgs e)
        {
            if (DrBase["FraCliId"] == DBNull.Value && DrBase["FraDirId"] == DBNull.Value)
            {
                Alertas.Toast("Es necesario asignar previamente cliente o proveedor", ToastTipos.Info);
                return;
            }
            if (BtnCancelar != null)
            {
                BtnCancelar.IsEnabled = true;
            }
            DataRow dr = dsBase.Tables["FraLin"].NewRow();
            try
            {
                In_DetFacturas_RowChanged = true;
                dsBase.Tables["FraLin"].Rows.Add(dr);
                dr["FrLId"] = Guid.NewGuid();
                dr["FrLFraId"] = DbCore.IdSeleccionado;
                dr["FrLIvaId"] = IvaIdDefecto;
                dr["FrLNombre"] = TabFacturas.EsIngresos
                    ? mVMDetFacturas.Conceptos.Table.Rows[0][1]
                    : mVMDetFacturas.Conceptos.Table.Rows[1][1]; //"Curso"
                dr["FrLUnidades"] = 1;
                dr["FrLImporte"] = 0;
                dr["FrLOrden"] = 1;
                dr["FrLConId"] = TabFacturas.EsIngresos
                    ? mVMDetFacturas.Conceptos.Table.Rows[0][0]
                    : mVMDetFacturas.Conceptos.Table.Rows[1][0];
                dr["_Base"] = 0;
                dr["_Cuota"] = 0;
                dr["_APagar"] = 0;
                dr["_Suplido"] = 0;
                dr["_Total"] = 0;
                dr["_CarId"] = Guid.Empty;
                dr["_PagId"] = Guid.Empty;
                // The first line gets order 1; later lines get the highest existing order plus
                // one. For example, orders 1, 2 and 5 give 6.
                if (dsBase.Tables["FraLin"].Rows.Count > 1)
                {
                    dr["FrLOrden"] =
                        Fun.ToInt(dsBase.Tables["FraLin"].AsEnumerable().Max(row => row["FrLOrden"]), 0) + 1;
                }

                AsignaIva();
                RefrescaLinea(dr);
            }
            finally
            {
                // The finally block selects the last row and clears the guard, even if filling the
                // line failed.
                DataGrid1.SelectedIndex = dsBase.Tables["FraLin"].Rows.Count - 1;
                In_DetFacturas_RowChanged = false;
            }
        }

        /// <summary>
        /// Removes the selected line from the table and records its id, so GrabaDatos can delete it
        /// from the database.
        /// </summary>
        private void BorraFraLin(object sender, RoutedEventArgs e)
        {
            if (DataGrid1.SelectedItem is DataRowView dr)
            {
                if (BtnCancelar != null)
                {
                    BtnCancelar.IsEnabled = true;
                }
                FrLIdaBorrar.Add((Guid)dr["FrLId"]);
                // Removes every table row with the same FrLId, found with a filter on the quoted
                // Guid.
                foreach (var drb in dsBase.Tables["FraLin"].Select("FrLId='" + dr["FrLId"]
                    + "'"))
                {
                    dsBase.Tables["FraLin"].Rows.Remove(drb);
                }
                // AcceptChanges makes the removal final in the table, so it is not also sent as a
                // pending deletion; the database delete happens through FrLIdaBorrar.
                dsBase.Tables["FraLin"].AcceptChanges();
                // Selects the new last row; this is -1 when the table is empty.
                DataGrid1.SelectedIndex = dsBase.Tables["FraLin"].Rows.Count - 1;
            }
            else
            {
                Alertas.Toast("Por favor seleccione una línea de factura.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Fills defaults for a new record after the base creates the header row, then loads the
        /// line and summary tables.
        /// </summary>
        protected override async Task<bool> NuevosDatos()
        {
            if (!await base.NuevosDatos())
            {
                return false;
            }

            //para "soportar" las propiedades multilenguaje
            dsBase.Tables["FraCab"].Columns.Add("_TextoAlta");
            dsBase.Tables["FraCab"].Columns.Add("_TextoPago");
            dsBase.Tables["FraCab"].Columns.Add("_CliNumeracion");
            // The date remembered from the last saved new record is reused when there is one.
            DrBase["FraFecha"] = TabFacturas.AntFecha != DateTime.MinValue ? TabFacturas.AntFecha : Ahora.Today;
            DrBase["FraFAlta"] = Ahora.Now;
            DrBase["FraSecId"] = DbCore.SecIdSeleccionada;
            DrBase["FraUsuId"] = DbCore.UsuIdSeleccionada;
            DrBase["FraFactura"] = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura;
            DrBase["FraIngreso"] = TabFacturas.EsIngresos;
            DrBase["FraAnulada"] = false;
            DrBase["FraRectificada"] = false;
            DrBase["FraImpresa"] = false;
            DrBase["FraEnviada"] = false;
            // Invoices start as drafts; receipts do not.
            DrBase["FraBorrador"] = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura; //Recibos se ponen en false para, si se dan, procesar
            DrBase["FraManual"] = true;
            DrBase["FraMensual"] = false;
            DrBase["FraEnviadoTBAI"] = false;

            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
            {
                DrBase["FraArqueable"] = false;
                PanelFlotante.Visibility = Visibility.Visible;
            }

            await Carga();

            // When an address was remembered from the previous save, it is reused: first the
            // default line, then billing data on another thread, then the ids.
            if (TabFacturas.AntDirId != Guid.Empty)
            {
                PrimFraLin();
                LanzaEnOtroHilo(async (b, e) =>
                    SetCliente(
                        await DbCore.getDatosFacturacion(TabFacturas.AntDirId,
                            TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)));
                DrBase["FraCliId"] = DBNull.Value;
                DrBase["FraDirId"] = TabFacturas.AntDirId;
            }

            return true;
        }

        /// <summary>
        /// Loads a stored record: sets IsRectificada, adds the display columns, loads lines and
        /// summaries, shows the counterpart, and sets the read-only state and the edit and print
        /// buttons. EnCargaDatos is true throughout, so EsTodoValido and Imprimir_Click skip their
        /// work during the load.
        /// </summary>
        protected override async Task CargaDatos()
        {
            await base.CargaDatos();

            IsRectificada = !EsNuevo && (Fun.IsNullOrDbNull(DrBase["FraTipoFac"]) == false || (bool)DrBase["FraAnulada"] == true || (bool)DrBase["FraRectificada"] == true);

            dsBase.Tables["FraCab"].Columns.Add("_TextoAlta");
            dsBase.Tables["FraCab"].Columns.Add("_TextoPago");
            dsBase.Tables["FraCab"].Columns.Add("_CliNumeracion");

            EnCargaDatos = true;

            // For a record with a cash-count id, the cash-count date is appended to the creation
            // text.
            if (DrBase != null && !Fun.IsNull(DrBase["FraArqId"]))
            {
                _TextoArqueo = Environment.NewLine + "Arqueado el: " +
                               ((DateTime)await DbCore.GetCampo("Arqueos", "ArqFecha", (Guid)DrBase["FraArqId"]))
                               .ToString("dd/MM/yyyy HH:mm");
            }

            // If loading the lines fails, the form is cleared to "no selection" and the rest of
            // the setup is skipped.
            try
            {
                await Carga();
            }
            catch
            {
                EnCargaDatos = false;
                SinSeleccion();
                return;
            }

            MuestraCliente();
            // With a client set, the concepts are reloaded for the client's PTiCode. The client's
            // numbering is fetched only when the header does not have it yet, and it is kept only
            // when positive.
            if (DrBase != null && DrBase["FraCliId"] != DBNull.Value)
            {
                CargaConceptos(DbCore.GetPTiCodeSeleccionado((Guid)DrBase["FraCliId"]), DrBase["FraCliId"]);

                if (Fun.IsNullOrDbNull(DrBase["_CliNumeracion"]))
                {
                    int num = Fun.ToInt((await DbCore.GetCampo("Clientes", "CliNumeracion", (Guid)DrBase["FraCliId"])), 0);
                    if (num > 0)
                    {
                        DrBase["_CliNumeracion"] = num;
                    }
                }
            }

            // Inside a modal, the record always opens read-only. Editing is offered for every
            // receipt but only for manual draft invoices, and printing only for non-drafts.
            var modl = FindParent(typeof(BaseModal), this) as BaseModal;
            if (modl != null)
            {
                SoloLectura = true;
                modl.BtnEditar.Visibility = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura
                    ? Fun.BoolToVisibility((bool)DrBase["FraBorrador"] && (bool)DrBase["FraManual"])
                    : Visibility.Visible;
                modl.BtnImprimir.Visibility = Fun.BoolToVisibility((bool) DrBase["FraBorrador"] == false);
            }
            else
            {
                // Outside a modal, invoices open read-only; they can be edited when they are
                // manual drafts, or whenever they are expense invoices.
                if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura)
                {
                    SoloLectura = true;
                    if (BtnEditar != null)
                        BtnEditar.Visibility = Fun.BoolToVisibility(((bool) DrBase["FraBorrador"] && (bool) DrBase["FraManual"]) || !(bool)DrBase["FraIngreso"]);
                }

                if (BtnImprimir != null)
                {
                    BtnImprimir.Visibility = Fun.BoolToVisibility((bool) DrBase["FraBorrador"] == false);
                    BtnImprimir.IsEnabled = (bool) DrBase["FraBorrador"] == false;
                }
            }

            EnCargaDatos = false;
        }

        /// <summary>
        /// Unlocks editing. Issued income invoices are refused first; after that, records that
        /// belong to a cash count are refused unless they are receipts, and the write privilege is
        /// requested before anything changes.
        /// </summary>
        protected override void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura && (bool)DrBase["FraBorrador"] == false && (bool)DrBase["FraIngreso"])
            {
                Alertas.Aviso("No se puede modificar una factura emitida");
                return;
            }
            if ((DrBase != null && Fun.IsNull(DrBase["FraArqId"])) || TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
            {
                if (PedirPrivilegio(GetCode(), TiposPrivilegio.Escritura))
                {
                    SoloLectura = false;
                    BtnEditar.Visibility = Visibility.Collapsed;
                    if (BtnEmitir != null)
                    {
                        BtnEmitir.Visibility = Visibility.Collapsed;
                    }
                    BtnCancelar.IsEnabled = true;
                    BtnAceptar.IsEnabled = true;
                }
            }
            else
            {
                Alertas.Aviso("No se puede modificar una factura arqueada");
            }
        }

        /// <summary>
        /// Replaces the concept list that the line grid and the default line use, filtered by
        /// PTiCode and, when given, by client.
        /// </summary>
        private async Task CargaConceptos(int PTiCode, object CliId = null)
        {
            var dt = await DbCore.getComboConceptosFacturas(true, true, PTiCode, "", true, CliId);
            mVMDetFacturas.Conceptos = dt.DefaultView;
        }

        /// <summary>
        /// Loads the line, VAT and totals tables and binds them: the lines to DataGrid1 through the
        /// view model, the VAT grid to active rates ordered by IvaOrden, and the totals grid to the
        /// totals row.
        /// </summary>
        private async Task Carga()
        {
            dts = await DbCore.getDetFacturas(DbCore.IdSeleccionado);
            // From here on, the rest of the code reads the lines as dsBase.Tables["FraLin"].
            dsBase.Tables.Add(dts[0]);
            mVMDetFacturas = new VMDetFacturas { FraLin = dts[0].DefaultView };
            DataGrid1.DataContext = mVMDetFacturas;
            DataGridIva.DataContext = new DataView(dts[1], "Activo=1", "IvaOrden", DataViewRowState.CurrentRows);
            DataGridTotal.DataContext = dts[2].DefaultView;
            DataGridTotal.SelectedIndex = 0;
            // From now on every change to a line row goes through DetFacturas_RowChanged.
            dts[0].RowChanged += DetFacturas_RowChanged;
            // Receipts and non-manual invoices hide the cash checkbox and the payment block, and
            // the creation block takes both grid columns.
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura && DrBase != null && (bool)DrBase["FraManual"] == false ||
                TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
            {
                CheckCaja.Visibility = Visibility.Collapsed;
                DockPago.Visibility = Visibility.Collapsed;
                DockAlta.SetValue(Grid.ColumnSpanProperty, 2);
            }
            ActualizaTextos();
            // The concept filter uses PTiCode 1 when a client is set and 0 otherwise.
            if (DrBase != null && DrBase["FraCliId"] != DBNull.Value)
            {
                await CargaConceptos(1, DrBase["FraCliId"]);
            }
            else
            {
                await CargaConceptos(0);
            }
        }

        /// <summary>
        /// Any line change enables Cancel, even while recalculation is suppressed. Otherwise it
        /// recalculates the changed line and the summaries under the guard, then refreshes the
        /// header texts.
        /// </summary>
        private void DetFacturas_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (BtnCancelar != null)
            {
                BtnCancelar.IsEnabled = true;
            }
            if (In_DetFacturas_RowChanged)
            {
                return;
            }
            try
            {
                In_DetFacturas_RowChanged = true;
                RefrescaLinea(e.Row);
            }
            finally
            {
                In_DetFacturas_RowChanged = false;
            }
            ActualizaTextos();
        }

        /// <summary>
        /// Treats the amount as VAT-inclusive. Total is amount times units, base is total divided
        /// by (1 + rate/100), VAT share is total minus base, and amount due is total plus
        /// pass-through. For example, 12.10 × 2 at 21% gives total 24.20, base 20.00, VAT 4.20 and
        /// 24.20 due.
        /// </summary>
        private void RefrescaLinea(DataRow dr, bool AutoRefrecaIvas = true)
        {
            if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached)
            {
                return;
            }
            // Until AsignaIva has copied the rate data in, the line cannot be calculated and keeps
            // its previous values.
            if (dr["IvaValor"] == DBNull.Value || dr["IvaSuplido"] == DBNull.Value)
            {
                return;
            }

            // The amount is rewritten in the table's own number format, the one the decimal
            // column reads it back with, so it keeps its value under any thread culture.
            dr["FrLImporte"] = Convert.ToString(dr["FrLImporte"], dr.Table.Locale);
            // For a pass-through rate, the amount goes to _Suplido and total is 0, so base and VAT
            // share also become 0. For example, 50 × 1 gives 50 pass-through and 50 due.
            if ((bool)dr["IvaSuplido"] == true)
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

            // AplicaCargaDatosFraCliente passes false so that the summaries are rebuilt once,
            // after all lines are in.
            if (AutoRefrecaIvas)
            {
                RefrescaIvas();
            }
        }

        /// <summary>
        /// Rebuilds the summaries from scratch. It zeroes every VAT row and the totals row, then
        /// adds each line into the VAT row that matches its FrLIvaId and into the totals row; each
        /// line's VAT id must exist in the VAT table. A rate counts as active only while some line
        /// uses it.
        /// </summary>
        private void RefrescaIvas()
        {
            foreach (DataRow dr in dts[1].Rows)
            {
                dr["_Base"] = 0;
                dr["_Cuota"] = 0;
                dr["_APagar"] = 0;
                dr["_Suplido"] = 0;
                dr["_Total"] = 0;
                dr["Activo"] = false;
            }
            DataRow drt = dts[2].Rows[0];
            drt["_Base"] = 0;
            drt["_Cuota"] = 0;
            drt["_APagar"] = 0;
            drt["_Suplido"] = 0;
            drt["_Total"] = 0;
            foreach (DataRow dr in dsBase.Tables["FraLin"].Rows)
            {
                DataRow drIva = dts[1].Select("IvaId = '" + dr["FrLIvaId"] + "'")[0];
                drIva["Activo"] = true;
                drIva["_Base"] = (decimal)drIva["_Base"] + (decimal)dr["_Base"];
                drIva["_Cuota"] = (decimal)drIva["_Cuota"] + (decimal)dr["_Cuota"];
                drIva["_APagar"] = (decimal)drIva["_APagar"] + (decimal)dr["_APagar"];
                drIva["_Suplido"] = (decimal)drIva["_Suplido"] + (decimal)dr["_Suplido"];
                drIva["_Total"] = (decimal)drIva["_Total"] + (decimal)dr["_Total"];

                drt["_Base"] = (decimal)drt["_Base"] + (decimal)dr["_Base"];
                drt["_Cuota"] = (decimal)drt["_Cuota"] + (decimal)dr["_Cuota"];
                drt["_APagar"] = (decimal)drt["_APagar"] + (decimal)dr["_APagar"];
                drt["_Suplido"] = (decimal)drt["_Suplido"] + (decimal)dr["_Suplido"];
                drt["_Total"] = (decimal)drt["_Total"] + (decimal)dr["_Total"];
            }
            // The VAT grid gets a new view limited to active rates in IvaOrden order, taken from
            // the current version of modified rows.
            DataGridIva.DataContext = new DataView(dts[1], "Activo=1", "IvaOrden", DataViewRowState.ModifiedCurrent);
        }

        /// <summary>
        /// Returns true without saving when read-only, cancelled, disabled or empty, and refuses to
        /// save with no lines. New receipts and new expense invoices are issued straight after a
        /// successful save, using their own date.
        /// </summary>
        protected override bool GrabaDatos()
        {
            if (SoloLectura || Cancelado || !IsEnabled || dsBase == null)
            {
                return true;
            }

            if (!dsBase.Tables.Contains("FraLin") || dsBase.Tables["FraLin"].Rows.Count == 0)
            {
                Alertas.Toast("No es posible guardar un albarán o factura sin líneas", ToastTipos.Info);
                return false;
            }
            // The flag is set before CommitEdit so that committing the pending cell edit does not
            // recalculate the totals. The flag is cleared again once the base save has run.
            In_DetFacturas_RowChanged = true;
            DataGrid1.CommitEdit();
            // Accepting both tables first means that the underscore display columns are not
            // treated as pending edits.
            dsBase.Tables["FraCab"].AcceptChanges(); // por los campos extra
            dsBase.Tables["FraLin"].AcceptChanges(); // por los campos extra
            if (!Cancelado)
			{
                // Deletes the lines removed in BorraFraLin from the database and reports how many
                // there were.
                if (FrLIdaBorrar.Count > 0)
                {
                    foreach (Guid IdBorrar in FrLIdaBorrar)
                    {
                        DbCore.delRow("FraLin", IdBorrar);
                    }

                    NotificarDatosGuardados(FrLIdaBorrar.Count, new[] {"FraLin"});
                }
            }
            // The five header values needed after the base save are kept in a detached row, so the
            // issue step reads them from this copy and not from DrBase.
            var dr = dsBase.Tables["FraCab"].Clone().NewRow();
            dr["FraFactura"] = DrBase["FraFactura"];
            dr["FraIngreso"] = DrBase["FraIngreso"];
            dr["FraId"] = DrBase["FraId"];
            dr["FraFrSId"] = DrBase["FraFrSId"];
            dr["FraFecha"] = DrBase["FraFecha"];
            var resu = base.GrabaDatos();
            In_DetFacturas_RowChanged = false;
            if (resu)
            {
                // Only receipts and expense invoices are issued automatically; income invoices
                // stay drafts until Emitir_Click.
                if ((bool)dr["FraFactura"] == false || ((bool)dr["FraFactura"] && (bool)dr["FraIngreso"] == false))
                {
                    //ya están Emitidas
                    if (EsNuevo)
                    {
                        var ListaId = new List<Guid> { (Guid)dr["FraId"] };
                        // Issues with the "Fra" kind for invoices and "Alb" for receipts, on the
                        // header date.
                        if (DbCore.EmitirFacturas(DbCore.BBDD, ListaId, (Guid)dr["FraFrSId"],
                            (bool)dr["FraFactura"] ? "Fra" : "Alb", (DateTime)dr["FraFecha"]))
                        {
                            NotificarDatosGuardados(1, new[] { "Fracab" });
                        }
                    }
                }
            }
            return resu;
        }

		/// <summary>
		/// Comma-separated lists of SQL-formatted ids, built in PreGrabaDatos and used in
		/// PosGrabaDatos; an empty string means there is nothing to update.
		/// </summary>
		string CarIds = string.Empty;
		string PagIds = string.Empty;		

        /// <summary>
        /// For a new record, it remembers the address, payment form and date in TabFacturas;
        /// NuevosDatos and CargaCombos offer them on the next new record. It then collects the
        /// linked payment ids for receipts, or the linked charge ids for other kinds.
        /// </summary>
        protected override void PreGrabaDatos()
        {
            if (EsNuevo)
            {
                TabFacturas.AntDirId = DrBase["FraDirId"] != DBNull.Value
                    ? (Guid)DrBase["FraDirId"]
                    : Guid.Empty;
                TabFacturas.AntFPaId = DrBase["FraFPaId"] != DBNull.Value
                    ? (Guid)DrBase["FraFPaId"]
                    : Guid.Empty;
                TabFacturas.AntFecha = (DateTime) DrBase["FraFecha"];
            }

            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
            {
                //actualización pagos
                PagIds = string.Join(",",
                    dsBase.Tables["FraLin"].AsEnumerable()
                        .Where(dr => !Fun.IsNull(dr["_PagId"]) && (Guid)dr["_PagId"] != Guid.Empty).Select(dr => Fun.ToSql(dr["_PagId"])));
            }
            else
            {
                //actualización cargos
                CarIds = string.Join(",",
                    dsBase.Tables["FraLin"].AsEnumerable()
                        .Where(dr => !Fun.IsNull(dr["_CarId"]) && (Guid)dr["_CarId"] != Guid.Empty).Select(dr => Fun.ToSql(dr["_CarId"])));
            }
        }

        /// <summary>
        /// Passes the invoice id and the collected lists to DbCore and reports the number it
        /// returns as changes to Cargos or Pagos.
        /// </summary>
        protected override void PosGrabaDatos()
        {
            if (!string.IsNullOrEmpty(CarIds))
            {
                NotificarDatosGuardados(DbCore.SetAlumnosCargosSinFacturar(DbCore.IdSeleccionado, CarIds),
                    new[] { "Cargos" });
            }

            if (!string.IsNullOrEmpty(PagIds))
            {
                NotificarDatosGuardados(DbCore.SetAlumnosPagosSinRecibo(DbCore.IdSeleccionado, PagIds),
                    new[] { "Pagos" });
            }
        }

        /// <summary>
        /// Validation is skipped while the form is hidden, cancelled, disabled, empty or loading.
        /// Otherwise the checks run in order: the issued-invoice date against MaxFecha, a
        /// counterpart, at least one line, a non-zero amount due, and then the base checks.
        /// </summary>
        public override bool EsTodoValido()
        {
            if (!IsVisible || Cancelado || !IsEnabled || dsBase == null || EnCargaDatos)
            {
                return true;
            }
            // Applies only to issued invoices that have a date; a date not later than MaxFecha
            // fails.
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Factura && DrBase != null && (bool)DrBase["FraBorrador"] == false && Fun.IsNull(DrBase["FraFecha"]) == false
            && IsEnabled && (DateTime)DrBase["FraFecha"] <= MaxFecha)
            {
                Alertas.Toast("La fecha de factura tiene que ser igual o posterior a: " +
                              MaxFecha.ToString("dd/MM/yyyy",
                                  System.Globalization.CultureInfo.InvariantCulture), ToastTipos.Warning);
                return false;
            }
            if (DrBase != null && Fun.IsNull(DrBase["FraCliId"]) && Fun.IsNull(DrBase["FraDirId"]) && IsEnabled)
            {
                Alertas.Toast("Es necesario asignar previamente cliente o proveedor", ToastTipos.Warning);
                return false;
            }
            if (DrBase != null && dsBase.Tables.Contains("FraLin") && dsBase.Tables["FraLin"].Rows.Count == 0 && IsEnabled)
            {
                Alertas.Toast("No es posible guardar un albarán o factura sin líneas", ToastTipos.Warning);
                return false;
            }
            // The sum of every line's amount due must not be zero; for example, lines of +50 and
            // -50 are refused.
            if (dsBase.Tables["FraLin"].AsEnumerable().Sum(row => row.Field<decimal>("_APagar")) == 0)
            {
                Alertas.Toast("No es posible guardar un albarán o factura con importe total 0", ToastTipos.Warning);
                return false;
            }
            return base.EsTodoValido();
        }

        /// <summary>
        /// Applies a concept picked by the user to the selected line: the concept's VAT id and its
        /// id are copied, then AsignaIva reloads the rate columns from dtIva for that VAT id.
        /// Changes made while the drop-down is closed are ignored, because rebinding the data also
        /// raises this event.
        /// </summary>
        private void ComboConceptos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
            {
                return;
            }
            if (DataGrid1.SelectedItem == null || DataGrid1.SelectedItem.GetType() != typeof(DataRowView) ||
                DataGrid1.SelectedIndex < 0)
            {
                return; //se lanza por el solo hecho de usar el origen de datos y al cambiar el origen datagrid1.selectedindex=0!!
            }
            var dr = ((DataRowView)DataGrid1.SelectedItem).Row;
            var drv = (DataRowView)e.AddedItems[0];
            if (!((ComboBox)sender).IsDropDownOpen) return;
            dr["FrLIvaId"] = drv["ConIvaId"];
            dr["FrLConId"] = drv["Value"];
            AsignaIva();
        }

        /// <summary>
        /// Passes the chosen VAT row directly, so AsignaIva copies from it instead of looking up
        /// the line's FrLIvaId.
        /// </summary>
        private void ComboIva_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;
            if (combo.SelectedItem == null || DataGrid1.SelectedIndex < 0)
            {
                return;
            }
            AsignaIva(((DataRowView)combo.SelectedItem).Row);
        }

        /// <summary>
        /// Copies every column whose name starts with "Iva" from the VAT row into the selected
        /// line, matched by name, so the VAT table must contain each of those columns. These writes
        /// raise RowChanged, which recalculates the line unless the guard is set.
        /// </summary>
        private void AsignaIva(DataRow drIva = null)
        {
            if (DataGrid1.SelectedItem == null || DataGrid1.SelectedItem.GetType() != typeof(DataRowView) ||
                DataGrid1.SelectedIndex < 0)
            {
                return; //se lanza por el solo hecho de usar el origen de datos y al cambiar el origen datagrid1.selectedindex=0!!
            }
            // The selected grid item's own row, so the right line is taken when the grid is sorted.
            var drFP = ((DataRowView)DataGrid1.SelectedItem).Row;
            if (drIva == null && dtIva != null && dtIva.Rows.Count > 0)
            {
                // With no row passed in, the VAT row is found by matching Value to the line's
                // FrLIvaId.
                drIva = dtIva.Select("Value='" + drFP["FrLIvaId"] + "'")[0];
            }
            foreach (DataColumn dc in drFP.Table.Columns)
            {
                if (dc.ColumnName.StartsWith("Iva"))
                {
                    drFP[dc] = drIva[dc.ColumnName];
                }
            }
        }

        private void DataGrid_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Gives code outside this class a way to start printing through the protected handler.
        /// </summary>
        public void Public_Imprimir_Click(object sender, RoutedEventArgs e)
        {
            Imprimir_Click(sender, e);
        }

        private void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In read-only mode, selection goes to the base handler for grids without selection.
            if (SoloLectura)
            {
                DataGridSinSeleccion_SelectionChanged(sender, e);
            }
        }

        /// <summary>
        /// Set by CargaDatosFraCliente and read once by AplicaCargaDatosFraCliente.
        /// </summary>
        private Guid CliIdFraCliente = Guid.Empty;
        private DataTable dtPagosCargosFraCliente = null;

        /// <summary>
        /// Only stores the client and the rows of charges or payments; they are applied in
        /// OnLoaded, so this must be called before the control's first load to have any effect.
        /// </summary>
        public void CargaDatosFraCliente(Guid CliId, DataTable dtCargosPagos)
        {
            CliIdFraCliente = CliId;
            dtPagosCargosFraCliente = dtCargosPagos;
        }

        /// <summary>
        /// Fills a document from a client's pending charges or payments. It sets the header, locks
        /// what must not change, and adds one line per source row, keeping each link in _CarId or
        /// _PagId so the save can mark them.
        /// </summary>
        private async Task AplicaCargaDatosFraCliente()
        {
            if (dtPagosCargosFraCliente == null) return;

            ComboSeccion.IsEnabled = false;
            //Cabecera
            if (TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo)
            {
                DatePickerFecha.IsEnabled = false;
                if (dtPagosCargosFraCliente.Rows.Count > 0)
                {
                    Guid PagFPaId = Fun.GuidorEmpty(dtPagosCargosFraCliente.Rows[0]["PagFPaId"]);
                    DateTime PagFecha = (DateTime)dtPagosCargosFraCliente.Rows[0]["PagFecha"];
                    if (PagFPaId != Guid.Empty)
                    {
                        DrBase["FraFPaId"] = PagFPaId;
                        DrBase["FraFecha"] = PagFecha;
                        PanelPago.IsEnabled = false;
                    }
                    else
                    {
                        DrBase["FraFPaId"] = DBNull.Value;
                    }
                }
            }
            else
            {
                // Invoices are fixed to their source lines and dated today. The date can be
                // changed only with the AlumnoFacturasFecha privilege, and the payment block is
                // hidden and cleared.
                Botonera1.Visibility = Visibility.Collapsed;
                Opacity = 1;
                DataGrid1.IsReadOnly = true;
                PanelCabecera.IsEnabled = !SoloLectura;
                PanelAlta.IsEnabled = !SoloLectura;
                PanelPago.IsEnabled = !SoloLectura;
                TextBoxObs.IsEnabled = !SoloLectura;
                if (!GetPrivilegio("AlumnoFacturasFecha"))
                {
                    DatePickerFecha.IsEnabled = false;
                }
                DrBase["FraFecha"] = Ahora.Today;
                DockPago.Visibility = Visibility.Collapsed;
                DockAlta.SetValue(Grid.ColumnSpanProperty, 2);
                DrBase["FraFPaId"] = DBNull.Value;
            }

            BotoneraCliente.Visibility = Visibility.Collapsed;
            //SETEO CLIENTE
            DatosFacturacion DatosFacturacion = await DbCore.getDatosFacturacion(CliIdFraCliente,
                TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo);
            SetCliente(DatosFacturacion);
            // The counterpart ids come from the billing data, not from the passed client id.
            DrBase["FraCliId"] = DatosFacturacion.CliId;
            DrBase["FraDirId"] = DatosFacturacion.DirId;
            DrBase["FraManual"] = true;
            DrBase["FraMensual"] = false;
            DrBase["FraArqueable"] = false;
            CheckCaja.Visibility = Visibility.Collapsed;
            CargaConceptos(DbCore.GetPTiCodeSeleccionado((Guid)DatosFacturacion.CliId), DatosFacturacion.CliId);

            //Líneas
            int i = 1;
            // Line orders run 1, 2, 3… in source order. VAT name, rate and pass-through flag come
            // from the source row, so each line can be calculated without AsignaIva.
            foreach (DataRow dr in dtPagosCargosFraCliente.Rows)
            {
                DataRow dr2 = dsBase.Tables["FraLin"].NewRow();
                dsBase.Tables["FraLin"].Rows.Add(dr2);
                dr2["FrLId"] = Guid.NewGuid();
                dr2["FrLFraId"] = DbCore.IdSeleccionado;
                dr2["FrLIvaId"] = dr["MovIvaId"];
                dr2["FrLNombre"] = dr["FrLNombre"];
                dr2["FrLUnidades"] = dr["FrLUnidades"];
                dr2["FrLImporte"] = dr["FrLImporte"];
                dr2["FrLOrden"] = i;
                dr2["FrLConId"] = dr["MovConId"];
                dr2["_Base"] = 0;
                dr2["_Cuota"] = 0;
                dr2["_APagar"] = 0;
                dr2["_Suplido"] = 0;
                dr2["_Total"] = 0;
                dr2["IvaNombre"] = dr["IvaNombre"];
                dr2["IvaValor"] = dr["IvaValor"];
                dr2["IvaSuplido"] = dr["IvaSuplido"];
                dr2["_CarId"] = dr["CarId"];
                dr2["_PagId"] = dr["PagId"];
                RefrescaLinea(dr2, false);
                i = i + 1;
            }

            // A single summary rebuild after every line has its own values.
            RefrescaIvas();
        }

        /// <summary>
        /// Once Cancelado is set, GrabaDatos and EsTodoValido return true without doing anything.
        /// </summary>
        public void Cancelar()
        {
            Cancelado = true;
        }

        /// <summary>
        /// Only a change made by the user, with the combo focused or its drop-down open, stamps the
        /// payment. Choosing a form records now, the current section and the current user; clearing
        /// it removes the section and user.
        /// </summary>
        private void ComboPago_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo.IsFocused == false && combo.IsDropDownOpen == false)
            {
                return; //Es para que se grabe el cambio de fecha, es un poco engorroso
            }

            if (combo.SelectedValue != null)
            {
                DatePickerFechaPago.SelectedDate = Ahora.Now;
                DrBase["FraSecIdPago"] = DbCore.SecIdSeleccionada;
                DrBase["FraUsuIdPago"] = DbCore.UsuIdSeleccionada;
            }
            else
            {
                DrBase["FraSecIdPago"] = DBNull.Value;
                DrBase["FraUsuIdPago"] = DBNull.Value;
            }
            ActualizaTextos();
        }

        /// <summary>
        /// Builds the creation text from the creation time, section, user and cash-count line. The
        /// payment text is built only when a payment form is set, and any payment date, section or
        /// user still missing is first filled with now and the current selection.
        /// </summary>
        private void ActualizaTextos()
        {
            DrBase["_TextoAlta"] = Traduce("Fecha: ") + ((DateTime)DrBase["FraFAlta"]).ToString("dd/MM/yyyy HH:mm") + Environment.NewLine +
                                    Traduce("Sección: ") + ComboSeccion.Text + Environment.NewLine +
                                    Traduce("Usuario: ") + ComboUsuario.Text + _TextoArqueo;
            DrBase["_TextoPago"] = string.Empty;
            if (!Fun.IsNull(DrBase["FraFPaId"]))
            {
                if (Fun.IsNull(DrBase["FraFPago"]))
                {
                    DrBase["FraFPago"] = Ahora.Now;
                }
                if (Fun.IsNull(DrBase["FraSecIdPago"]))
                {
                    DrBase["FraSecIdPago"] = DbCore.SecIdSeleccionada;
                }
                if (Fun.IsNull(DrBase["FraUsuIdPago"]))
                {
                    DrBase["FraUsuIdPago"] = DbCore.UsuIdSeleccionada;
                }
                DrBase["_TextoPago"] = Traduce("Sección: ") + ComboSeccionPago.Text + Environment.NewLine +
                                        Traduce("Usuario: ") + ComboUsuarioPago.Text;
            }
            // The texts are kept in the underscore columns as well as shown in the labels.
            LabelAlta.Text = DrBase["_TextoAlta"].ToString();
            LabelPago.Text = DrBase["_TextoPago"].ToString();
        }
    }
}
