// Stand-in for MahApps.Metro.Controls.MetroWindow: a plain Window that shows its right window commands above the content and its flyouts over it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));
        public static readonly DependencyProperty FlyoutsProperty =
            DependencyProperty.Register(nameof(Flyouts), typeof(FlyoutsControl), typeof(MetroWindow));

        public WindowCommands RightWindowCommands
        {
            get => (WindowCommands)GetValue(RightWindowCommandsProperty);
            set => SetValue(RightWindowCommandsProperty, value);
        }

        public FlyoutsControl Flyouts
        {
            get => (FlyoutsControl)GetValue(FlyoutsProperty);
            set => SetValue(FlyoutsProperty, value);
        }

        public MetroDialogSettings MetroDialogOptions { get; } = new MetroDialogSettings();
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowTitleBar { get; set; } = true;
        public bool WindowTransitionsEnabled { get; set; } = true;

        public MetroWindow()
        {
            var commands = Templates.Bound<ContentPresenter>(ContentPresenter.ContentProperty, nameof(RightWindowCommands));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            var content = Templates.Make<ContentPresenter>();
            var flyouts = Templates.Bound<ContentPresenter>(ContentPresenter.ContentProperty, nameof(Flyouts));
            var body = Templates.Make<AdornerDecorator>(Templates.Make<Grid>(content, flyouts));
            Template = Templates.Of<MetroWindow>(Templates.Border(Templates.Make<DockPanel>(commands, body)));
        }
    }

    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }

    public class FlyoutsControl : ItemsControl
    {
        public FlyoutsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
        }
    }

    public enum Position
    {
        Right
    }

    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(Position), typeof(Flyout),
                new PropertyMetadata(Position.Right, (d, e) => ((Flyout)d).HorizontalAlignment = HorizontalAlignment.Right));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Position Position
        {
            get => (Position)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Right;
            Background = SystemColors.WindowBrush;
            BorderBrush = SystemColors.ActiveBorderBrush;
            BorderThickness = new Thickness(1, 0, 0, 0);
            var header = Templates.Make<ContentPresenter>();
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.SetValue(MarginProperty, new Thickness(10));
            Template = Templates.Of<Flyout>(Templates.Border(Templates.Make<DockPanel>(header, Templates.Make<ContentPresenter>())));
        }
    }

    public class MetroContentControl : ContentControl
    {
    }

    public class MetroAnimatedSingleRowTabControl : TabControl
    {
    }
}
