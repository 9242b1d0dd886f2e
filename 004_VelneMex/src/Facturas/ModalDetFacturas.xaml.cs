/*
 * Shows one invoice in a BaseModal and adds action buttons that depend on the invoice's state.
 * Abre sets the shared DbCore.IdSeleccionado to the invoice id while the modal is open and
 * restores the previous value in finally, and every handler here reads the current invoice from
 * it. A non-draft invoice with no rectification link gets buttons that open ModalDetRectificativas
 * to cancel or rectify it. A cancelled or rectified invoice instead gets buttons that look up the
 * related invoice by a two-letter code and open it through a nested call to Abre. Editing requires
 * a write privilege, and accepting or printing an editable form requires
 * DetFacturas1.EsTodoValido.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using TorleLio;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;

namespace VelneMex.Facturas
{
    /// <summary>
    /// Interaction logic for ModalDetFacturas.xaml
    /// </summary>
    public partial class ModalDetFacturas
    {
        /// <summary>
        /// Row from the calling list, assigned only by Abre; when it is null the state-dependent
        /// buttons are skipped.
        /// </summary>
        private DataRowView dr;
        
        public ModalDetFacturas()
        {
            InitializeComponent();
            Loaded += SelDetFacturas_Loaded;
        }

        void SelDetFacturas_Loaded(object sender, RoutedEventArgs e)
        {
            BaseModal.ConFoto = false;


            // New invoices can be cancelled at once; existing ones open read-only and get cancel
            // back from Editar_Click.
            BaseModal.BtnCancelar.IsEnabled = DbCore.IdSeleccionado == DbCore.ConstanteNuevoId;
            if (DbCore.IdSeleccionado != DbCore.ConstanteNuevoId)
            {
                // The buttons are kept in BaseModal so Editar_Click can later hide BtnEditar.
                BaseModal.BtnEditar = BaseModal.Botonera.AddBoton("Editar", PackIconModernKind.NotePadEdit, Editar_Click, false);
                BaseModal.BtnImprimir = BaseModal.Botonera.AddBoton("Imprimir", PackIconMaterialKind.Printer, Imprimir_Click, false);
            }

            // IsRectificada is false for a new id, so this branch needs an existing, non-draft row
            // with no type, cancellation or rectification flag.
            if ((!DetFacturas1.IsRectificada) && dr != null && (bool)dr["FraBorrador"] == false)
            {
                BaseModal.Botonera.AddBoton("Anular|Factura", PackIconMaterialKind.DeleteEmpty, Anular_Click);
                BaseModal.Botonera.AddBoton("Rectificar|Diferencia", PackIconMaterialKind.DeleteOutline, Rect_Dif_Click);
                BaseModal.Botonera.AddBoton("Rectificar|Sustitución", PackIconMaterialKind.DeleteCircleOutline, Rect_Sus_Click);
            }
            else
            {
                if (dr != null)
                {
                    // A row marked both cancelled and rectified is shown as cancelled, because
                    // that check comes first.
                    if ((bool)dr["FraAnulada"])
                    {
                        DetFacturas1.LabelCabecera.Content = "Factura Anulada";
                        DetFacturas1.LabelEstado.Content += " y anulada";
                        BaseModal.Botonera.AddBoton("Ver|Anulada", PackIconMaterialKind.DeleteEmpty, Ver_Anulada_Click);
                    }
                    else if ((bool)dr["FraRectificada"])
                    {
                        DetFacturas1.LabelEstado.Content += " y rectificada";
                        // The rectification kind is read from the observation text: containing
                        // "diferencia" means rectified by difference; anything else means
                        // substitution, which has a credit note and a charge invoice.
                        if (dr["FraObs"].ToString().Contains("diferencia"))
                        {
                            DetFacturas1.LabelCabecera.Content = "Factura Rectificada por diferencia";
                            BaseModal.Botonera.AddBoton("Ver|Rectificada", PackIconMaterialKind.DeleteOutline, Ver_Rectificada_Click);
                        }
                        else
                        {
                            DetFacturas1.LabelCabecera.Content = "Factura Rectificada por sustitución";
                            BaseModal.Botonera.AddBoton("Ver|Abono", PackIconMaterialKind.DeleteCircleOutline, Ver_Abono_Click);
                            BaseModal.Botonera.AddBoton("Ver|Cargo", PackIconMaterialKind.DeleteOutline, Ver_Cargo_Click);
                        }

                    }
                }
            }
        }
        private async void Ver_Anulada_Click(object sender, RoutedEventArgs e)
        {
            // Every view handler sets the type to Factura before opening, so the nested modal uses
            // that title.
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;

            // A null or DBNull result means no related invoice exists, and nothing opens; the
            // nested Abre restores IdSeleccionado when it returns.
            var id = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "AN");
            if (!Fun.IsNullOrDbNull(id))
            {
                Abre((Guid)id);
            }
        }
        private async void Ver_Rectificada_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;

            var id = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "RP");
            if (!Fun.IsNullOrDbNull(id))
            {
                Abre((Guid)id);
            }
        }
        private async void Ver_Abono_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;


            var id = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "AR");
            if (!Fun.IsNullOrDbNull(id))
            {
                Abre((Guid)id);
            }
        }
        private async void Ver_Cargo_Click(object sender, RoutedEventArgs e)
        {
            TabFacturas.TipoFactura = TabFacturas.TiposFacturas.Factura;


            var id = await DbCore.GetFacturaAsociada(DbCore.IdSeleccionado, "CR");
            if (!Fun.IsNullOrDbNull(id))
            {
                Abre((Guid)id);
            }

        }

        private async void Anular_Click(object sender, RoutedEventArgs e)
        {
            // The modal closes whether the user confirms or not; on confirmation the rectification
            // modal opens first and the parent tab switches to Listado.
            var rta = await Alertas.Pregunta("¿Desea realizar una anulación de esta factura?");
            if (rta == MessageDialogResult.Affirmative)
            {
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, DetFacturas.SubTiposFacturas.Anulada, DetFacturas1.dts, DetFacturas1.dsBase);
                FindParentBaseTab()?.CambiarTab("Listado");
            }
            BaseModal.Close();
        }
        private async void Rect_Dif_Click(object sender, RoutedEventArgs e)
        {
            var rta = await Alertas.Pregunta("¿Desea realizar una rectificación por Diferencia de esta factura?");
            if (rta == MessageDialogResult.Affirmative)
            {
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, DetFacturas.SubTiposFacturas.Diferencia, DetFacturas1.dts, DetFacturas1.dsBase);
                FindParentBaseTab()?.CambiarTab("Listado");
            }
            BaseModal.Close();
        }
        private async void Rect_Sus_Click(object sender, RoutedEventArgs e)
        {
            var rta = await Alertas.Pregunta("¿Desea realizar una rectificación por Sustitución de esta factura?");
            if (rta == MessageDialogResult.Affirmative)
            {
                // Unlike cancellation and rectification by difference, substitution leaves the
                // parent tab unchanged.
                ModalDetRectificativas.Abre(DbCore.IdSeleccionado, DetFacturas.SubTiposFacturas.Sustitución, DetFacturas1.dts, DetFacturas1.dsBase);
            }
            BaseModal.Close();
        }


        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            // When validation fails the modal stays open for corrections.
            if (DetFacturas1.EsTodoValido())
                base.Aceptar_Click(sender, e);
        }
        public void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            // A read-only invoice prints without validation and the modal stays open; an editable
            // one must validate, then prints and closes.
            if (DetFacturas1.SoloLectura == true)
            {
                DetFacturas1.Public_Imprimir_Click(sender, e);
                return;
            }

            if (DetFacturas1.EsTodoValido())
            {
                DetFacturas1.Public_Imprimir_Click(sender, e);
                BaseModal.Close();
            }
        }
        public void Editar_Click(object sender, RoutedEventArgs e)
        {
            // Receipts and invoices are checked against different privileges; the form becomes
            // editable only when the privilege is granted.
            var priv = TabFacturas.TipoFactura == TabFacturas.TiposFacturas.Recibo ? "Recibos Clientes" : "Facturas Clientes";
            if (PedirPrivilegio(priv, TiposPrivilegio.Escritura))
            {
                BaseModal.BtnEditar.Visibility = Visibility.Collapsed;
                DetFacturas1.SoloLectura = false;
                BaseModal.BtnCancelar.IsEnabled = true;
                BaseModal.BtnAceptar.IsEnabled = true;
            }
        }
        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // The detail control's Cancelar runs before the modal closes.
            DetFacturas1.Cancelar();
            base.Cancelar_Click(sender, e);
        }
        /// <summary>
        /// Returns the invoice id held when the user accepts, or Guid.Empty for any other result.
        /// </summary>
        public static Guid Abre(Guid FraId, DataTable dtCargosPagos = null, DataRowView dr = null)
        {
            // The previous id is restored in finally and is also given to CargaDatosFraCliente as
            // the source record.
            var IdPrevio = DbCore.IdSeleccionado;
            try
            {
                DbCore.IdSeleccionado = FraId;
                var m = new ModalDetFacturas();
                var bm = new BaseModal();
                // Only ConstanteNuevoId opens editable; any other id opens read-only.
                m.DetFacturas1.SoloLectura = FraId != DbCore.ConstanteNuevoId;
                if (dr != null)
                {
                    m.dr = dr;
                    // For example, an existing invoice with a non-null FraTipoFac, or with
                    // FraAnulada or FraRectificada true, counts as rectified and gets no cancel or
                    // rectify buttons.
                    m.DetFacturas1.IsRectificada = FraId != DbCore.ConstanteNuevoId && (!Fun.IsNullOrDbNull(dr["FraTipoFac"]) || (bool)dr["FraAnulada"] || (bool)dr["FraRectificada"]);
                }


                bm.ConFoto = false;
                if (dtCargosPagos != null)
                    m.DetFacturas1.CargaDatosFraCliente(IdPrevio, dtCargosPagos);
                var ret = bm.Abre(TabFacturas.TipoFactura.ToString(), m, null, "Aceptar", "Cancelar", PackIconMaterialKind.Check, PackIconMaterialKind.Cancel, false, false, true);
                // IdSeleccionado is read before finally restores it, so an id assigned while the
                // modal was open is the one returned.
                return ret == true ? DbCore.IdSeleccionado : Guid.Empty;
            }
            finally
            {
                DbCore.IdSeleccionado = IdPrevio;
            }
        }
        
    }
}
