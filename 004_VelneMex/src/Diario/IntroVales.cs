/*
 * Modal dialog that loads one day's classes for an owner, then lets the user type or scan voucher
 * numbers that are looked up in the database and matched to those classes. Loaded fills dtClases
 * and adds the toolbar buttons. Each entered number goes through ProcesaVale, which resolves it to
 * a voucher line, picks a class row of the same student that has no voucher yet, and marks it.
 * Every processed voucher is copied, with its result text, into dtVales for the second grid.
 * Changes reach the database only when Aceptar_Click saves dtClases.
 */
using VelneMex.Comun;
using VelneMex.Controles;
using static VelneMex.Controles.Base;
using MahApps.Metro.IconPacks;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace VelneMex.Diario
{
    /// <summary>
    /// Lógica de interacción para IntroVales.xaml
    /// </summary>
    public partial class IntroVales : BaseControlModal
    {
        /// <summary>
        /// Set on Loaded and cleared on Unloaded, so it holds the most recently loaded dialog only
        /// while it is shown.
        /// </summary>
        public static IntroVales Current = null;
        /// <summary>
        /// Classes of the chosen day; ProcesaVale and CambioEstado edit its rows in place, and
        /// Aceptar_Click saves it.
        /// </summary>
        DataTable dtClases = null;
        /// <summary>
        /// Current section row from the cache; its SecNAE and SecSeccion are the defaults when a
        /// voucher number omits them.
        /// </summary>
        DataRow drSec = null;
        public DateTime Fecha;
        public Guid SelId;
        public Guid CliId;
        public Guid ClaId;
        /// <summary>
        /// Chooses which of the first two query arguments receives SelId when classes are loaded;
        /// the other receives Guid.Empty.
        /// </summary>
        public bool OwnerKeyPrf;
        /// <summary>
        /// Log of processed vouchers shown in DataGridVales; AddVale creates it from the schema of
        /// the first voucher row.
        /// </summary>
        DataTable dtVales = null;


        public IntroVales()
        {
            InitializeComponent();

            Loaded += IntroVales_Loaded;
            Unloaded += IntroVales_Unloaded;

        }

        private void IntroVales_Unloaded(object sender, RoutedEventArgs e)
        {
            Current = null;
        }

        private async void IntroVales_Loaded(object sender, RoutedEventArgs e)
        {
            Current = this;
            // Return must not trigger Aceptar, because Enter in the voucher box processes a
            // voucher instead (see TextBox_PreviewKeyUp).
            BaseModal.BtnAceptar.IsDefault = false;
            Botonera1.AddBoton("Clases");
            // State code 1 marks the selected class as received; code 4 marks it as an unjustified
            // absence.
            Botonera1.AddBoton("Recibida", PackIconMaterialKind.EmailOpenOutline, (b, c) => CambioEstado(1));
            Botonera1.AddBoton("Falta sin|justificar", PackIconOcticonsKind.CalendarMissed, (b, c) => CambioEstado(4));

            tbFecha.Text = Fecha.ToLongDateString();
            tbProfesor.Text = DbCore.Cache.drUsuario["_UsuIdentificador"].ToString();
            drSec = DbCore.Cache.drSeccion;

            DataTable dt;

            if (OwnerKeyPrf)
                dt = await DbCore.GetIntroValeClasesDia(SelId, Guid.Empty, Fecha, CliId, ClaId);
            else
                dt = await DbCore.GetIntroValeClasesDia(Guid.Empty, SelId, Fecha, CliId, ClaId);

            dtClases = dt;
            DataGridClases.DataContext = dtClases.DefaultView;
            // Rebuilds the state icon column from ClaCEsCode; this is repeated after every state
            // change.
            FunImage.ColImagenesEstados(dtClases, "ClaCEsCode", "ImageFilePath", "");

            // After a 500 ms delay, focus moves to the voucher box so the next number can be
            // entered directly.
            Base.LanzaEnOtroHilo(500, (b, c) => tbVale.Focus());
        }

        /// <summary>
        /// Changes state only for a selected class that already has a voucher number (_NVale not
        /// empty); otherwise it shows a toast and leaves the row alone. Focus returns to the
        /// voucher box in every case.
        /// </summary>
        private void CambioEstado(int ClaCEsCode)
        {
            if (DataGridClases.SelectedValue == null)
            {
                Alertas.Toast("Seleccione una clase", ToastTipos.Info, true, false);
                Base.LanzaEnOtroHilo((b, c) => tbVale.Focus());
                return;
            }
            DataRowView dr = (DataRowView)DataGridClases.SelectedValue;
            if (dr["_NVale"].ToString() == string.Empty)
            {
                Alertas.Toast("Seleccione una clase con vale", ToastTipos.Info, true, false);
                Base.LanzaEnOtroHilo((b, c) => tbVale.Focus());
                return;
            }
            dr["ClaCEsCode"] = ClaCEsCode;
            FunImage.ColImagenesEstados(dtClases, "ClaCEsCode", "ImageFilePath", "");
            Base.LanzaEnOtroHilo((b, c) => tbVale.Focus());
        }

        /// <summary>
        /// Builds the dialog with its parameters and shows it inside a BaseModal; returns true only
        /// when BaseModal.Abre returns true.
        /// </summary>
        public static bool Abre(DateTime Fecha, Guid SelId, Guid CliId, Guid ClaId, bool OwnerKeyPrf = true)
        {
            IntroVales i = new IntroVales()
            {
                Fecha = Fecha,
                SelId = SelId,
                CliId = CliId,
                ClaId = ClaId,
                OwnerKeyPrf = OwnerKeyPrf
            };

            BaseModal BM = new BaseModal();
            return BM.Abre("Introducir vales", i, null, "Aceptar", "Cancelar", PackIconMaterialKind.CheckOutline, PackIconMaterialKind.Delete) == true;
        }

        private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marks the key as handled so it does not bubble up, then processes the text as if
                // the button had been pressed.
                e.Handled = true;
                BtnVale_Click(null, null);
            }

        }

        private void BtnVale_Click(object sender, RoutedEventArgs e)
        {
            ProcesaVale(tbVale.Text);
            // The box is cleared and refocused so that the next voucher can be entered.
            tbVale.Text = string.Empty;
            Base.LanzaEnOtroHilo((b, c) => tbVale.Focus());

        }

        /// <summary>
        /// Accepts 'Vale', 'Sec/Vale' or 'AE/Sec/Vale' and fills missing parts from the current
        /// section. For example, '12/345' with SecNAE 'X' gives AE 'X', section 12 and voucher 345,
        /// stored as 'X/12/345'. Returns the message shown to the user, or an empty string for
        /// empty input.
        /// </summary>
        public async Task<string> ProcesaVale(string NVale)
        {
            if (NVale == string.Empty)
                return "";

            string AE = drSec["SecNAE"].ToString();
            int Sec = Convert.ToInt32(drSec["SecSeccion"]);
            int Vale = 0;

            string[] N = NVale.Split('/');

            // More than two slashes are rejected before parsing; a non-numeric part makes
            // Convert.ToInt32 throw and ends in the catch with the same message.
            if (N.Length > 3)
                return FalloVale("NºVale incorrecto");


            try
            {
                if (N.Length == 1)
                    Vale = Convert.ToInt32(N[0]);

                if (N.Length == 2)
                {
                    Sec = Convert.ToInt32(N[0]);
                    Vale = Convert.ToInt32(N[1]);
                }

                if (N.Length == 3)
                {
                    AE = N[0];
                    Sec = Convert.ToInt32(N[1]);
                    Vale = Convert.ToInt32(N[2]);
                }


                /* Comprobaciones */
                Guid SecId = await DbCore.GetSecId(AE, Sec);
                if (SecId == Guid.Empty)
                    return FalloVale("Ae/Seccion no encontrado");


                DataTable dt = await DbCore.GetIntroValeLinea(SecId, Vale);
                if (dt.Rows.Count == 0)
                    return FalloVale("NºVale no existe");

                /* OK, ya tenemos el vale, continuamos */
                DataRow dr = dt.Rows[0];
                // Normalised full key, used both to find duplicates in dtClases and as the label
                // shown in the grids.
                dr["_NVale"] = AE + "/" + Sec.ToString() + "/" + Vale.ToString();

                // A voucher already assigned to a class in this dialog is rejected and not logged.
                if (dtClases.Select("_NVale = '" + dr["_NVale"] + "'").Length != 0)
                    return FalloVale("NºVale ya introduccido");

                // A non-null Profesor means the voucher line is already used by another class; it
                // is logged with state 2 (negative sound) and not assigned.
                if (dr["Profesor"] != DBNull.Value)
                {
                    Base.LanzaEnOtroHilo(200, (b, c) => Sonidos.Negativo());
                    return AddVale($"Atención: Vale ya usado el día {dr["ClaFecha"]} con el profesor {dr["Profesor"]}", 2, dr);
                }


                // Prefers a class without a voucher for the same student and concept, then falls
                // back to any such class of that student; the first match is taken.
                DataRow[] drs = dtClases.Select("_NVale = '' and CliId='" + dr["CliId"] + "' and ConId='" + dr["ConId"] + "'");
                if (drs.Length == 0)
                    drs = dtClases.Select("_NVale = '' and CliId='" + dr["CliId"] + "'");

                if (drs.Length == 0)
                    return AddVale("No hay clase de este alumno en este día y profesor", 2, dr);

                drs[0]["_NVale"] = dr["_NVale"];
                drs[0]["ClaVLiId"] = dr["VLiId"];
                drs[0]["ClaCEsCode"] = 1;

                // Log state: 1 for a clean match, 4 (neutral sound) when the concept differs or
                // the voucher was never printed or was reprinted; the warnings add to Resultado,
                // but the class stays assigned.
                int Estado = 1;
                string Resultado = $"Correcto, asignado a las {((DateTime)drs[0]["ClaFecha"]).ToString("HH:mm")}";
                if ((Guid)dr["ConId"] != (Guid)drs[0]["ConId"])
                {
                    Resultado += Environment.NewLine + @"Concepto no coincide. Se cambiará el concepto de la clase al concepto del vale.";
                    Estado = 4;
                    // The class takes the voucher's concept; Aceptar saves this change together
                    // with the rest.
                    drs[0]["ConId"] = dr["ConId"];
                }

                // VImReImp null means never printed, true means reprinted, and false adds no
                // warning.
                if (dr["VImReImp"] == DBNull.Value)
                {
                    Resultado += Environment.NewLine + @"Atención:Vale nunca impreso";
                    Estado = 4;
                }
                else if ((bool)dr["VImReImp"])
                {
                    Resultado += Environment.NewLine + @"Atención:Vale reimpreso";
                    Estado = 4;
                }

                AddVale(Resultado, Estado, dr);


                /* Centramos dataGrid */
                int Ir = -1;
                // Finds the index of the assigned class so the grid can move to it; if ClaId
                // repeats, the last match wins.
                for (int i = 0; i < dtClases.Rows.Count; i++)
                {
                    if (dtClases.Rows[i]["ClaId"].Equals(drs[0]["ClaId"]))
                        Ir = i;
                }
                Base.LanzaEnOtroHilo((b, c) => DataGridIr(DataGridClases, Ir));

                return Resultado;
            }
            catch
            {
                // Parse errors and any exception from the lookups end here with the same generic
                // message.
                return FalloVale("NºVale incorrecto");
            }

        }

        /// <summary>
        /// Plays the negative sound at once, shows the toast through LanzaEnOtroHilo, and returns
        /// the message so that callers can return it directly.
        /// </summary>
        private string FalloVale(string Mensaje)
        {
            Sonidos.Negativo();
            Base.LanzaEnOtroHilo((b, c) => Alertas.Toast(Mensaje, ToastTipos.Info, true, false));
            return Mensaje;
        }

        /// <summary>
        /// Queues the logging of a voucher row through LanzaEnOtroHilo and returns Resultado
        /// straight away. The sound follows the state: 1 affirmative, 4 neutral, anything else
        /// negative.
        /// </summary>
        private string AddVale(string Resultado, int ClaCEsCode, DataRow dr)
        {
            Base.LanzaEnOtroHilo((b, c) =>
            {
                /* Añadimos al otro dataGrid */
                switch (ClaCEsCode)
                {
                    case 1:
                        Sonidos.Afirmativo();
                        break;

                    case 4:
                        Sonidos.Neutral();
                        break;

                    default:
                        Sonidos.Negativo();
                        break;
                }

                if (dtVales == null)
                {
                    dtVales = dr.Table.Clone();
                    DataGridVales.DataContext = dtVales.DefaultView;
                }

                // Result and state are written into the looked-up row before its values are
                // copied, so the log row carries them; this row belongs to the query table, not to
                // dtClases.
                dr["Resultado"] = Resultado;
                dr["ClaCEsCode"] = ClaCEsCode;
                dtVales.Rows.Add(dr.ItemArray);
                FunImage.ColImagenesEstados(dtVales, "ClaCEsCode", "ImageFilePath", "");
                // dtClases icons are refreshed here as well, because ProcesaVale may have just
                // changed a class state.
                FunImage.ColImagenesEstados(dtClases, "ClaCEsCode", "ImageFilePath", "");
                DataGridIr(DataGridVales, -1);
            });

            return Resultado;
        }

        /// <summary>
        /// Saves all class edits (vouchers, states and concepts) in one call, passes the result to
        /// NotificarDatosGuardados for 'Clases', then closes through the base handler.
        /// </summary>
        public async override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            NotificarDatosGuardados(await DbCore.SetIntroValeClases(dtClases), "Clases");
            base.Aceptar_Click(sender, e);
        }

    }
}
