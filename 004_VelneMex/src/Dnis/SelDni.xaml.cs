/*
 * Shows a modal with one button for each document type, each showing the type name above an image
 * loaded from that type's resource. Abre creates the control and hosts it in a BaseModal titled
 * "Tipo de documento". The buttons are built when the control loads. Clicking a button starts the
 * camera capture for that type on another thread and then closes the modal through the base accept
 * handler.
 */
using VelneMex.Controles;
using VelneMex.Fotos;
using System;
using System.Windows;
using System.Windows.Controls;
using static VelneMex.Dnis.LectorDni;

namespace VelneMex.Dnis
{
    /// <summary>
    /// Lógica de interacción para SelDni.xaml
    /// </summary>
    public partial class SelDni : BaseControlModal
    {
        public SelDni()
        {
            InitializeComponent();
            Loaded += SelDni_Loaded;
        }        

        public static void Abre()
        {
            SelDni s = new SelDni();
            BaseModal b = new BaseModal();
            b.Abre("Tipo de documento", s);
        }

        private void SelDni_Loaded(object sender, RoutedEventArgs e)
        {
            // Enum.GetValues yields each value of Tipos once, so there is exactly one button per
            // type.
            foreach (Tipos Tipo in Enum.GetValues(typeof(Tipos)))
            {
                Button b = new Button();
                Image i = new Image();
                StackPanel s = new StackPanel()
                {
                    Orientation=Orientation.Vertical
                };                
                s.Children.Add(new Label()
                {
                    Content=Tipo.ToString(),
                    HorizontalContentAlignment=HorizontalAlignment.Center,
                    FontWeight=FontWeights.Bold,
                    FontSize=22
                });
                s.Children.Add(i);
                b.Content = s;
                b.Margin = new Thickness(5);

                i.Margin = new Thickness(5);
                i.MaxWidth = 350;
                i.Source = FunImage.LoadBitmapFromResource(LectorDni.GetRecurso(Tipo));
                MainPanel.Children.Add(b);
                // Since C# 5, the foreach variable is fresh on each pass, so each handler captures
                // its own Tipo.
                b.Click += (o, w) => {
                    Base.LanzaEnOtroHilo((d,y)=> {
                        FotoShowCamera.Abre(false, Tipo);
                    });
                    // The modal closes right away without waiting for the camera window started on
                    // the other thread.
                    base.Aceptar_Click(null, null);
                };
            }
        }

        public object Seleccion
        {
            get
            {
                return null;
            }
        }

        public override void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            base.Aceptar_Click(sender, e);
        }

        public override void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            base.Cancelar_Click(sender, e);
        }
    }
}
