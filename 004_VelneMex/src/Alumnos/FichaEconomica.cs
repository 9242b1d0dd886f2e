/*
 * Shows the account of the client picked in Base.DbCore.IdSeleccionado and records payments
 * against it. Carga is the central reload: it fills DataGrid1 with one row per movement,
 * DataGridResumen with per-concept totals and DataGridTotal with a single TOTAL row, and collects
 * those tables in dsBase for printing. It also recomputes DineroACuenta and rebuilds the concept
 * combo. Picking a movement loads its charges and payments into DataGrid2, and picking one of
 * those decides which action buttons are visible. Movements with a negative Saldo can be marked
 * through their Selected column; PintaMultiSel then sums them into TextBoxPago and locks it, and
 * BtnPago_Click pays either the typed amount or each marked movement in turn. Most actions end
 * with Carga plus NotificarDatosGuardados so this grid and other listeners refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorleLio;
using VelneMex.Controles;
using VelneMex.Enviar;
using VelneMex.Facturas;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;

namespace VelneMex.Alumnos {
    /// <summary>
    /// Lógica de interacción para FichaEconomica.xaml
    /// </summary>
    public partial class FichaEconomica : BaseDetalle {
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Read from the "FechaPagoMan" privilege on load and again on every payment; when false
        /// the date picker is hidden and the payment date is forced to the current time.
        /// </summary>
        bool FechaPagoManual = false;
        /// <summary>
        /// Each of these holds the StackPanel parent of the button returned by AddBoton, so
        /// toggling its Visibility shows or hides the whole entry; DataGrid2_SelectionChanged
        /// drives them.
        /// </summary>
        StackPanel BtnPasoACuenta;
        StackPanel BtnPagoConAcuenta;
        StackPanel BtnAbonoACuenta;
        StackPanel BtnAbonar;
        StackPanel BtnAnular;
        StackPanel BtnDesAnular;
        StackPanel BtnBorrar;
        StackPanel BtnVerFactura;
        /// <summary>
        /// Sum of the positive Saldo of movements flagged ConACuenta, recomputed in Carga; e.g.
        /// saldos 20 and 15 on such movements plus -10 elsewhere give 35. Gates the "Pagar con" and
        /// "Pasar abono" buttons.
        /// </summary>
        decimal DineroACuenta = 0;

        /// <summary>
        /// One-shot flag read in ContentRendered, where it is reset before simulating a
        /// double-click on the current movement row.
        /// </summary>
        public static bool AutoPagoUltimo = false;

        /// <summary>
        /// Tabla is the table OnLoaded reads the selected record from, so it must be set before
        /// loading.
        /// </summary>
        public FichaEconomica() {
            InitializeComponent();
            conBtnImprimirCartas = true;
            Tabla = "Clientes";
        }

        /// <summary>
        /// Sets the payment date to now and hides the picker without the privilege, then runs the
        /// base load. A deferred check then sends the user away when no valid client is selected.
        /// </summary>
        protected override async Task OnLoaded() {
            PagoFecha.SelectedDateTime = Ahora.Now;
            FechaPagoManual = GetPrivilegio("FechaPagoMan");
            if(!FechaPagoManual) {
                PagoFecha.Visibility = Visibility.Collapsed;
            }
            await base.OnLoaded();
            SetEventoEnviar((object b, EventArgs c) => PreEmisor.Abre("Cli"));
            // Deferred so it runs after the base load; each failing case sets Cancelado and
            // switches the parent tab instead of showing this screen.
            Base.LanzaEnOtroHilo(300, (object b, EventArgs c) => {
                if(Base.DbCore != null) {
                    if(Base.DbCore.IdSeleccionado != Guid.Empty) {
                        var tb = Base.DbCore.getTableNoAsync(Tabla, Base.DbCore.IdSeleccionado);
                        // The selected id no longer matches a row, so the user is sent back to the
                        // list.
                        if(tb.Rows.Count == 0) {
                            Cancelado = true;
                            FindParentBaseTab()?.CambiarTab("Listado");
                            return;
                        }
                        // A client without CliTarId cannot be handled here and is sent to the
                        // "Tarifas" tab to get one first.
                        if(tb.Rows[0]["CliTarId"] == DBNull.Value) {
                            Cancelado = true;
                            FindParentBaseTab()?.CambiarTab("Tarifas");
                            return;
                        }
                        return;
                    }
                }
                // Reached only when DbCore is null or no id is selected.
                Cancelado = true;
                FindParentBaseTab()?.CambiarTab("Listado");
            });
        }

        /// <summary>
        /// Builds both button bars. Buttons whose use depends on the selected charge or payment
        /// start collapsed and are revealed by DataGrid2_SelectionChanged. Any exception while
        /// building schedules a switch to the "Ficha económica" tab.
        /// </summary>
        protected override void CargarBotones() {
            try {
                BotoneraMovimientos.AddBoton("Movimientos");
                BotoneraMovimientos.AddBoton("Recibo de pago", PackIconModernKind.Money, (o, s) => {
                    FindParentBaseTab()?.CambiarTab("Recibos");
                });
                BotoneraDetalles.AddBoton("Detalles");
                BotoneraDetalles.AddBoton("Edición", PackIconModernKind.Edit, Edicion);
                Button Btn;
                // Anular and Desanular share one handler because Anular flips the current Activo
                // value; only their visibility rules differ.
                Btn = BotoneraDetalles.AddBoton("Anular", PackIconMaterialKind.Cancel, Anular);
                BtnAnular = (StackPanel)Btn.Parent;
                Btn = BotoneraDetalles.AddBoton("Desanular", PackIconMaterialKind.Cancel, Anular);
                BtnDesAnular = (StackPanel)Btn.Parent;
                Btn = BotoneraDetalles.AddBoton("Borrar", PackIconMaterialKind.TrashCan, Borrar);
                BtnBorrar = (StackPanel)Btn.Parent;
                Btn = BotoneraDetalles.AddBoton("Ver|factura", PackIconEntypoKind.Text, VerFactura);
                BtnVerFactura = (StackPanel)Btn.Parent;
                // Needs a movement and a charge/payment selected plus the privilege; ModalAbono
                // receives the charge/payment row and the movement's Saldo, and the data is
                // reloaded only when it returns true.
                Btn = BotoneraDetalles.AddBoton("Abonar", PackIconEntypoKind.ChevronDown, async (o, e) => {
                    if(DataGrid1.SelectedItem == null) {
                        Base.Alertas.Toast("Por favor seleccione el movimiento del cargo/pago.", ToastTipos.Info);
                        return;
                    }
                    if(DataGrid2.SelectedItem == null) {
                        Base.Alertas.Toast("Por favor seleccione un cargo/pago.", ToastTipos.Info);
                        return;
                    }
                    // Row2 here is the movement row from DataGrid1, the source of Saldo; v is the
                    // DataGrid2 row.
                    if(DataGrid1.SelectedItem is DataRowView Row2) {
                        if(DataGrid2.SelectedItem is DataRowView v && PedirPrivilegio("MovimientosAbonar", TiposPrivilegio.Modificar)) {
                            if(ModalAbono.Abre(v.Row, (decimal)Row2["Saldo"])) {
                                await Carga();
                            }
                        }
                    }
                });
                BtnAbonar = (StackPanel)Btn.Parent;
                BtnAbonar.Visibility = Visibility.Collapsed;
                // CargoManual.Abre returns 1 to notify and reload, -1 to jump to the "Vales" tab;
                // any other value changes nothing.
                Btn = BotoneraMovimientos.AddBoton("Cargo manual", PackIconMaterialKind.Cash, async (o, e) => {
                    if(PedirPrivilegio("MovimientosManuales", TiposPrivilegio.Modificar)) {
                        var Result = CargoManual.Abre();
                        if(Result == 1) {
                            NotificarDatosGuardados(1, new List<string> { "Pagos", "Cargos", "Movimientos" });
                            await Carga();
                        } else if(Result == -1) {
                            FindParentBaseTab()?.CambiarTab("Vales");
                        }
                    }
                });
                Btn = BotoneraMovimientos.AddBoton("Movimientos", PackIconModernKind.Books, Movimientos_Click);
                // The privilege is asked before the selection is checked; the conversion uses only
                // the PagId of the selected DataGrid2 row.
                Btn = BotoneraDetalles.AddBoton("Pasar abono a 'Pago a cuenta'", PackIconModernKind.Calendar, async (o, e) => {
                    if(PedirPrivilegio("MovimientosAbonar", TiposPrivilegio.Modificar)) {
                        if(DataGrid2.SelectedItem is DataRowView Row2) {
                            await DbCore.PasoAbonoACuentaAsync((Guid)Row2["PagId"]);
                            NotificarDatosGuardados(1, new List<string> { "Pagos" });
                            await Carga();
                        } else
                            Base.Alertas.Toast("Por favor seleccione un pago.", ToastTipos.Info);
                    }
                });
                BtnAbonoACuenta = (StackPanel)Btn.Parent;
                BtnAbonoACuenta.Visibility = Visibility.Collapsed;
                // Same as above but also passes the client id and notifies "Clases" as well, since
                // the payment leaves its movement.
                Btn = BotoneraDetalles.AddBoton("Pasar pago a 'Pago a cuenta'", PackIconModernKind.Calendar, async (o, e) => {
                    if(PedirPrivilegio("MovimientosAbonar", TiposPrivilegio.Modificar)) {
                        if(DataGrid2.SelectedItem is DataRowView Row2) {
                            await DbCore.PasoPagoACuentaAsync((Guid)Row2["PagId"], DbCore.IdSeleccionado);
                            NotificarDatosGuardados(1, new List<string> { "Pagos", "Movimientos", "Clases" });
                            await Carga();
                        } else
                            Base.Alertas.Toast("Por favor seleccione un pago.", ToastTipos.Info);
                    }
                });
                BtnPasoACuenta = (StackPanel)Btn.Parent;
                BtnPasoACuenta.Visibility = Visibility.Collapsed;
                // Works on the CarId of the selected charge with the accounts picked in
                // SelPagoCuenta; no privilege is asked, and the data reloads even when the picker
                // returns null.
                Btn = BotoneraDetalles.AddBoton("Pagar con 'Dinero a cuenta'", PackIconUniconsKind.Money, async (o, e) => {
                    if(DataGrid2.SelectedItem is DataRowView Row2) {
                        var Cuentas = SelPagoCuenta.Abre();
                        if(Cuentas != null) {
                            await DbCore.PagoConACuentaAsync((Guid)Row2["CarId"], Cuentas, Traduce("Pago"));
                            NotificarDatosGuardados(1, new List<string> { "Pagos", "Movimientos" });
                        }
                        await Carga();
                    } else
                        Base.Alertas.Toast("Por favor seleccione un pago.", ToastTipos.Info);
                });
                BtnPagoConAcuenta = (StackPanel)Btn.Parent;
                BtnPagoConAcuenta.Visibility = Visibility.Collapsed;

                // Legend entries: a spacer, a heading and two items with no handler that explain
                // the icons shown on invoiced and locked rows.
                BotoneraDetalles.AddBoton("  ");
                BotoneraDetalles.AddBoton("Leyenda:");
                BotoneraDetalles.AddBoton("Facturado", PackIconUniconsKind.Files, null, false, false, true);
                BotoneraDetalles.AddBoton("Arqueado", PackIconMaterialKind.LockOutline, null, false, false, true);
            } catch {
                // Deferred so the tab change happens after the current load step has finished.
                LanzaEnOtroHilo(300, (o, e) => {
                    FindParentBaseTab()?.CambiarTab("Ficha económica");
                });
            }
        }

        /// <summary>
        /// Only shown when _Facturado is true, so FraId is expected to hold an invoice id; the
        /// static TabFacturas flags are set before the invoice detail opens.
        /// </summary>
        void VerFactura(object sender, EventArgs e) {
            if (DataGrid2.SelectedItem is DataRowView Row2) {
                TabFacturas.EsIngresos = true;
                TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;
                ModalDetFacturas.Abre((Guid)Row2["FraId"]);
            } else {
                Base.Alertas.Toast("Por favor seleccione el cargo facturado.", ToastTipos.Info);
            }
        }

        /// <summary>
        /// A row without PagId is a charge and is toggled by CarId, otherwise it is a payment
        /// toggled by PagId; the new value is the negation of Activo, so the same handler voids and
        /// restores. An empty string means success, which triggers a reload and notification;
        /// anything else is shown as the error.
        /// </summary>
        async void Anular(object sender, EventArgs e) {
            if (DataGrid1.SelectedItem == null) {
                Base.Alertas.Toast("Por favor seleccione el movimiento del cargo/pago.", ToastTipos.Info);
                return;
            }
            if (DataGrid2.SelectedItem == null) {
                Base.Alertas.Toast("Por favor seleccione un cargo/pago.", ToastTipos.Info);
                return;
            }
            if (PedirPrivilegio("MovimientosAnular", TiposPrivilegio.Modificar)) {
                if (DataGrid2.SelectedItem is DataRowView Row2) {
                    string Err = Fun.IsNullOrDbNull(Row2["PagId"]) ? DbCore.SetActivoCargo((Guid)Row2["CarId"], !(bool)Row2["Activo"]) : DbCore.SetActivoPago((Guid)Row2["PagId"], !(bool)Row2["Activo"]);
                    if(Err != string.Empty) {
                        await Base.Alertas.Aviso(Err);
                    }else {
                        await Carga();
                        NotificarDatosGuardados(1, new List<string> { "Pagos", "Cargos" });
                    }
                }
            }
        }

        /// <summary>
        /// A row with null CarId is a payment, one with ArqId is locked and one with FraId is
        /// invoiced. With the "FechaGrid" privilege and no invoice, ModalMovimiento can change
        /// name, date and, for payments, FPaId, after a confirmation if the row is locked. Invoiced
        /// rows or users without that privilege may only change the name through ModalTexto. Each
        /// changed field is written on its own with setCampo.
        /// </summary>
        async void Edicion(object sender, EventArgs e) {
            var obj = DataGrid2.SelectedItem;
            if (obj is DataRowView Row2) {
                var MovId = Guid.Empty;
                var MovConId = Guid.Empty;
                // Starts as four empty strings so the Respuesta[3] test at the end works on the
                // paths that never open ModalMovimiento; it becomes null only when that modal is
                // cancelled.
                string[] Respuesta = new string[] { string.Empty, string.Empty, string.Empty, string.Empty };
                var IsPag = Fun.IsNullOrDbNull(Row2["CarId"]);
                var IsArqMov = !Fun.IsNullOrDbNull(Row2["ArqId"]);
                var IsFacCargo = !Fun.IsNullOrDbNull(Row2["FraId"]);
                // Id of the payment or charge itself, passed to ModalMovimiento next to the
                // movement ids.
                var SecId = IsPag ? (Guid)Row2["PagId"] : (Guid)Row2["CarId"];

                if (GetPrivilegio("FechaGrid")) {
                    if (!IsFacCargo) {
                        // MovId and MovConId stay Guid.Empty when no movement is selected.
                        if (DataGrid1.SelectedItem is DataRowView Row3) {
                            MovId = (Guid)Row3["MovId"];
                            MovConId = (Guid)Row3["MovConId"];
                        }
                        if (IsArqMov) {
                            // A negative answer leaves Respuesta unchanged, so the method only
                            // refreshes DataGrid2 and notifies.
                            var Resp = await Base.Alertas.Pregunta("El movimiento esta arqueado.\n¿Desea continuar?");
                            if (Resp == MessageDialogResult.Affirmative) {
                                Respuesta = ModalMovimiento.Abre(IsPag, IsArqMov, IsFacCargo, Row2["Nombre"] == null || Row2["Nombre"] == DBNull.Value || Row2["Nombre"].ToString().Length == 0 ? string.Empty : Row2["Nombre"].ToString(), (DateTime)Row2["Fecha"], Row2["FPaId"], MovId, MovConId, SecId);
                                if (Respuesta != null) {
                                    // Descriptions of 50 or more characters are rejected before
                                    // anything is written, e.g. 49 characters pass and 50 do not.
                                    if (Respuesta[0].ToString().Length >= 50) {
                                        await Base.Alertas.Aviso("La descripción debe ser de 50 o menos caracteres (Actualmente " + Respuesta[0].ToString().Length.ToString() + ").");
                                        return;
                                    }
                                    // Each field is written only when non-empty and different from
                                    // the grid value; the date is compared as text against
                                    // Row2["Fecha"].ToString(). FPaId is also skipped when the
                                    // modal returns Guid.Empty as text.
                                    if (IsPag) {
                                        if (Respuesta[0] != string.Empty && Respuesta[0] != Row2["Nombre"].ToString())
                                            Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagNombre ", Respuesta[0]);
                                        if (Respuesta[1] != string.Empty && Respuesta[1] != Row2["Fecha"].ToString())
                                            Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagFecha ", Respuesta[1]);
                                        if (Respuesta[2] != Row2["FPaId"].ToString() && Respuesta[2] != Guid.Empty.ToString()) {
                                            Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagFPaId ", new Guid(Respuesta[2]));
                                        }
                                    } else {
                                        // Charges get only name and date; the payment form does
                                        // not apply to them.
                                        if (Respuesta[0] != string.Empty && Respuesta[0] != Row2["Nombre"].ToString())
                                            Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarNombre ", Respuesta[0]);
                                        if (Respuesta[1] != string.Empty && Respuesta[1] != Row2["Fecha"].ToString())
                                            Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarFecha ", Respuesta[1]);
                                    }
                                }
                            }
                        } else {
                            // Same handling as the locked branch, without the confirmation.
                            Respuesta = ModalMovimiento.Abre(IsPag, IsArqMov, IsFacCargo, Row2["Nombre"] == null || Row2["Nombre"] == DBNull.Value || Row2["Nombre"].ToString().Length == 0 ? string.Empty : Row2["Nombre"].ToString(), (DateTime)Row2["Fecha"], Row2["FPaId"], MovId, MovConId, SecId);
                            if (Respuesta != null) {
                                if (Respuesta[0].ToString().Length >= 50) {
                                    await Base.Alertas.Aviso("La descripción debe ser de 50 o menos caracteres (Actualmente " + Respuesta[0].ToString().Length.ToString() + ").");
                                    return;
                                }
                                if (IsPag) {
                                    if (Respuesta[0] != string.Empty && Respuesta[0] != Row2["Nombre"].ToString())
                                        Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagNombre ", Respuesta[0]);
                                    if (Respuesta[1] != string.Empty && Respuesta[1] != Row2["Fecha"].ToString())
                                        Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagFecha ", Respuesta[1]);
                                    if (Respuesta[2] != Row2["FPaId"].ToString() && Respuesta[2] != Guid.Empty.ToString()) {
                                        Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagFPaId ", new Guid(Respuesta[2]));
                                    }
                                } else {
                                    if (Respuesta[0] != string.Empty && Respuesta[0] != Row2["Nombre"].ToString())
                                        Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarNombre ", Respuesta[0]);
                                    if (Respuesta[1] != string.Empty && Respuesta[1] != Row2["Fecha"].ToString())
                                        Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarFecha ", Respuesta[1]);
                                }
                            }
                        }
                    } else {
                        // Invoiced rows: only the description may change, after the notice.
                        await Controles.Base.Alertas.Aviso("El movimiento esta facturado, solo es posible editar la descripción.");
                        var t = ModalTexto.Abre(Row2["Nombre"] == null || Row2["Nombre"] == DBNull.Value || Row2["Nombre"].ToString().Length == 0 ? string.Empty : Row2["Nombre"].ToString());
                        if (t != null) {
                            // Same limit as in the modal path: under 50 characters is written,
                            // longer stops the method.
                            if (t.Length < 50) {
                                if (!IsPag) {
                                    Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarNombre ", t);
                                } else {
                                    Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagNombre ", t);
                                }
                            } else {
                                await Base.Alertas.Aviso("La descripción debe ser de 50 o menos caracteres (Actualmente " + t.Length.ToString() + ").");
                                return;
                            }
                        }
                    }
                } else {
                    // Without "FechaGrid" only the name is editable, with the same length rule.
                    var t = ModalTexto.Abre(Row2["Nombre"] == null || Row2["Nombre"] == DBNull.Value || Row2["Nombre"].ToString().Length == 0 ? string.Empty : Row2["Nombre"].ToString());
                    if (t != null) {
                        if (t.Length < 50) {
                            if (!IsPag)
                                Base.DbCore.setCampo("Cargos", (Guid)Row2["CarId"], "CarNombre ", t);
                            else
                                Base.DbCore.setCampo("Pagos", (Guid)Row2["PagId"], "PagNombre ", t);
                        } else {
                            await Base.Alertas.Aviso("La descripción debe ser de 50 o menos caracteres (Actualmente " + t.Length.ToString() + ").");
                            return;
                        }
                    }
                }
                // A non-empty fourth element from ModalMovimiento triggers a full reload and
                // notifies movements and charges. Otherwise RefrescaGrid2 reloads just the
                // charge/payment list and the notice names only the edited kind.
                if (Respuesta != null && Respuesta[3] != string.Empty) {
                    await Carga();
                    NotificarDatosGuardados(1, new List<string> { "Movimientos", "Cargos" });
                } else {
                    RefrescaGrid2();
                    if(IsPag) {
                        NotificarDatosGuardados(1, new List<string> { "Pagos" });
                    } else {
                        NotificarDatosGuardados(1, new List<string> { "Cargos" });
                    }
                }
            } else
                Base.Alertas.Toast("Por favor seleccione un cargo/pago.", ToastTipos.Info);
        }

        /// <summary>
        /// Asks for confirmation before the privilege and selection checks. The delete call
        /// receives the movement id and is only reachable for inactive rows, since BtnBorrar is
        /// shown only then. A non-empty result is shown as an error; any exception still leads to a
        /// reload so the grids match the database.
        /// </summary>
        async void Borrar(object sender, EventArgs e) {
            var R = await Base.Alertas.Pregunta("¿Esta seguro de borrar?\nEsta operación es irreversible");
            if (R == MessageDialogResult.Affirmative) {
                if (PedirPrivilegio("MovimientosBorrar", TiposPrivilegio.Modificar)) {
                    if (DataGrid1.SelectedItem == null) {
                        Base.Alertas.Toast("Por favor seleccione el movimiento del cargo/pago.", ToastTipos.Info);
                        return;
                    }
                    if (DataGrid2.SelectedItem == null) {
                        Base.Alertas.Toast("Por favor seleccione un cargo/pago.", ToastTipos.Info);
                        return;
                    }
                    if(DataGrid1.SelectedItem is DataRowView Row2) {
                        if(DataGrid2.SelectedItem is DataRowView Fila) {
                            try {
                                // A row without CarId is a payment, so the payment variant is
                                // called with PagId.
                                var IsPag = Fun.IsNullOrDbNull(Fila["CarId"]);
                                var Result = IsPag ? DbCore.DelPagoInActivo((Guid)Fila["PagId"], (Guid)Row2["MovId"]) : DbCore.DelCargoInActivo((Guid)Fila["CarId"], (Guid)Row2["MovId"]);
                                if (Result != string.Empty)
                                    await Controles.Base.Alertas.Aviso(Result);
                                else {
                                    await Carga();
                                    if(IsPag) {
                                        NotificarDatosGuardados(1, new List<string> { "Pagos", "Movimientos" });
                                    } else {
                                        NotificarDatosGuardados(1, new List<string> { "Cargos", "Movimientos" });
                                    }
                                }
                            } catch {
                                await Carga();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Puts the movement Saldo and the selected charge/payment amount on one sign convention
        /// before the overload decides. The amount comes from Pago for payments and from Cargo for
        /// charges. It is negated for inactive rows, and both values are negated when the
        /// movement's concept is DbCore.ConIdACuenta. Returns false without a selected movement.
        /// </summary>
        private bool CompruebaMoviSaldoNegativo() {
            if (DataGrid1.SelectedItem is DataRowView Row) {
                Guid ConId = (Guid)Row["MovConId"];
                decimal Saldo = (decimal)Row["Saldo"];
                // Row now points to the DataGrid2 selection; callers run inside
                // DataGrid2_SelectionChanged where one exists.
                Row = (DataRowView)DataGrid2.SelectedItem;
                decimal Importe;
                bool Cargo;
                if(Row["PagId"] != DBNull.Value) {
                    Importe = (decimal)Row["Pago"];
                    Cargo = false;
                } else {
                    Importe = (decimal)Row["Cargo"];
                    Cargo = true;
                }
                if(!(bool)Row["Activo"]) {
                    Importe = Importe * -1;
                }
                if (DbCore.ConIdACuenta == ConId) {
                    Importe = Importe * -1;
                    Saldo = Saldo * -1;
                }
                return CompruebaMoviSaldoNegativo(Saldo, Importe, Cargo);
            }
            return false;
        }

        /// <summary>
        /// Charges are negated, then true is returned unless Saldo minus the amount is positive.
        /// E.g. Saldo -30 with an active charge of 30 gives -30 - (-30) = 0, so true; Saldo 50 with
        /// a payment of 20 gives 30, so false.
        /// </summary>
        private bool CompruebaMoviSaldoNegativo(decimal Saldo, decimal Importe, bool Cargo) {
            if (Cargo) {
                Importe = Importe * -1;
            }
            if (Saldo - Importe > 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clearing the selection and restoring it later makes DataGrid1 raise SelectionChanged
        /// again with the row as added item, which reloads DataGrid2; setting the same index
        /// directly would not raise it.
        /// </summary>
        void RefrescaGrid2() {
            int Selected = DataGrid1.SelectedIndex;
            DataGrid1.SelectedIndex = -1;
            Base.LanzaEnOtroHilo((object b, EventArgs c) => {
                DataGrid1.SelectedIndex = Selected;
            });
        }

        /// <summary>
        /// Turns the wait indicator on and aligns the saldo text right; Carga turns the indicator
        /// off when it finishes.
        /// </summary>
        protected override async Task CargaDatos() {
            this.Wait(MainPanel);
            Mouse.OverrideCursor = Cursors.Wait;
            GetVisualChild<ContentControl>(TextBoxSaldo).HorizontalAlignment = HorizontalAlignment.Right;
            await CargaCombos();
            await Carga();
        }

        /// <summary>
        /// Nothing is saved at form level: each handler writes its change straight to DbCore, so
        /// the base save step always succeeds.
        /// </summary>
        protected override bool GrabaDatos() {
            return true;
        }

        protected override async Task CargaCombos() {
            // Fills the payment form combo used by BtnPago_Click, which refuses to pay while
            // nothing is selected in it.
            ComboUtils.CargaComboAsync(ComboPago, Base.DbCore.getComboPagoFormas(true, true), null, true, null, true);
        }

        /// <summary>
        /// Adds the client's charges and payments to dsBase as "CargosPagos" only for the duration
        /// of the base print, then removes it so the next print can add it again under the same
        /// name. With no rows it only shows a toast.
        /// </summary>
        protected override async void Imprimir_Click(object sender, RoutedEventArgs e) {
            var Cargos = await Controles.Base.DbCore.GetAlumnosCargosPagos(Controles.Base.DbCore.IdSeleccionado);
            if (Cargos.Rows.Count > 0) {
                Cargos.TableName = "CargosPagos";
                dsBase.Tables.Add(Cargos);
                base.Imprimir_Click(sender, e);
                if (dsBase.Tables.Contains("CargosPagos")) { dsBase.Tables.Remove("CargosPagos"); }
            } else {
                Controles.Base.Alertas.Toast("Por favor seleccione un movimiento para imprimir", ToastTipos.Info);
            }
        }

        /// <summary>
        /// Stores the current movement id in IdSeleccionado_aux so the same row can be found again
        /// after the reload. It then rebuilds dsBase and every grid, combo and total, and finally
        /// resets the payment inputs.
        /// </summary>
        async Task Carga() {
            this.Wait(MainPanel);
            Mouse.OverrideCursor = Cursors.Wait;
            int index = -1;
            if (DataGrid1.SelectedItem is DataRowView Row2) {
                Controles.Base.DbCore.IdSeleccionado_aux = (Guid)Row2["MovId"];
            }
            // A fresh DataSet drops the tables of the previous load; the Contains checks below
            // only guard names within this new set.
            dsBase = new DataSet();
            DataGrid2.DataContext = null;

            // Unchecked shows the flat DataGrid3 list and hides the movement grids and detail
            // buttons; checked or indeterminate shows the movement view.
            if (CheckAgrupado.IsChecked == false) {
                var Idcli = await Controles.Base.DbCore.GetAlumnosCargosPagosCliente(Controles.Base.DbCore.IdSeleccionado);
                DataGrid3.DataContext = Idcli.DefaultView;
                DataGrid3.Visibility = Visibility.Visible;
                DataGrid1.Visibility = Visibility.Collapsed;
                DataGrid2.Visibility = Visibility.Collapsed;
                BotoneraDetalles.Visibility = Visibility.Collapsed;
            } else {
                DataGrid3.Visibility = Visibility.Collapsed;
                DataGrid1.Visibility = Visibility.Visible;
                DataGrid2.Visibility = Visibility.Visible;
                BotoneraDetalles.Visibility = Visibility.Visible;
            }

            var Datos = await Controles.Base.DbCore.GetAlumnosMovimientos();
            // The extra column makes the title warn and shows the identifier column.
            if (Datos.Columns.Contains("_CliSoloIdentificador")) {
                TituloSel1.Titulo += " (ATENCIÓN: Multi permiso)";
                ColIdentificador.Visibility = Visibility.Visible;
                DataGrid1.AplicaTipoCampos();
            }
            DataGrid1.DataContext = Datos.DefaultView;
            if (dsBase.Tables.Contains("vistaMovimientos")) { dsBase.Tables.Remove("vistaMovimientos"); }
            dsBase.Tables.Add(Datos);
            DineroACuenta = 0;
            int i = 0;
            // One pass both totals DineroACuenta and finds the previously selected movement; index
            // stays -1 when it is gone.
            foreach (DataRow row in Datos.Rows) {
                if ((decimal)row["Saldo"] > 0) {
                    if ((bool)row["ConACuenta"]) {
                        DineroACuenta = DineroACuenta + (decimal)row["Saldo"];
                    }
                }
                if ((Guid)row["MovId"] == Controles.Base.DbCore.IdSeleccionado_aux) {
                    index = i;
                }
                i++;
            }

            var dtres = await Controles.Base.DbCore.GetAlumnosResumenCargos();
            DataGridResumen.DataContext = dtres.DefaultView;
            dtres.TableName = "Resumen";
            if (dsBase.Tables.Contains("Resumen")) { dsBase.Tables.Remove("Resumen"); }
            dsBase.Tables.Add(dtres);

            // The concept list always starts with "[Pago a Cuenta]" (Guid.Empty); each concept
            // with a negative Saldo in the summary is added, and "[Automático]" also with
            // Guid.Empty when there is at least one.
            var dtCon = ComboUtils.DtVacio(Traduce("[Pago a Cuenta]"), Guid.Empty);

            // Clone copies only the schema, so the total table holds just the TOTAL row built
            // below.
            var tttres = dtres.Clone();
            decimal TCargo = 0;
            decimal TPago = 0;
            bool Consaldo = false;
            // Cargo and Pago may be DBNull and are skipped then; Saldo is read directly.
            foreach (DataRow row in dtres.Rows) {
                if (row["Cargo"] != DBNull.Value)
                    TCargo += (decimal)row["Cargo"];
                if (row["Pago"] != DBNull.Value)
                    TPago += (decimal)row["Pago"];
                if ((decimal)row["Saldo"] < 0) {
                    Consaldo = true;
                    DataRow traRow = dtCon.NewRow();
                    traRow["Display"] = row["ConNombre"].ToString();
                    traRow["Value"] = (Guid)row["ConId"];
                    dtCon.Rows.Add(traRow);
                }
            }

            if (Consaldo) {
                ComboUtils.AddTodt(Traduce("[Automático]"), Guid.Empty, dtCon, true);
            }

            // Positive means the client paid more than was charged; e.g. charges 120 and payments
            // 80 give -40.
            var tSaldo = TPago - TCargo;

            DataRow Tdr = tttres.NewRow();
            Tdr["ConNombre"] = "TOTAL";
            Tdr["Cargo"] = TCargo;
            Tdr["Pago"] = TPago;
            Tdr["Saldo"] = tSaldo;
            tttres.Rows.Add(Tdr);
            tttres.AcceptChanges();
            DataGridTotal.DataContext = tttres.DefaultView;
            DataGridTotal.SelectedIndex = 0;
            tttres.TableName = "Total";
            if (dsBase.Tables.Contains("Total")) { dsBase.Tables.Remove("Total"); }
            dsBase.Tables.Add(tttres);

            var tsaldo = TPago - TCargo;
            TextBoxSaldo.Text = tsaldo.ToString("N2") + "€";
            // Zero uses the theme foreground, positive green, negative red; the amount is
            // formatted with N2 and the euro sign.
            TextBoxSaldo.Foreground = tsaldo == 0 ? (Brush)FindResource("MahApps.Brushes.ThemeForeground") : tsaldo > 0 ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Red);

            // After each reload the payment inputs are reset: the concept combo is re-enabled at
            // index 0, the amount is cleared and the description goes back to the translated
            // "Pago".
            ComboUtils.CargaCombo(ComboConcepto, dtCon, true, true);
            ComboConcepto.IsEnabled = true;
            TextBoxPago.IsEnabled = true;
            TextBoxPago.Text = string.Empty;
            ComboConcepto.SelectedIndex = 0;
            TextBoxDescripcion.Text = Traduce("Pago");
            DataGridIr(DataGrid1, index);

            EndWait(MainPanel);
            Mouse.OverrideCursor = null;
        }

        protected override void ContentRendered() {
            // Without a stored movement id no row is preselected.
            if(DbCore.IdSeleccionado_aux.Equals(Guid.Empty)) {
                DataGridIr(DataGrid1, -1);
            }
            // Consumed once and cleared before the deferred double-click, which marks the current
            // movement for payment.
            if(AutoPagoUltimo) {
                AutoPagoUltimo = false;
                LanzaEnOtroHilo((object b, EventArgs c) => {
                    DataGrid1_MouseDoubleClick(null, null);
                });
            }
        }

        /// <summary>
        /// Loads the charges and payments of the first added movement into DataGrid2. MovId is read
        /// from column 0, so the movement query must keep that id first. A null result leaves the
        /// previous list in place.
        /// </summary>
        private async void DataGrid1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!(sender is DataGrid))
                return;

            if (e.AddedItems == null || e.AddedItems.Count == 0 || !(e.AddedItems[0] is DataRowView _DataRowView))
                return;

            Guid MovId = (Guid)_DataRowView[0];

            var Dt = await Controles.Base.DbCore.GetAlumnosCargosPagosMovimiento(MovId);
            if (Dt != null) {
                DataGrid2.DataContext = Dt.DefaultView;
                DataGridIr(DataGrid2, -1);
            }
        }

        /// <summary>
        /// Only movements with a negative Saldo can be toggled in or out of the multi-payment; also
        /// called with null arguments from ContentRendered.
        /// </summary>
        private void DataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if(DataGrid1.SelectedItem is DataRowView Row) {
                TextBoxPago.Text = string.Empty;
                if ((decimal)Row["Saldo"] < 0) {
                    Row["Selected"] = !(bool)Row["Selected"];
                }
                PintaMultiSel();
            }
        }

        /// <summary>
        /// Writes the marked amounts into TextBoxPago as a sum and locks manual entry. E.g. saldos
        /// -10 and -25 give "10 + 25 + ", cut at the last '+' into "10 + 25 = 35"; a single row
        /// shows just "10". With nothing marked the inputs are unlocked and show "0".
        /// </summary>
        private void PintaMultiSel() {
            var dtres = ((DataView)DataGrid1.ItemsSource).Table;
            TextBoxPago.Text = string.Empty;
            decimal Tsaldo = 0;
            int Count = 0;
            foreach (DataRow row in dtres.Rows) {
                if ((bool)row["Selected"]) {
                    TextBoxPago.Text += (((decimal)row["Saldo"]) * -1).ToString() + " + ";
                    Tsaldo += ((decimal)row["Saldo"]) * -1;
                    Count++;
                }
            }
            if (Count > 0) {
                ComboConcepto.IsEnabled = false;
                ComboConcepto.SelectedIndex = 0;
                TextBoxPago.IsEnabled = false;
                TextBoxPago.Text = Count > 1 ?
                    TextBoxPago.Text.Substring(0, TextBoxPago.Text.LastIndexOf('+')) + "= " + Tsaldo.ToString()
                    : Tsaldo.ToString();
            } else {
                ComboConcepto.IsEnabled = true;
                TextBoxPago.IsEnabled = true;
                TextBoxPago.Text = "0";
            }
        }

        private void DataGridResumen_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Deferred reset so the summary grid never keeps a lasting selection.
            Base.LanzaEnOtroHilo((object b, EventArgs c) => {
                DataGridResumen.SelectedIndex = -1;
            });
        }

        private void DataGrid2_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (sender is DataGrid _DataGrid) {
                // An empty selection is undone by re-selecting the removed item, so the buttons
                // always refer to a row.
                if (e.AddedItems.Count == 0 && e.RemovedItems.Count > 0) {
                    //Evita deseleccionar el item
                    _DataGrid.SelectedItem = e.RemovedItems[0];
                }
            }
            if (e.AddedItems != null && e.AddedItems.Count > 0) {
                if (e.AddedItems[0] is DataRowView Row) {
                    // The rules below run only while a movement is selected, since several also
                    // read its values.
                    if (DataGrid1.SelectedItem is DataRowView Row2) {
                        // Shown for an active positive payment whose movement is not ConACuenta.
                        BtnPasoACuenta.Visibility = ((bool)Row["Activo"] && Row["Pago"] != DBNull.Value && (decimal)Row["Pago"] > 0 && !(bool)Row2["ConACuenta"]) ? Visibility.Visible : Visibility.Collapsed;
                        // Needs money on account, an active positive charge and a movement still
                        // owing (negative Saldo).
                        BtnPagoConAcuenta.Visibility = (DineroACuenta > 0 && (bool)Row["Activo"] && Row["Cargo"] != DBNull.Value && (decimal)Row["Cargo"] > 0 && (decimal)Row2["Saldo"] < 0) ? Visibility.Visible : Visibility.Collapsed;
                        // Needs an active negative payment that the money on account can cover,
                        // e.g. DineroACuenta 50 with Pago -30 gives 20 and shows it, while Pago
                        // -60 hides it.
                        BtnAbonoACuenta.Visibility = ((bool)Row["Activo"] && Row["Pago"] != DBNull.Value && (decimal)Row["Pago"] < 0 && DineroACuenta + (decimal)Row["Pago"] > 0 && !(bool)Row2["ConACuenta"]) ? Visibility.Visible : Visibility.Collapsed;
                        BtnAbonar.Visibility = ((bool)Row["Activo"] && Fun.ToDecimal(Row["Importe"]) > 0 && !(bool)Row["_Facturado"]) ? Visibility.Visible : Visibility.Collapsed;
                        // Void is offered for active, non-invoiced rows passing the saldo check;
                        // restore for inactive ones passing it; delete only for inactive rows.
                        BtnAnular.Visibility = ((bool)Row["Activo"] && CompruebaMoviSaldoNegativo() && !(bool)Row["_Facturado"]) ? Visibility.Visible : Visibility.Collapsed;
                        BtnDesAnular.Visibility = (!(bool)Row["Activo"] && CompruebaMoviSaldoNegativo()) ? Visibility.Visible : Visibility.Collapsed;
                        BtnBorrar.Visibility = !(bool)Row["Activo"] ? Visibility.Visible : Visibility.Collapsed;
                        BtnVerFactura.Visibility = Fun.BoolToVisibility((bool)Row["_Facturado"]);
                    }
                }
            }
        }
        /// <summary>
        /// Marks every owing movement of the clicked concept and unmarks all others, then repaints
        /// the sum.
        /// </summary>
        private void DataGridResumen_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if(DataGridResumen.SelectedItem is DataRowView Row) {
                foreach (DataRow row in ((DataView)DataGrid1.ItemsSource).Table.Rows) {
                    row["Selected"] = (decimal)row["Saldo"] < 0 && (Guid)row["MovConId"] == (Guid)Row["ConId"] ? true : false;
                }
                PintaMultiSel();
            }
        }

        private void DataGrid2_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            Edicion(null, null);
        }

        /// <summary>
        /// Needs a payment form and a date within SqlDateTime range. The amount is either the typed
        /// value or the sum of marked movements, and CalculoCambio may change the payment form or
        /// cancel. The typed amount is booked once, as money on account or through
        /// SetPagoInteligente. Marked movements are paid one call each, and all errors are shown
        /// together.
        /// </summary>
        private async void BtnPago_Click(object sender, RoutedEventArgs e) {
            if (ComboPago.SelectedIndex < 0) {
                await Controles.Base.Alertas.Aviso("El modo de pago es obligatorio");
                return;
            }
            if (!PagoFecha.SelectedDateTime.IsNull() &&
                PagoFecha.SelectedDateTime.ToString() != string.Empty &&
                PagoFecha.SelectedDateTime.Value >= System.Data.SqlTypes.SqlDateTime.MinValue.Value &&
                PagoFecha.SelectedDateTime.Value <= System.Data.SqlTypes.SqlDateTime.MaxValue.Value) {
                decimal Importe = 0;
                Guid FPaId = (Guid)ComboPago.SelectedValue;
                var dt = ((DataView)DataGrid1.ItemsSource).Table;
                if (TextBoxPago.IsEnabled) {
                    // Text that does not parse becomes -1 and is rejected with any amount of zero
                    // or less.
                    Importe = Fun.ToDecimal(TextBoxPago.Text, -1);
                    if (Importe <= 0) {
                        Controles.Base.Alertas.Toast("Importe incorrecto", ToastTipos.Info);
                        return;
                    }
                } else {
                    // Same total that PintaMultiSel displays: each marked Saldo negated.
                    foreach (DataRow row in dt.Rows) {
                        if((bool)row["Selected"]) {
                            Importe = Importe + (((decimal)row["Saldo"]) * -1);
                        }
                    }
                }
                // FPaId is passed by ref and may come back changed by the dialog.
                if (!CalculoCambio.Abre(Importe, ref FPaId)) {
                    Controles.Base.Alertas.Toast("Pago cancelado", ToastTipos.Info);
                    return;
                }
                DateTime FechaPago = (DateTime)PagoFecha.SelectedDateTime;
                // Read again here so a date chosen by a user without the privilege is replaced
                // with the current time.
                FechaPagoManual = GetPrivilegio("FechaPagoMan");
                if (!FechaPagoManual) {
                    PagoFecha.SelectedDateTime = DateTime.Now;
                    FechaPago = (DateTime)PagoFecha.SelectedDateTime;
                }
                if(TextBoxPago.IsEnabled) {
                    if (ComboConcepto.SelectedIndex < 0) {
                        await Controles.Base.Alertas.Aviso("El concepto es obligatorio");
                        return;
                    }
                    var Descripcion = TextBoxDescripcion.Text;
                    // A description left at the default is turned into "Pago a cuenta"; only the
                    // SetPagoACuenta call uses this value.
                    if (Descripcion == "Pago" || Descripcion == "·Pago") {
                        Descripcion = "Pago a cuenta";
                    }
                    string Errores;
                    // The choice depends on the combo's displayed text, not on its selected value.
                    if (ComboConcepto.Text.Contains("[Pago a Cuenta]")) {
                        Errores = Base.DbCore.SetPagoACuenta(Base.DbCore.IdSeleccionado, FPaId, Descripcion, Importe, FechaPago);
                    } else {
                        Errores = await Base.DbCore.SetPagoInteligente(Base.DbCore.IdSeleccionado, Guid.Empty, (Guid)ComboConcepto.SelectedValue, FPaId, TextBoxDescripcion.Text, Importe, FechaPago);
                    }
                    PagoFecha.SelectedDateTime = DateTime.Now;
                    if (Errores != string.Empty) {
                        await Controles.Base.Alertas.Aviso(Errores);
                    }
                } else {
                    string Resultados = string.Empty;
                    foreach (DataRow row in dt.Rows) {
                        if ((bool)row["Selected"]) {
                            // Each movement is paid with its own concept and the negated Saldo, so
                            // a movement at -25 receives 25.
                            var Datos = await Base.DbCore.SetPagoInteligente(Base.DbCore.IdSeleccionado, (Guid)row["MovId"], (Guid)row["MovConId"], FPaId, TextBoxDescripcion.Text, ((decimal)row["Saldo"]) * -1, FechaPago);
                            if (Datos != string.Empty) {
                                Resultados = Resultados + Datos + Environment.NewLine;
                            }
                        }
                    }
                    PagoFecha.SelectedDateTime = DateTime.Now;
                    if (Resultados != string.Empty) {
                        await Controles.Base.Alertas.Aviso(Resultados);
                    }
                }
                // Reloads after either path, then re-enables the amount box that multi-selection
                // had locked.
                await Carga();
                NotificarDatosGuardados(1, new List<string> { "Pagos", "Movimientos" });
                TextBoxPago.IsEnabled = true;
            } else {
                await Controles.Base.Alertas.Aviso("Fecha de Pago no válida o vacia");
                return;
            }
        }

        /// <summary>
        /// Marks every movement with a negative Saldo for payment, then repaints the sum.
        /// </summary>
        private void TextBoxSaldo_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            foreach (DataRow row in ((DataView)DataGrid1.ItemsSource).Table.Rows) {
                row["Selected"] = (decimal)row["Saldo"] < 0 ? true : false;
            }
            PintaMultiSel();
        }

        /// <summary>
        /// Carga reads CheckAgrupado to choose between the flat list and the movement view.
        /// </summary>
        private void CheckAgrupado_Click(object sender, RoutedEventArgs e) {
            Carga();
        }

        void Movimientos_Click(object sender, RoutedEventArgs e) {
            MovimientosAlumno.Abre();
        }
    }
}
