/*
 * Edits an invoice series ("FraSeries") as either an income or an expense series, chosen by
 * BusSeriesFra.IngresoGasto. Loading first syncs the database. It then locks prefixes that are
 * already set and keeps a detached copy of the loaded row. An existing series is saved through a
 * web service call. If its next invoice number changed, the service is told the difference worked
 * out from that copy, and the table is then synced back. New series are checked for required and
 * unique prefixes and go through the base save. Extra buttons reset all counters to 1 or build the
 * header text from the selected section.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using static VelneMex.Controles.Base.Fun;
using static TorleLio.BaseWS;
using MahApps.Metro.IconPacks;

namespace VelneMex.TablasMaestras
{
    public partial class DetSeriesFra : BaseDetalle
    {
        /// <summary>
        /// This is a snapshot of DrBase taken at load. GrabaDatos uses it to work out how far
        /// FrSNumeracionFra moved.
        /// </summary>
        private DataRow DrBaseCopy;

        public DetSeriesFra()
        {
            this.InitializeComponent();
            this.Tabla = "FraSeries";
            this.PanelCampos = this.MainPanel;
        } 
        
        protected override async Task OnLoaded()
        {
            Wait(MainPanel); // pone el cursor de waiting y bloque el formulario
            // The sync runs while MainPanel is blocked, before base.OnLoaded reads the record, so
            // the form shows data that has already been received.
            await DbCore.SincronizadorRecibir(DbCore.BBDD);
            EndWait(MainPanel); // reestablece el cursor y desbloque el formulario


            bool PrimerLoadedTemp = this.PrimerLoaded;

            LabelIngresosGastos.Content = "Serie de " + (BusSeriesFra.IngresoGasto ? "Ingresos" : "Gastos");

            await base.OnLoaded();

            // A prefix box can be edited only while its stored prefix is null or blank, so a
            // prefix that has been set is locked here.
            TextBoxFrSPrefijoFra.IsEnabled = IsNullOrDbNull(DrBase["FrSPrefijoFra"]) || DrBase["FrSPrefijoFra"].ToString().Trim() == string.Empty;
            TextBoxFrSPrefijoAlb.IsEnabled = IsNullOrDbNull(DrBase["FrSPrefijoAlb"]) || DrBase["FrSPrefijoAlb"].ToString().Trim() == string.Empty;
            TextBoxFrSPrefijoRec.IsEnabled = IsNullOrDbNull(DrBase["FrSPrefijoRec"]) || DrBase["FrSPrefijoRec"].ToString().Trim() == string.Empty;
            // The next invoice number can be edited only for expense series (IngresoGasto false).
            TextBoxFrSNumeracionFra.IsEnabled = (BusSeriesFra.IngresoGasto == false);

            // The box for the rectifying invoice prefix and the box for its number are shown only
            // for income series.
            TextBoxFrSPrefijoRec.Visibility = BoolToVisibility(BusSeriesFra.IngresoGasto);
            TextBoxFrSNumeracionRec.Visibility = BoolToVisibility(BusSeriesFra.IngresoGasto);

            Botonera.AddBoton("Reiniciar|Series", PackIconMaterialKind.Refresh, Reiniciar_Click);

            // Clone copies the schema but not the rows. NewRow gives a detached row, and copying
            // ItemArray fills it with the loaded values without linking it to DrBase.
            DataTable dtNS = dsBase.Tables[Tabla].Clone(); // Clona la tabla.
            DrBaseCopy = dtNS.NewRow();
            DrBaseCopy.ItemArray = DrBase.ItemArray.Clone() as object[];
        }

        protected async override Task<bool> NuevosDatos()
        {
            if (await base.NuevosDatos() == false)
                return false;
            // A new series unlocks every prefix and numbering box, which overrides the locks set
            // at load.
            TextBoxFrSPrefijoAlb.IsEnabled = true;
            TextBoxFrSPrefijoFra.IsEnabled = true;
            TextBoxFrSPrefijoRec.IsEnabled = true;
            TextBoxFrSNumeracionFra.IsEnabled = true;
            TextBoxFrSNumeracionRec.IsEnabled = true;

            DrBase["FrSIngreso"] = BusSeriesFra.IngresoGasto;
            return true;
        }

        protected override bool GrabaDatos()
        {
            // This value is returned when any guard below says there is nothing to save.
            bool ret = true; // Si no se ha de grabar se retorna true

            if (App.Cerrando || this.Cancelado || !this.IsEnabled || this.dsBase == null || this.PanelCampos == null || this.EnCargaDatos || !this.DsBaseCambiado)
                return ret;

            // New series skip the web service update and the renumbering, and use the base save
            // instead.
            if (EsNuevo)
                return base.GrabaDatos();

            // Text fields go through MaxLength (50, 1024 and 10). A DBNull becomes "" through
            // ToString. ToInt turns an unconvertible albaran number into 0.
            DrBase["FrSNombre"] = MaxLength(DrBase["FrSNombre"].ToString(), 50);
            DrBase["FrSCabecera"] = MaxLength(DrBase["FrSCabecera"].ToString(), 1024);
            DrBase["FrSNumeracionAlb"] = ToInt(DrBase["FrSNumeracionAlb"], 0);
            DrBase["FrSPrefijoFra"] = MaxLength(DrBase["FrSPrefijoFra"].ToString(), 10);
            DrBase["FrSPrefijoAlb"] = MaxLength(DrBase["FrSPrefijoAlb"].ToString(), 10);
            DrBase["FrSPrefijoRec"] = MaxLength(DrBase["FrSPrefijoRec"].ToString(), 10);


            // The result is false only when UpdateFraSeries returns -1. The invoice and rectifying
            // numbers are cast directly, so they must be ints.
            ret = !(WS.UpdateFraSeries(DbCore.BBDD, (Guid)DrBase["FrSId"], (int)DrBase["FrSNumeracionFra"],(int)DrBase["FrSNumeracionRec"], DrBase["FrSNombre"].ToString(), DrBase["FrSCabecera"].ToString(), (int)DrBase["FrSNumeracionAlb"], DrBase["FrSPrefijoFra"].ToString(),DrBase["FrSPrefijoAlb"].ToString(), DrBase["FrSPrefijoRec"].ToString()) == -1);

            // Si ha cambiado la numeración de Facturas entra en la rectificación de numeraciones
            if (!BusSeriesFra.IngresoGasto && (int)DrBase["FrSNumeracionFra"] != 1 && (int)DrBase["FrSNumeracionAlb"] != 1)
            {
                // For example, if the loaded number is 120 and the new one is 150, difNS is 30. If
                // the new one is 100, difNS is -20 and the shift is passed as a negative value.
                int nuevoNS = (int)DrBase["FrSNumeracionFra"], viejoNS = (int)DrBaseCopy["FrSNumeracionFra"], difNS = nuevoNS - viejoNS;
                if (difNS != 0)
                {
                    try
                    {
                        // If the service does not answer, the user is warned and the result is
                        // false, but the renumbering call below still runs.
                        WS.Alive();
                    }
                    catch
                    {
                        Alertas.Toast("Error al modificar la numeración de facturas.", ToastTipos.Warning, true, false);
                        ret = false;
                    }
                    if (WS.NextFrSNumeracion(DbCore.BBDD, (Guid)DrBase["FrSId"], "Fra", difNS) == -1)
                    {
                        Alertas.Toast("Error al modificar la numeración de facturas.", ToastTipos.Warning, true, false);
                        ret = false;
                    }
                 }
            }
            if (ret)
            {
                // The local table is synced only when every step succeeded. Clearing dsBase
                // afterwards makes later GrabaDatos and EsTodoValido calls return true at their
                // guards.
                ret = DbCore.updateDataTableSincronizado(DbCore.BBDD, dsBase.Tables[this.Tabla]) == 1;
                dsBase = null;
            }

            return ret;
        }

        public override bool EsTodoValido()
        {
            // These guards match GrabaDatos, except that visibility is checked instead of whether
            // anything changed.
            if (!this.IsVisible || this.Cancelado || !this.IsEnabled || this.dsBase == null || this.PanelCampos == null || this.EnCargaDatos)
                return true;

            // The billing header is required for both new and existing series.
            if (IsNullOrDbNull(DrBase["FrSCabecera"]))
            {
                Alertas.Toast("En obligatorio los Datos de facturación", ToastTipos.Warning, true, false);
                return false;
            }


            // The name, prefix and numbering checks apply only to new series. Existing series keep
            // their locked prefixes.
            if (EsNuevo)
            {
                if (IsNullOrDbNull(DrBase["FrSNombre"]))
                {
                    Alertas.Toast("En obligatorio un nombre para la Serie", ToastTipos.Warning, true, false);
                    return false;
                }
                if (IsNullOrDbNull(DrBase["FrSPrefijoFra"]))
                {
                    Alertas.Toast("En obligatorio un prefijo para Facturas", ToastTipos.Warning, true, false);
                    return false;
                }
                if (IsNullOrDbNull(DrBase["FrSPrefijoAlb"]))
                {
                    Alertas.Toast("En obligatorio un prefijo para Albaranes", ToastTipos.Warning, true, false);
                    return false;
                }
                if (IsNullOrDbNull(DrBase["FrSPrefijoRec"]))
                {
                    Alertas.Toast("En obligatorio un prefijo para facturas Rectificativas", ToastTipos.Warning, true, false);
                    return false;
                }

                // A prefix is rejected if FraSeries already has a row with the same trimmed
                // prefix, which is detected by the lookup returning a non-null FrSId.
                if (DbCore.GetCampoNoAsync("FraSeries", "FrSId", DrBase["FrSPrefijoFra"].ToString().Trim(), "FrSPrefijoFra") != null)
                {
                    Alertas.Toast("Prefijo existente para Facturas", ToastTipos.Warning, true, false);
                    return false;
                }
                  
                if (DbCore.GetCampoNoAsync("FraSeries", "FrSId", DrBase["FrSPrefijoAlb"].ToString().Trim(), "FrSPrefijoAlb") != null)
                {
                    Alertas.Toast("Prefijo existente para para Albaranes", ToastTipos.Warning, true, false);
                    return false;
                }
                if (DbCore.GetCampoNoAsync("FraSeries", "FrSId", DrBase["FrSPrefijoRec"].ToString().Trim(), "FrSPrefijoRec") != null)
                {
                    Alertas.Toast("Prefijo existente para facturas Rectificativas", ToastTipos.Warning, true, false);
                    return false;
                }
                 
                // ToInt falls back to -1, so an unconvertible value fails this check, and so does
                // a literal -1.
                if (ToInt(DrBase["FrSNumeracionFra"], -1) == -1)
                {
                    Alertas.Toast("El próximo numero de Facturas es incorrecto", ToastTipos.Warning, true, false);
                    return false;
                }
                if (ToInt(DrBase["FrSNumeracionAlb"], -1) == -1)
                {
                    Alertas.Toast("El próximo numero de Albarán es incorrecto", ToastTipos.Warning, true, false);
                    return false;
                }
                if (ToInt(DrBase["FrSNumeracionRec"], -1) == -1)
                {
                    Alertas.Toast("El próximo numero de facturas Rectificativas es incorrecto", ToastTipos.Warning, true, false);
                    return false;
                }
            }

            return base.EsTodoValido();
        }

        private async void Reiniciar_Click(object sender, RoutedEventArgs e)
        {
            DateTime fec = await DbCore.getMaxFechaFacturaAsync((Guid)DrBase["FrSId"], false);
            // If the newest invoice of this series falls in the current year, the reset is
            // refused. For example, an invoice dated in the current year blocks it, while the
            // latest one from the previous year allows it.
            if (fec.Year == Ahora.Today.Year)
            {
                await Alertas.Aviso("No es posible reiniciar las numeraciones, existen facturas emitidas en el ejercicio actual.\nDebe crear una serie nueva.", null, VelneMex.Controles.Alertas.Animaciones.Si);
                return;
            }

            // After confirmation, all three boxes are set to "1" and the regular accept handler is
            // called with the same arguments.
            if (await Alertas.Pregunta("¿Desea reiniciar todas las series a 1?", VelneMex.Controles.Alertas.TiposPregunta.AceptarCancelar, null, VelneMex.Controles.Alertas.Animaciones.Si, true, true) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                TextBoxFrSNumeracionAlb.Text = "1";
                TextBoxFrSNumeracionFra.Text = "1";
                TextBoxFrSNumeracionRec.Text = "1";
                BtnAceptar_Click(sender, e);
            }
        }

        private async void BtnCabecera_Click(object sender, RoutedEventArgs e)
        {
            // The first row of the view for the selected section is read directly, so that view
            // must return at least one row.
            DataTable dt = await DbCore.getTable("vistaSecciones", DbCore.SecIdSeleccionada);
            // The header is built as "Denominacion Nombre NAE/Seccion", then a new line with
            // "Domicilio. Poblacion CodPos", then a new line ending in "CIF: ". DBNull fields
            // become empty text.
            string cab = dt.Rows[0]["SecDenominacion"]?.ToString() + " " + dt.Rows[0]["SecNombre"]?.ToString() + " " + dt.Rows[0]["SecNAE"]?.ToString() + "/" + dt.Rows[0]["SecSeccion"]?.ToString() + Environment.NewLine + dt.Rows[0]["_SecDomicilio"]?.ToString() + ". " + dt.Rows[0]["SecPoblacion"]?.ToString() + " " + dt.Rows[0]["SecCodPos"]?.ToString() + Environment.NewLine + "CIF: ";

            // The header is written to the first row of dsBase's first table, not through DrBase.
            dsBase.Tables[0].Rows[0]["FrSCabecera"] = cab;
        }
    }
}
