/*
 * Hosts any BaseControlModal inside a modal window. The first Abre overload builds the accept and
 * cancel buttons on the button bar, wired to the hosted control's handlers, and passes them to the
 * second overload. That overload sizes the window, adds optional filter and new buttons,
 * translates the title, puts the control in the work panel and opens the window through the Modal
 * overload that takes the owner window. The title's back click later uses the stored control and
 * cancel button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para BaseModal.xaml
    /// </summary>
    public partial class BaseModal : Modal
    {

        public Button BtnAceptar;
        public Button BtnCancelar;
        public Button BtnBuscar;
        public Button BtnNuevo;
        public Button BtnImprimir;
        public Button BtnEditar;
        public BaseControlModal mBaseControlModal;
        public EventHandler Title_Click;

        public BaseModal()
        {
            InitializeComponent();
            Loaded += BaseModal_Loaded;
            Unloaded += BaseModal_Unloaded;
        }

        /// <summary>
        /// Showing the photo also gives the button bar a right margin of 125, so the buttons stay
        /// clear of it.
        /// </summary>
        public bool ConFoto
        {
            get
            {
                return Foto.Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    Foto.Visibility = Visibility.Visible;
                    Botonera.Margin = new Thickness(0, 0, 125, 0);
                }
                else
                {
                    Foto.Visibility = Visibility.Collapsed;
                    Botonera.Margin = new Thickness(0);
                }

            }
        }

        private void BaseModal_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only the work panel's margin is cleared; the window's other spacing is left as it is.
        /// </summary>
        public void SinBordes()
        {
            PanelTrabajo.Margin = new Thickness(0);
        }

        private void BaseModal_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public bool? Abre(string Titulo, BaseControlModal mBaseControlModal, Window mWindow = null
                         , string LabelAceptar = "Aceptar", string LabelCancelar = "Cancelar", PackIconMaterialKind IconoAceptar = PackIconMaterialKind.ContentSaveOutline, PackIconMaterialKind IconoCancelar = PackIconMaterialKind.CloseCircleOutline
                         , bool ConBtnBuscar = false, bool ConBtnNuevo = false, bool Maximizado = false)
        {

            BtnAceptar = Botonera.AddBoton(LabelAceptar, IconoAceptar, mBaseControlModal.Aceptar_Click, Defecto: true);
            BtnCancelar = Botonera.AddBoton(LabelCancelar, IconoCancelar, mBaseControlModal.Cancelar_Click, DefectoCancelado: true);

            return Abre(Titulo, mBaseControlModal, mWindow, BtnAceptar, BtnCancelar, ConBtnBuscar, ConBtnNuevo, Maximizado);
        }




        public bool? Abre(string Titulo, BaseControlModal mBaseControlModal, Window mWindow, Button BtnAceptar, Button BtnCancelar, bool ConBtnBuscar = false, bool ConBtnNuevo = false, bool Maximizado = false)
        {
            // An explicit control width becomes the window width plus 25 for chrome, for example
            // 600 gives 625. The control is then reset to NaN so it stretches to fill the panel;
            // height works the same way with 80 added.
            if (!double.IsNaN(mBaseControlModal.Width))
            {
                Width = mBaseControlModal.Width + 25;
                mBaseControlModal.Width = Double.NaN;
            }

            if (!double.IsNaN(mBaseControlModal.Height))
            {
                Height = mBaseControlModal.Height + 80;
                mBaseControlModal.Height = Double.NaN;
            }

            // The divisor is the main window's scale slider value over 10, plus 0.03 for width and
            // 0.05 for height. A slider at 10 on a 1920x1080 window gives about 1864 by 1029.
            if (Maximizado)
            {
                double Ajustevirtual = 1;

                Ajustevirtual = MainWindow.Current.ScaleSlider.Value / 10;
                Ajustevirtual += 0.03;

                this.Width = MainWindow.Current.ActualWidth / Ajustevirtual;
                Ajustevirtual += 0.02;

                this.Height = MainWindow.Current.ActualHeight / Ajustevirtual;


            }

            // Kept so TitleVolver_Click can call the hosted control's cancel handler.
            this.mBaseControlModal = mBaseControlModal;

            if (ConBtnBuscar)
            {
                BtnBuscar = Botonera.AddBoton("Filtrar", PackIconModernKind.Magnify, mBaseControlModal.Buscar_Click, Defecto: true);
            }
            if (ConBtnNuevo)
            {
                BtnBuscar = Botonera.AddBoton("Nuevo", PackIconModernKind.Add, mBaseControlModal.Nuevo_Click, Defecto: true);
            }
            this.BtnAceptar = BtnAceptar;
            this.BtnCancelar = BtnCancelar;

            LabelTitulo.Text = Base.Traductor.Traduce(Titulo);



            // The panel is cleared first so it only ever holds the control being opened.
            PanelTrabajo.Children.Clear();
            PanelTrabajo.Children.Add(mBaseControlModal);
            return Abre(mWindow);

        }



        /// <summary>
        /// A handler set on Title_Click takes over completely. Otherwise the click cancels, but
        /// only while the cancel button exists, is enabled and is visible, with null sender and
        /// arguments.
        /// </summary>
        private void TitleVolver_Click(object sender, RoutedEventArgs e)
        {
            if (Title_Click != null)
            {
                Title_Click(sender, e);
            }
            else if (BtnCancelar != null && BtnCancelar.IsEnabled && BtnCancelar.Visibility == Visibility.Visible)
            {
                mBaseControlModal.Cancelar_Click(null, null);
            }
        }
    }
}
