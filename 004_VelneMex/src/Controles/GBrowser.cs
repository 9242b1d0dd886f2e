/*
 * Chromium browser control that stays faded until a page finishes loading, scales itself against
 * the main window's Escala and passes the theme and scale to each page in the query string.
 * Loading, resizing and CargarUrl share LastUrl and Opacity: Opacity 1 marks a finished load, and
 * only then does a resize reload the last URL.
 */
using System.Windows;
using System.Windows.Media;
using CefSharp;
using CefSharp.Wpf;

namespace VelneMex.Controles {
    class GBrowser : ChromiumWebBrowser {
        #region Variables
        /// <summary>
        /// Holds the URL as passed to CargarUrl, without the added query parameters, so a reload
        /// does not repeat them.
        /// </summary>
        string LastUrl = string.Empty;
        #endregion

        #region Constructores
        public GBrowser() : base() {
            Loaded += GBrowser_Loaded;
            Opacity = 0.10;
        }
        #endregion

        #region Eventos


        private void GBrowser_Loaded(object sender, RoutedEventArgs e) {
            try {
                // Handlers are attached only once CefSharp is ready; the direct call applies the
                // scale at load time.
                if (MainWindow.CefSharpInicializado) {
                    SizeChanged += GBrowser_SizeChanged;
                    WebBrowser.LoadingStateChanged += WebBrowser_LoadingStateChanged;
                    GBrowser_SizeChanged(null, null);
                } else {
                    Base.Alertas.Aviso("Por favor espere a que finalice el sincronizado de documentos para visualizar correctamente.");
                }
            } catch {
                Base.Alertas.Aviso("Error en la carga del componente GBrowser, abra y cierre Galibo. Si el problema persiste contacte con el soporte de VelneMex.");
            }
        }

        private void WebBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e) {
            if (e.IsLoading) {
                return;
            }
            _ = Base.LanzaEnUI((b, c) => { Opacity = 1; });
        }

        private void GBrowser_SizeChanged(object sender, SizeChangedEventArgs e) {
            // The layout is scaled by the inverse of Escala; for example, 1.25 gives 0.8.
            double Escala = 1 / MainWindow.Current.Escala;
            ScaleTransform ScaleFactor = new ScaleTransform(Escala, Escala);
            LayoutTransform = ScaleFactor;
            if (Opacity == 1 && LastUrl != string.Empty) {
                CargarUrl(LastUrl);
            }
        }

        #endregion

        #region Funciones
        public void CargarUrl(string Url) {
            Opacity = 0.25;
            // Parameters are appended with & when the URL already has a query, otherwise with ?.
            // For example, page?id=3 becomes page?id=3&Tema=Claro&ScaleFont=1.25.
            Load(Url + (Url.Contains("?") ? "&" : "?") + string.Format("Tema={0}&ScaleFont={1}", MainWindow.Current.TemaClaro ? "Claro" : "Oscuro", MainWindow.Current.Escala));
            LastUrl = Url;
        }
        #endregion
    }
}
