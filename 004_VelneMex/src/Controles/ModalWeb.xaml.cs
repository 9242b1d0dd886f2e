/*
 * Modal dialog that shows a URL in an embedded Chromium browser inside a BaseModal. Abre builds
 * the control with the URL and optional hidden text and opens it. On Loaded, the frame is made
 * borderless, its cancel row is hidden, a save button is added for local file paths, and the
 * browser is created with right-click and Enter suppressed. The page loads once, on the browser's
 * first initialization change, and if hidden text was given, clicking the title copies it and
 * closes the dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp.Wpf;
using TorleLio;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;

namespace VelneMex.Controles {
    /// <summary>
    /// Lógica de interacción para ModalWeb.xaml
    /// </summary>
    public partial class ModalWeb : BaseControlModal {
        #region Variables
        /// <summary>
        /// Address to show; when it is a local file, also the source path for Guardar_Click.
        /// </summary>
        public string Url;
        /// <summary>
        /// Text shown and copied when the title is clicked; it is set only through Abre.
        /// </summary>
        string infoOculta;
        ChromiumWebBrowser mWebBrowser;
        /// <summary>
        /// Guards the single Load, since the initialization-changed event can fire more than once.
        /// </summary>
        bool WebIniciada;
        #endregion

        #region Constructores Etc
        public ModalWeb() {
            // CefSharp initialization is requested before the XAML is built. Loaded still checks
            // MainWindow.CefSharpInicializado and, if it is not ready, shows a notice without
            // adding a browser.
            MainWindow.InicializaCefSharp();
            InitializeComponent();
            Loaded += ModalWeb_Loaded;
        }

        public override void Dispose() {
            base.Dispose();
        }

        void HandleWebBrowserPreviewMouseRightButton(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Marking the right-button preview events as handled keeps them from reaching the
            // browser.
            e.Handled = true;
        }

        void ModalWeb_Loaded(object sender, RoutedEventArgs e) {
            BaseModal.SinBordes();
            ((StackPanel)BaseModal.BtnCancelar.Parent).Visibility = Visibility.Collapsed;
            if (FileLibrary.IsLocalFilePath(Url)) {
                // The save button is offered only for local file paths, the same check
                // Guardar_Click repeats.
                BaseModal.Botonera.AddBoton("Guardar|Fichero", PackIconFontAwesomeKind.FileDownloadSolid, Guardar_Click);
            }
            BaseModal.ConFoto = false;
            if (MainWindow.CefSharpInicializado) {
                WebIniciada = false;
                mWebBrowser = new ChromiumWebBrowser();
                mWebBrowser.IsBrowserInitializedChanged += MWebBrowser_IsBrowserInitializedChanged;
                mWebBrowser.PreviewMouseRightButtonDown += HandleWebBrowserPreviewMouseRightButton;
                mWebBrowser.PreviewMouseRightButtonUp += HandleWebBrowserPreviewMouseRightButton;
                mWebBrowser.PreviewKeyDown += mWebBrowser_PreviewKeyDown;
                mWebBrowser.TitleChanged += MWebBrowser_TitleChanged;
                // NaN width and height let the browser size itself to its container.
                mWebBrowser.Width = Double.NaN;
                mWebBrowser.Height = Double.NaN;
            } else {
                Base.Alertas.Aviso("Por favor espere a que finalice el sincronizado de documentos para visualizar correctamente.");
                return;
            }
            BorderWebBrowser.Children.Add(mWebBrowser);
            if (!string.IsNullOrEmpty(infoOculta)) {
                // The handler shows and copies infoOculta, then closes the dialog through
                // Cancelar_Click.
                BaseModal.Title_Click += (b, c) => {
                    Base.Alertas.Toast(infoOculta);
                    Clipboard.SetText(infoOculta);
                    Cancelar_Click(null, null);
                };
            }
        }

        private void mWebBrowser_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                // Enter is swallowed before the page receives it.
                e.Handled = true;
            }
        }

        void Guardar_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrEmpty(Url)) {
                return;
            }
            if (FileLibrary.IsLocalFilePath(Url)) {
                // The dialog filter is built from the file's extension. For example, report.pdf
                // gives ".pdf Files (*.pdf)|*.pdf", with report.pdf as the default name.
                SaveFileDialog saveFileDialog = new SaveFileDialog {
                    DefaultExt = Path.GetExtension(Url),
                    Filter = Path.GetExtension(Url) + " Files (*" + Path.GetExtension(Url) + ")|*" + Path.GetExtension(Url),
                    FileName = Path.GetFileName(Url)
                };
                if (saveFileDialog.ShowDialog() ?? false) {
                    try {
                        // The copy overwrites an existing target, and a failure is shown as an
                        // error toast instead of propagating.
                        File.Copy(Url, saveFileDialog.FileName, true);
                        Base.Alertas.Toast("Fichero guardado.", ToastTipos.Success);
                    } catch (Exception ex) {
                        Base.Alertas.Toast("Error al guardar: " + ex.Message, ToastTipos.Error);

                    }
                }
            } else {
                Base.Alertas.Toast("Ruta del fichero incorrecta.", ToastTipos.Error);
            }
        }

        void MWebBrowser_TitleChanged(object sender, DependencyPropertyChangedEventArgs e) {
        }

        private void MWebBrowser_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (WebIniciada) {
                return;
            }
            WebIniciada = true;
            // Loading waits for browser initialization and happens only on the first change.
            mWebBrowser.Load(Url);
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e) {
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e) {
            base.Cancelar_Click(sender, e);
        }

        public static void Abre(string Titulo, string Url, string InfoOculta = "") {
            ModalWeb cc = new ModalWeb { Url = Url, infoOculta = InfoOculta };
            BaseModal B = new BaseModal { ConFoto = false };
            B.Abre(Titulo, cc, null, "Aceptar", "Cancelar", PackIconMaterialKind.CheckBold, PackIconMaterialKind.Cancel, false, false, true);
        }
        #endregion
    }
}
