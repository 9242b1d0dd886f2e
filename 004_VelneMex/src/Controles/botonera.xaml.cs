using MahApps.Metro.IconPacks;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelneMex.Controles
{
    /// <summary>
    /// Lógica de interacción para Botonera.xaml
    /// </summary>
    public partial class Botonera : UserControl
    {
        /// <summary>
        /// Tipos de botonera, normal o miniaturas
        /// </summary>
        public enum BotoneraTipos { Normal, Mini }
        /// <summary>
        /// Backing field for BotoneraTipo. The constructor sets it directly, so the setter's size
        /// changes run only when a caller assigns BotoneraTipo.
        /// </summary>
        private BotoneraTipos _BotoneraTipo;

        /// <summary>
        /// Tipo de botonera que podemos modificar 
        /// </summary>
        public BotoneraTipos BotoneraTipo
        {
            get
            {
                return _BotoneraTipo;
            }
            set
            {
                _BotoneraTipo = value;
                // Sizes are read only when a button is created, so the type must be set before any
                // AddBoton call. Buttons that already exist keep their old size.
                if (value == BotoneraTipos.Normal)
                {
                    // Normal layout: a 48 px round button with a 20 px icon, and the caption
                    // stacked underneath.
                    TamBoton = 48;
                    TamIcono = 20;
                    OrientationPanel = Orientation.Vertical;
                    MargeTexto = 4;
                }
                else
                {
                    // Mini layout: a 24 px button with a 12 px icon, and the caption beside it on
                    // the same row. The arrow margins are tightened so they line up with the
                    // shorter row.
                    TamBoton = 24;
                    TamIcono = 12;
                    OrientationPanel = Orientation.Horizontal;
                    MargeTexto = 0;
                    // Modificamos las flechas izquierda y derecha
                    BtnIzq.Margin = new Thickness(0, 5, 0, 5);
                    BtnDrc.Margin = new Thickness(0, 5, 0, 5);
                    ((StackPanel)BtnIzq.Parent).Margin = new Thickness(0);
                    ((StackPanel)BtnDrc.Parent).Margin = new Thickness(0);
                }
                // The arrows always take the button height so they match the row in both layouts.
                BtnIzq.Height = TamBoton;
                BtnDrc.Height = TamBoton;
            }
        }

        /// <summary>
        /// Tamaño del botón
        /// </summary>
        int TamBoton = 48;
        /// <summary>
        /// Tamaño del icono
        /// </summary>
        int TamIcono = 20;
        /// <summary>
        /// Orintación del panel principal
        /// </summary>
        Orientation OrientationPanel = Orientation.Vertical;
        /// <summary>
        /// Espacio para los botones por la izquierda, en el caso de que queramos que
        /// el texto de los botones mini no se pegue al borde
        /// </summary>
        int MargeTexto = 4;
        /// <summary>
        /// Lista de botones
        /// </summary>
        public List<StackPanel> Botones = new List<StackPanel>();
        /// <summary>
        /// Alineamiento horizontal de la botonera
        /// </summary>
        public HorizontalAlignment AlineamientoBotonera
        {
            get
            {
                // Aligns the inner button panel inside the scroll viewer, not the whole control.
                return MainPanel.HorizontalAlignment;
            }
            set
            {
                MainPanel.HorizontalAlignment = value;
            }
        }
        /// <summary>
        /// "V" coloca los botones uno debajo de otro (con desplazamiento vertical); cualquier otro valor, en fila
        /// </summary>
        public string Orientacion
        {
            get { return MainPanel.Orientation == Orientation.Vertical ? "V" : "H"; }
            set
            {
                bool Vertical = value == "V";
                MainPanel.Orientation = Vertical ? Orientation.Vertical : Orientation.Horizontal;
                mScrollViewer.HorizontalScrollBarVisibility = Vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
                mScrollViewer.VerticalScrollBarVisibility = Vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            }
        }
        /// <summary>
        /// Los botones se apilan pegados al borde inferior de la botonera
        /// </summary>
        public bool ModoAbajo
        {
            get { return MainPanel.VerticalAlignment == VerticalAlignment.Bottom; }
            set { MainPanel.VerticalAlignment = value ? VerticalAlignment.Bottom : VerticalAlignment.Top; }
        }
        /// <summary>
        /// Margen de los botones
        /// </summary>
        public Thickness MargenBotones = new Thickness(0);

        /// <summary>
        /// Construimos la botonera
        /// </summary>
        public Botonera()
        {
            // InitializeComponent must run first, because Clear and the arrow settings use the
            // named XAML elements.
            InitializeComponent();
            // Tipo de botonera inicial
            _BotoneraTipo = BotoneraTipos.Normal;
            // Clear is skipped in the designer so the panel keeps any design-time content.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                Clear();
            }
            // Botones de flecha izquierda y derecha
            BtnIzq.Visibility = Visibility.Collapsed;
            // Both arrows start hidden. ScrollViewer_SizeChanged shows them later only if the
            // buttons overflow.
            BtnDrc.Visibility = Visibility.Collapsed;
            // El evento al cargar el componente envía una orden para quese ejecute el evento SizeChanged del
            // ScrollViewer cuando ya estén cargados todos los botones, y así poder ver si hay un scroll debido a 
            // que no caben todos los botones para mostrar las flechas
            Loaded += (b, c) =>
            {
                // The check is delayed by 100 ms on another path so it runs after the buttons have
                // been measured. Run directly from Loaded, the widths may not be final yet.
                Base.LanzaEnOtroHilo(100, (d, e) =>
                {
                    ScrollViewer_SizeChanged(null, null);
                });
            };
        }

        #region "Añadir botones"

        /// <summary>
        /// Limpiar botonera
        /// </summary>
        public void Clear()
        {
            // Eliminación de todos los hijos
            MainPanel.Children.Clear();
            // A new list is assigned rather than cleared, so a list a caller obtained earlier
            // keeps the old panels.
            Botones = new List<StackPanel>();
        }

        /// <summary>Título de la botonera (texto sin botón).</summary>
        public Button AddBoton(string Nombre) => AddBoton(Nombre, (FrameworkElement)null);

        /// <summary>
        /// Añadir botón a la botonera usando iconos Material
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconMaterialKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            // Every icon-pack overload only wraps the Kind in its icon control and passes it to
            // the FrameworkElement overload. All the layout rules live there.
            PackIconMaterial mPackIcon = new PackIconMaterial { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos Unicons
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconUniconsKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconUnicons mPackIcon = new PackIconUnicons { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos FontAwesome
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconFontAwesomeKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconFontAwesome mPackIcon = new PackIconFontAwesome { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos Octicons
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconOcticonsKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconOcticons mPackIcon = new PackIconOcticons { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos PackIconModern
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconModernKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconModern mPackIcon = new PackIconModern { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos PackEntypo
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconEntypoKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconEntypo mPackIcon = new PackIconEntypo { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos MaterialDesign
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconMaterialDesignKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconMaterialDesign mPackIcon = new PackIconMaterialDesign { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos SimpleIcons
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Kind">Tipo de PackIcon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, PackIconSimpleIconsKind Kind, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            PackIconSimpleIcons mPackIcon = new PackIconSimpleIcons { Kind = Kind };
            return AddBoton(Nombre, mPackIcon, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera usando iconos de la carpeta Assets/Iconos
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="Icono">Nombre del icono, y si está en formato dark o light</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBotonImage(string Nombre, string Icono, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            Image mImagen = new Image();
            string CarpetaTema = string.Empty;
            // In the dark theme the image is loaded from the Invertido subfolder. The same file
            // name must therefore exist in both folders.
            if (!MainWindow.Current.TemaClaro)
            {
                CarpetaTema = "Invertido/";
            }
            // For example, Icono "guardar.png" in the dark theme becomes
            // "/Assets/Iconos/Invertido/guardar.png".
            string Ruta = "/Assets/Iconos/" + CarpetaTema + Icono;
            mImagen.Source = FunImage.LoadBitmapFromResource(Ruta);
            return AddBoton(Nombre, mImagen, EventoClick, Defecto, DefectoCancelado, Leyenda);
        }

        /// <summary>
        /// Añadir botón a la botonera
        /// </summary>
        /// <param name="Nombre">Nombre del botón</param>
        /// <param name="PackIcon">PackiIon</param>
        /// <param name="EventoClick">Evento Click o DoubleClick del botón</param>
        /// <param name="Defecto">Es el Enter (opcional)</param>
        /// <param name="DefectoCancelado">Es el Esc (opcional)</param>
        /// <param name="Leyenda">Como leyenda del panel o etiqueta de cada campo o como botón independiente (opcional)</param>
        /// <returns>Devuelve el botón creado o null</returns>
        public Button AddBoton(string Nombre, FrameworkElement PackIcon, RoutedEventHandler EventoClick = null, bool Defecto = false, bool DefectoCancelado = false, bool Leyenda = false)
        {
            // The caption is translated before it is split into lines. A translation may therefore
            // add line breaks or '|' characters, and these do split it.
            Nombre = Base.Traductor.Traduce(Nombre);
            // StackPanel
            StackPanel mStackPanel = new StackPanel { Orientation = OrientationPanel };
            // Botón
            Button mButton = new Button
            {
                Width = TamBoton,
                Height = TamBoton,
                Margin = new Thickness(4),
                Style = (Style)FindResource("MahApps.Styles.Button.Circle")
            };
            // Evento
            if (EventoClick != null)
            {
                // The button is disabled while the handler runs, and for at least 200 ms from the
                // click, to swallow repeated clicks. The wait is awaited, so the window keeps
                // responding during it.
                mButton.Click += async (sender, e) =>
                {
                    // Evitamos la doble pulsación
                    ((Button)sender).IsEnabled = false;
                    // The 200 ms is counted from the click. A handler that takes longer than that
                    // re-enables the button as soon as it returns.
                    DateTime Ahora = DateTime.Now;
                    try
                    {
                        // Ejecutamos el evento
                        EventoClick(sender, e);
                    }
                    finally 
                    {
                        // Esperamos un tiempo mínimo antes de volver a activar el botón
                        while (DateTime.Now - Ahora < TimeSpan.FromMilliseconds(200))
                        {
                            // Polls every 50 ms, so the real wait can overshoot 200 ms by up to
                            // about 50 ms.
                            await System.Threading.Tasks.Task.Delay(50);
                        }
                        // Activamos el control
                        if (sender != null)
                        {
                            ((Button)sender).IsEnabled = true;
                        }
                    }
                };
            }
            // IsDefault and IsCancel make Enter and Esc trigger this button. Only one button per
            // window should usually hold each.
            mButton.IsDefault = Defecto;
            mButton.IsCancel = DefectoCancelado;
            // MargenBotones is read here, so changing it affects only buttons added afterwards.
            mStackPanel.Margin = MargenBotones;
            // Añadimos el botón    
            if (PackIcon != null && !Leyenda)
            {
                // In Leyenda mode the button is never added to the panel. The icon is shown in its
                // place, and the click reaches the handler only through the panel's MouseDown.
                mStackPanel.Children.Add(mButton);
            }
            if (PackIcon != null)
            {
                // Icons are forced to TamIcono, for example 20 × 20 in Normal mode.
                PackIcon.Width = TamIcono;
                PackIcon.Height = TamIcono;
                if (PackIcon is Image)
                {
                    // Images get about 30% more size to make up for their inner padding. For
                    // example, 20 + 20 / 3.3 ≈ 26.06 px.
                    PackIcon.Width += PackIcon.Width / 3.3;
                    PackIcon.Height += PackIcon.Height / 3.3;
                }
                if (!Leyenda)
                {
                    mButton.Content = PackIcon;
                }
                else
                {
                    // Si es leyenda lo ponemos como un botón más
                    PackIcon.Margin = mButton.Margin;
                    // A legend icon takes the full button size (48, or 24 in Mini mode) so it
                    // lines up with the real buttons.
                    PackIcon.Width = TamBoton;
                    PackIcon.Height = TamBoton;
                    PackIcon.HorizontalAlignment = HorizontalAlignment.Center;
                    PackIcon.VerticalAlignment = VerticalAlignment.Center;
                    Control mControl = PackIcon as Control;
                    if (mControl != null)
                    {
                        mControl.Background = !MainWindow.Current.TemaClaro ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
                        // The padding centres the icon inside the button-sized box. For example,
                        // (48 − 20) / 2 = 14 px, or (24 − 12) / 2 = 6 px in Mini mode.
                        mControl.Padding = new Thickness((TamBoton - TamIcono) / 2);
                        mControl.HorizontalContentAlignment = HorizontalAlignment.Center;
                    }
                    mStackPanel.Children.Add(PackIcon);
                }
                // Clicking anywhere on the panel, including the caption, fires the same handler.
                // This bypasses the double-click guard on the button itself.
                mStackPanel.MouseDown += (sender, e) =>
                {
                    StackPanel mSender = sender as StackPanel;
                    // If the first child is disabled the click is ignored. In normal mode that
                    // child is the button, so a disabled button also blocks clicks on its caption.
                    if (mSender != null && mSender.Children.Count > 0 && !mSender.Children[0].IsEnabled) return;
                    // Pulsar sobre el panel equivale a pulsar el botón
                    if (mSender.IsEnabled && e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1 && EventoClick != null)
                    {
                        // The handler receives the button as sender, even in Leyenda mode where
                        // the button is not on screen.
                        EventoClick(mButton, new RoutedEventArgs());
                    }
                };
            }
            // Etiqueta
            string[] TXTs = Nombre.Split(new string[] { Environment.NewLine, "\n", "|" }, StringSplitOptions.RemoveEmptyEntries);
            // Each line of the caption becomes its own Label, so "Nuevo|cliente" shows on two
            // lines.
            foreach (string txt in TXTs)
            {
                Label mLabel = new Label
                {
                    Content = txt,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0)
                };
                // Without an icon the text is a bold title added straight to the main panel. The
                // method returns after the first line, so only that line is shown, the panel is
                // not added and Botones is not updated.
                if (PackIcon == null)
                {
                    // Si no hay PackIcon, es un título y lo ponemos en negrita
                    mLabel.SetValue(Label.FontWeightProperty, FontWeights.Bold);
                    mLabel.VerticalAlignment = VerticalAlignment.Center;
                    MainPanel.Children.Add(mLabel);
                    return null;
                }
                int MargenArriba = 0;
                // With several lines, each label is pulled up 4 px so the lines fit under the 48
                // px button.
                if (TXTs.Length > 1)
                {
                    // Si hay un retorno modificamos ligeramente
                    MargenArriba = -4;
                }
                // MargeTexto is 4 in Normal mode and 0 in Mini mode.
                mLabel.Margin = new Thickness(MargeTexto, MargenArriba, 4, 0);
                // Activamos y desactivamos la etiqueta a la vez que el botón
                mButton.IsEnabledChanged += (b, c) =>
                {
                    // The label follows the button's enabled state, so the caption greys out
                    // during the click guard.
                    mLabel.IsEnabled = mButton.IsEnabled;
                };
                // Mostramos y ocultamos la etiqueta a la vez que el botón
                mButton.IsVisibleChanged += (b, c) =>
                {
                    // IsVisibleChanged copies the button's own Visibility value. Hidden and
                    // Collapsed are mirrored as they are set.
                    mLabel.Visibility = mButton.Visibility;
                };
                mStackPanel.Children.Add(mLabel);
            }
            // Only panels that hold an icon reach this point. These are the entries Botones holds.
            MainPanel.Children.Add(mStackPanel);
            Botones.Add(mStackPanel);
            // Returns the button even in Leyenda mode, where it is not on screen. It can still be
            // used to enable the label or to rename.
            return mButton;
        }

        /// <summary>
        /// Cambia el nombre del botón indicado
        /// </summary>
        /// <param name="boton">Componente botón</param>
        /// <param name="nuevoNombre">Nuevo nombre del botón</param>
        public void CambiarNombreBoton(Button boton, string nuevoNombre)
        {
            // The new name is translated like the one given at creation. It is set whole, without
            // splitting into lines.
            string Traduccion = Base.Traductor.Traduce(nuevoNombre);
            // The parent is checked for a StackPanel holding labels. Otherwise the translated
            // text replaces the whole content, including any icon.
            StackPanel mStackPanel = boton.Parent as StackPanel;
            if (mStackPanel != null)
            {
                foreach (object mObject in mStackPanel.Children)
                {
                    Label mLabel = mObject as Label;
                    if (mLabel != null)
                    {
                        mLabel.Content = Traduccion;
                        // Sólo cambiamos la primera etiqueta que haya
                        break;
                    }
                }
            }
            else
            {
                boton.Content = Traduccion;
            }
    }

    #endregion

        /// <summary>
        /// Función que añade un control a la botonera
        /// </summary>
        /// <param name="Elemento">Control</param>
        public void AddChildren(UIElement Elemento)
        {
            // Added straight to MainPanel and not to Botones, so it is not treated as a button.
            MainPanel.Children.Add(Elemento);
        }

        private void ScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // An inner panel wider than the viewer is taken to mean the buttons overflow. The left
            // arrow handler is reused to scroll back to the start and show only the right arrow.
            if (MainPanel.ActualWidth > mScrollViewer.ActualWidth)
            {
                // Si hay salto de scroll, hay que mostrar las fechas de derecha e izquierda
                BtnIzq_MouseDown(null, null);
                // The method returns early so the arrows are not hidden again below.
                return;
            }
            // Si no, las ocultamos
            BtnIzq.Visibility = Visibility.Collapsed;
            BtnDrc.Visibility = Visibility.Collapsed;
        }

        private void BtnDrc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 3000 is only a large offset. The ScrollViewer clamps it to the maximum, which
            // reaches the end of any content whose overflow is narrower than that.
            mScrollViewer.ScrollToHorizontalOffset(3000);
            // Only two positions exist, start and end, so exactly one arrow is shown at a time.
            BtnIzq.Visibility = Visibility.Visible;
            BtnDrc.Visibility = Visibility.Collapsed;
        }

        private void BtnIzq_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Returns to the start, and only the right arrow is offered.
            mScrollViewer.ScrollToHorizontalOffset(0);
            BtnIzq.Visibility = Visibility.Collapsed;
            BtnDrc.Visibility = Visibility.Visible;
        }
    }
}
