/*
 * A borderless MetroWindow base for dialogs that keeps a static chain of open modals, paints a
 * dimmed copy of the main window's background image, scales its first panel by the owner's slider,
 * and blurs the owner while shown through Abre. Each constructor pushes itself as CurrentModal
 * while remembering the previous one, and Closing pops back to it.
 */
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace VelneMex.Controles
{
    public class Modal : MetroWindow
    {
        static Modal _CurrentModal;

        public static Modal CurrentModal
        {
            get { return _CurrentModal; }
            set { _CurrentModal = value; }
        }

        protected Panel MainPanel;

        readonly Modal OldModal;
        public Modal()
        {
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            OldModal = _CurrentModal;
            _CurrentModal = this;
            Loaded += Modal_Loaded;
            Closing += delegate (object b, CancelEventArgs c)
            {
                _CurrentModal = OldModal;
            };

            ShowCloseButton = false;
            ShowTitleBar = false;
            WindowTransitionsEnabled = false;
        }

        private void Modal_Loaded(object sender, RoutedEventArgs e)
        {
            ImageBrush Imagen = new ImageBrush(MainWindow.Current.FondoImagen.ImageSource)
            {
                Opacity = 0.6,
                Stretch = Stretch.UniformToFill
            };
            this.Background = Imagen;
            MainPanel = Base.GetLogicalChildCollection<Panel>(this)[0];
            double S = 10;
            if (this.Owner is MainWindow)
            {
                S = ((MainWindow)this.Owner).ScaleSlider.Value;
            }
            // The slider value is divided by 10, so a value of 10 means no scaling. Without a
            // MainWindow owner, S stays at 10 and becomes 1.
            S = S / 10;

            ScaleTransform T = new ScaleTransform(S, S);
            // The window shifts by half its growth so its centre stays put. For example, with S at
            // 1.2 and Width at 400, Left moves 40 to the left and Width becomes 480.
            this.Left -= ((this.Width * S - this.Width) / 2);
            this.Top -= ((this.Height * S - this.Height) / 2);
            this.Width *= S;
            this.Height *= S;
            MainPanel.LayoutTransform = T;
        }

        public bool? Abre(Window mWindow = null)
        {
            // Owner is set before ShowDialog so that CenterOwner and the owner check in
            // Modal_Loaded can use it. The blur is removed only after ShowDialog returns, which
            // happens once the dialog closes.
            if (mWindow == null) mWindow = MainWindow.Current;
            this.Owner = mWindow;
            AplicarEfecto(mWindow);
            var Ret = this.ShowDialog();
            QuitarEfecto(mWindow);
            return Ret;
        }

        private void AplicarEfecto(Window win)
        {
            BlurEffect myBlurEffect = new BlurEffect();
            myBlurEffect.Radius = 10;
            win.Effect = myBlurEffect;
        }

        private void QuitarEfecto(Window win)
        {
            win.Effect = null;
        }
    }
}
