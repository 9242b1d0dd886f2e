/*
 * Handles user messaging for the WPF window. It shows MahApps Metro dialogs for notices,
 * questions, error reports and progress, plus ToastNotifications toasts that are spaced out and
 * deduplicated. Message text goes through ParamMensaje, which translates it with Base.Traductor,
 * fills {n} placeholders from values queued by AddParam, and then clears the queue. AddParam must
 * therefore be called just before the message call it is meant for. Dialogs open on the current
 * Modal if one exists, otherwise on the main window. If a dialog fails, the code retries through
 * the dispatcher or falls back to a plain MessageBox.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;
using ToastNotifications.Position;
using ToastNotifications.Lifetime;
using TorleLio;
using VelneMex.Enviar;

namespace VelneMex.Controles
{
    public class Alertas
    {
        #region Interno

        /// <summary>
        /// This field is static, so duplicate detection compares against the last toast from any
        /// instance. FechaUltToast, by contrast, belongs to each instance.
        /// </summary>
        private static string LastToastMensaje = string.Empty;
        public string TituloDefecto;
        readonly List<string> Params;
        public enum Animaciones
        {
            Si,
            No,
            Entrada,
            Salida
        }
        public enum TiposPregunta
        {
            Aceptar,
            AceptarCancelar,
            SiNo,
            SiNoCancelar,
            ErrorSinInformar,
            Error,
            Cerrar
        }

        /// <summary>
        /// Needs Application.Current.MainWindow to exist. Toasts appear in the top-right corner
        /// with 30-pixel offsets, each lasts 2 seconds, and only one shows at a time.
        /// </summary>
        public Alertas()
        {
            Params = new List<string>();
            TituloDefecto = MainWindow.NombreApp;
            _notifier = new Notifier(cfg =>
            {
                cfg.PositionProvider = new WindowPositionProvider(Application.Current.MainWindow, Corner.TopRight, 30, 30);
                cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(2), MaximumNotificationCount.FromCount(1));
                cfg.Dispatcher = Application.Current.Dispatcher;
                cfg.DisplayOptions.TopMost = false;
                cfg.DisplayOptions.Width = 250;
            });
        }
        /// <summary>
        /// Anade un parametro, el siguiente alertas, metroMessageBox, confirmbox tendrá en cuanta este parametro
        /// </summary>
        /// <param name="Param"></param>
        public void AddParam(string Param)
        {
            Params.Add(Param);
        }

        /// <summary>
        /// For example, with queued params ["5"], "Quedan {0}" becomes the translated text with 5
        /// in place of {0}. If translation or formatting throws, the untranslated message gets a
        /// notice appended. The params are cleared in every case, even when Traducir is false.
        /// </summary>
        string ParamMensaje(string Mensaje, bool Traducir)
        {
            try
            {
                if (Traducir)
                    Mensaje = string.Format(Base.Traductor.Traduce(Mensaje), Params.ToArray());
            }
            catch
            {
                Mensaje += "(No se han respetado los parametros entre corchetes {n} al traducir)";
            }
            finally
            {
                Params.Clear();
            }
            return Mensaje;

        }
        //Toasting
        public string[] ToastTiposString = { "Atención", "Error", "Correcto", "Info" };
        /// <summary>
        /// Time at which the most recent toast is scheduled to appear, which may lie in the future.
        /// </summary>
        DateTime FechaUltToast = DateTime.MinValue;
        readonly int MiliSegundosToast = 5000;
        readonly object LockerToast = new object();

        /// <summary>
        /// Exception toasts use the Error type and skip translation, because the message comes from
        /// the exception.
        /// </summary>
        public void Toast(string Prefijo, Exception ex)
        {
            Toast(Prefijo + Environment.NewLine + ex.Message, ToastTipos.Error, false, true);
        }
        public void Toast(Exception ex)
        {
            Toast(ex.Message, ToastTipos.Error, false, true);
        }
        public void Toast(string Mensaje, ToastTipos ToastTipo = ToastTipos.Info, bool Traducir = true, bool Largo = false)
        {
            lock (LockerToast)
            {
                if (Traducir)
                    Mensaje = ParamMensaje(Mensaje, Traducir);
                // Espera is the time left until 5 seconds after the last scheduled toast, with a
                // floor of 100 ms. If the last toast was scheduled at T and it is now T+2 s,
                // Espera is 3 s and this toast goes out at T+5 s.
                var Espera = FechaUltToast.AddMilliseconds(MiliSegundosToast) - Ahora.Now;
                if (Espera.TotalMilliseconds < 100)
                    Espera = TimeSpan.FromMilliseconds(100);
                // A repeat of the last message is dropped while now is less than 5 seconds after
                // its scheduled time. This also covers the case where that time still lies in the
                // future.
                if (LastToastMensaje == Mensaje
                    && Ahora.Now - FechaUltToast < TimeSpan.FromSeconds(5))
                {
                    return;
                }
                FechaUltToast = Ahora.Now.Add(Espera);
                LastToastMensaje = Mensaje;

                // The toast is handed to Base.LanzaEnOtroHilo together with Espera.
                Base.LanzaEnOtroHilo(Espera, true, delegate
                {
                    ToastToaster(Mensaje, ToastTipo);
                });
            }
        }


        #endregion

        /// <summary>
        /// async void, so callers cannot await it. The dialog is not cancelable, and this method
        /// never closes it. A title that is passed in is translated here; the default title is not.
        /// </summary>
        public async void ShowProgressDialogIndeterminate(string Mensaje, string Titulo = null, bool Traducir = true)
        {
            if (Titulo == null)
                Titulo = TituloDefecto;
            else
                Titulo = Base.Traductor.Traduce(Titulo);
            if (Traducir)
                Mensaje = ParamMensaje(Mensaje, Traducir);

            MetroDialogSettings settings = new MetroDialogSettings()
            {
                NegativeButtonText = "Aceptar",
                AnimateShow = false,
                AnimateHide = false
            };
            var cont = MainWindow.Current.ShowProgressAsync(Titulo, Mensaje, false, settings);
            var a = await cont;
            a.SetIndeterminate();
        }

        /// <summary>
        /// Progress advances by 0.5 / Segundos every 500 ms. For Segundos = 2 it shows 0, 0.25,
        /// 0.5, 0.75 and 1, about 2.5 seconds in total, before closing. The cancel button ends the
        /// loop early.
        /// </summary>
        public async Task ShowProgressDialog(string Mensaje, int Segundos, string Titulo = null, bool Traducir = true)
        {
            if (Titulo == null)
                Titulo = TituloDefecto;
            else
                Titulo = Base.Traductor.Traduce(Titulo);
            if (Traducir)
                Mensaje = ParamMensaje(Mensaje, Traducir);

            MetroDialogSettings settings = new MetroDialogSettings()
            {
                NegativeButtonText = "Aceptar",
                AnimateShow = false,
                AnimateHide = false
            };


            ProgressDialogController controller = await MainWindow.Current.ShowProgressAsync(Titulo, Mensaje, true, settings);
            double i = 0;
            while (i <= 1)
            {
                controller.SetProgress(i);
                i += 0.5 / Segundos;
                if (controller.IsCanceled)
                    break;
                await Task.Delay(500);
            }

            await controller.CloseAsync();
        }

        /// <summary>
        /// Begins with the location from ErrorDonde, then adds each message down the InnerException
        /// chain. Messages containing "Executing SQL query" are skipped unless DatosExtendidos is
        /// set, which also appends the full stack trace.
        /// </summary>
        public string ExceptionToString(Exception ex, bool DatosExtendidos = false)
        {
            var Cadena = ErrorDonde(ex.StackTrace, DatosExtendidos) + Environment.NewLine;
            var exinner = ex;
            while (exinner != null)
            {
                if (DatosExtendidos || exinner.Message.IndexOf("Executing SQL query") < 0)
                    Cadena += exinner.Message + Environment.NewLine;
                exinner = exinner.InnerException;
            }
            if (DatosExtendidos)
                Cadena += Environment.NewLine + "StackTrace" + Environment.NewLine + ex.StackTrace;
            return Cadena;
        }

        /// <summary>
        /// Any exception inside, such as a null trace from an exception that was never thrown,
        /// returns "Desconocido".
        /// </summary>
        public string ErrorDonde(string StackTrace, bool DatosExtendidos = false)
        {
            try
            {
                // "VelneMex." also matches inside "TorleLio.", four characters later. A
                // "TorleLio." frame is preferred when present. If neither is found, the text
                // starts from its beginning.
                var Donde = StackTrace.IndexOf("VelneMex.");
                if (StackTrace.IndexOf("TorleLio.") > 0)
                    Donde = StackTrace.IndexOf("TorleLio.");
                if (Donde <= 0)
                    Donde = 0;
                StackTrace = StackTrace.Substring(Donde);
                var Fin = StackTrace.IndexOf("\n");
                if (Fin <= 0)
                    Fin = StackTrace.Length;
                // Without extended data, only the text up to the first space is kept, e.g.
                // "VelneMex.X.Y()" from "VelneMex.X.Y() in file:line 5". A trace that starts
                // with a space gets IndexOf 0, so its whole first line is kept.
                if (!DatosExtendidos && StackTrace.IndexOf(" ") > 0)
                    Fin = StackTrace.IndexOf(" ");
                StackTrace = StackTrace.Substring(0, Fin);
                return StackTrace;
            }
            catch
            {
                return "Desconocido";
            }
        }

        #region Mensajes

        /// <summary>
        /// Not translated, because the text is built from exception data.
        /// </summary>
        public async Task Aviso(Exception ex, string Titulo = "Incidencia")
        {
            await Aviso(ExceptionToString(ex), Titulo, Animaciones.Si, false);
        }

        /// <summary>
        /// Literal backslash-n pairs become real line breaks before translation.
        /// </summary>
        public async Task Aviso(string Mensaje, string Titulo = null, Animaciones Animacion = Animaciones.Si, bool Traducir = true, bool SoporteOtroHilo = true)
        {
            if (Titulo == null)
                Titulo = TituloDefecto;
            Mensaje = Mensaje.Replace("\\n", "\n");
            if (Traducir)
                Mensaje = ParamMensaje(Mensaje, Traducir);
            try
            {
                MainWindow.Current.UpdateLayout();
                MetroDialogSettings settings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = "Aceptar",
                    ColorScheme = MainWindow.Current.MetroDialogOptions.ColorScheme,
                    AnimateShow = Animacion == Animaciones.Si || Animacion == Animaciones.Entrada,
                    AnimateHide = Animacion == Animaciones.Si || Animacion == Animaciones.Salida
                };

                // The print preview's FastReport panel is hidden while the dialog is open and
                // shown again once it closes.
                var v = Modal.CurrentModal is object ? Modal.CurrentModal : (MetroWindow)MainWindow.Current;
                if (Impresion.PreImpresion.Current is object)
                    Impresion.PreImpresion.Current.PanelFastReport.Visibility = Visibility.Collapsed;
                await DialogManager.ShowMessageAsync(v, Base.Traductor.Traduce(Titulo), Mensaje, MessageDialogStyle.Affirmative, settings);

                if (Impresion.PreImpresion.Current is object)
                    Impresion.PreImpresion.Current.PanelFastReport.Visibility = Visibility.Visible;
            }
            catch
            {
                // The retry passes Traducir false because the text is already translated. It also
                // passes SoporteOtroHilo false, so a second failure goes to MessageBox instead of
                // retrying again.
                if (SoporteOtroHilo)
                    Application.Current.Dispatcher.Invoke(() =>
                        Aviso(Mensaje, Titulo, Animacion, false, false));
                else
                    MessageBox.Show(Mensaje, Titulo, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// The first occurrence of an error shows the ErrorSinInformar style. The same text
        /// arriving again right after gets the Error style, which adds the report button.
        /// </summary>
        string LasterrorMessage = string.Empty;

        /// <summary>
        /// Lanza un message box con el mensaje de error y, si se confirma, cierra la aplicación
        /// </summary>
        /// <returns></returns>
        public async void NotificaError(Exception ex)
        {
            string errorMessage = ExceptionToString(ex);
            // The last error text is updated only after the dialog closes.
            MessageDialogResult Respuesta = await Pregunta(errorMessage, (LasterrorMessage == errorMessage) ? TiposPregunta.Error : TiposPregunta.ErrorSinInformar, "Incidencia", Animaciones.Entrada, false);
            LasterrorMessage = errorMessage;

            // Negative is the "Cerrar VelneMex" button, and it closes the application only after a
            // further Yes/No confirmation. FirstAuxiliary is the report button, which opens
            // PreEmisor with the exception.
            if (Respuesta == MessageDialogResult.Negative)
                if (await Pregunta("\n\nAtención: Posiblemente los datos en esta pantalla no serán guardados.", TiposPregunta.SiNo, "¿Desea cerrar VelneMex?", Animaciones.No) == MessageDialogResult.Affirmative)
                    App.CerrarAplicacion();
            if (Respuesta == MessageDialogResult.FirstAuxiliary)
                PreEmisor.Abre("Cli", null, null, ex);

        }


        #region Preguntas
        public async Task<MessageDialogResult> Pregunta(string Mensaje, TiposPregunta TipoPregunta = TiposPregunta.AceptarCancelar, string Titulo = null, Animaciones Animacion = Animaciones.Si, bool Traducir = true, bool SoporteOtroHilo = true)
        {
            Mensaje = Mensaje.Replace("\\n", "\n");
            if (Titulo == null)
                Titulo = TituloDefecto;
            if (Traducir)
                Mensaje = ParamMensaje(Mensaje, Traducir);
            try
            {
                MainWindow.Current.UpdateLayout();
                // Without a matching case the dialog keeps two buttons and the library's default
                // captions.
                MessageDialogStyle MDStyle = MessageDialogStyle.AffirmativeAndNegative;
                MetroDialogSettings settings = new MetroDialogSettings()
                {
                    AnimateShow = Animacion == Animaciones.Si || Animacion == Animaciones.Entrada,
                    AnimateHide = Animacion == Animaciones.Si || Animacion == Animaciones.Salida
                };

                switch (TipoPregunta)
                {
                    case TiposPregunta.Aceptar:
                        settings.AffirmativeButtonText = "Aceptar";
                        MDStyle = MessageDialogStyle.Affirmative;
                        break;
                    case TiposPregunta.AceptarCancelar:
                        settings.AffirmativeButtonText = "Aceptar";
                        settings.NegativeButtonText = "Cancelar";
                        break;
                    case TiposPregunta.SiNo:
                        settings.AffirmativeButtonText = "Si";
                        settings.NegativeButtonText = "No";
                        break;
                    // In the error styles the focus starts on the Negative ("Cerrar VelneMex")
                    // button.
                    case TiposPregunta.ErrorSinInformar:
                        settings.AffirmativeButtonText = " Continuar ";
                        settings.NegativeButtonText = " Cerrar VelneMex ";
                        settings.DefaultButtonFocus = MessageDialogResult.Negative;
                        break;

                    case TiposPregunta.SiNoCancelar:
                        settings.AffirmativeButtonText = "Si";
                        settings.NegativeButtonText = "No";
                        settings.FirstAuxiliaryButtonText = "Cancelar";
                        MDStyle = MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;
                        break;
                    case TiposPregunta.Error:
                        settings.AffirmativeButtonText = " Continuar ";
                        settings.NegativeButtonText = " Cerrar VelneMex ";
                        settings.FirstAuxiliaryButtonText = " Informar de la incidencia ";
                        settings.DefaultButtonFocus = MessageDialogResult.Negative;
                        MDStyle = MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;
                        break;
                    // Here Affirmative means closing, the reverse of the error styles, and focus
                    // starts on "Continuar".
                    case TiposPregunta.Cerrar:
                        settings.AffirmativeButtonText = " Cerrar VelneMex ";
                        settings.NegativeButtonText = " Continuar ";
                        settings.DefaultButtonFocus = MessageDialogResult.Negative;
                        break;
                }


                var v = Modal.CurrentModal is object ? Modal.CurrentModal : (MetroWindow)MainWindow.Current;
                if (Impresion.PreImpresion.Current is object)
                    Impresion.PreImpresion.Current.PanelFastReport.Visibility = Visibility.Collapsed;

                var Respuesta = await DialogManager.ShowMessageAsync(v, Base.Traductor.Traduce(Titulo), Mensaje, MDStyle, settings);

                if (Impresion.PreImpresion.Current is object)
                    Impresion.PreImpresion.Current.PanelFastReport.Visibility = Visibility.Visible;
                return Respuesta;

            }
            catch
            {
                if (SoporteOtroHilo)
                {
                    // On the UI thread the call simply recurses. From another thread,
                    // Dispatcher.Invoke with an async lambda returns at its first await, so the
                    // thread polls FinHilo every 100 ms until the answer is set. Affirmative is
                    // only an initial value.
                    if (Application.Current.Dispatcher.CheckAccess())
                        return await Pregunta(Mensaje, TipoPregunta, Titulo, Animacion, false, false);
                    var Respuesta = MessageDialogResult.Affirmative;
                    bool FinHilo = false;
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        Respuesta = await Pregunta(Mensaje, TipoPregunta, Titulo, Animacion, false, false);
                        FinHilo = true;
                    });
                    while (!FinHilo)
                        Thread.Sleep(100);
                    return Respuesta;
                }
                // The last fallback is a Yes/No MessageBox whatever TipoPregunta asked for. Yes
                // maps to Affirmative and any other result to Negative.
                return MessageBox.Show(Mensaje, Titulo, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes ? MessageDialogResult.Affirmative : MessageDialogResult.Negative;
            }
        }
        #endregion
        #endregion


        #region Toast
        /// <summary>
        /// Advertencia maps to a warning toast. Any ToastTipos value other than the four checked
        /// shows nothing. If the notifier throws, the text is shown as a modal notice through
        /// Aviso, whose task is not awaited.
        /// </summary>
        private void ToastToaster(string Mensaje, ToastTipos ToastTipo = ToastTipos.Info)
        {
            try
            {
                if (ToastTipo == ToastTipos.Info)
                    _notifier.ShowInformation(Mensaje);
                else if (ToastTipo == ToastTipos.Success)
                    _notifier.ShowSuccess(Mensaje);
                else if (ToastTipo == ToastTipos.Advertencia)
                    _notifier.ShowWarning(Mensaje);
                else if (ToastTipo == ToastTipos.Error)
                    _notifier.ShowError(Mensaje);
            }
            catch
            {
                Aviso(Mensaje);
            }
        }

        #endregion



        /// <summary>
        /// Each Alertas instance builds its own notifier in the constructor.
        /// </summary>
        private readonly Notifier _notifier;
    }
}
