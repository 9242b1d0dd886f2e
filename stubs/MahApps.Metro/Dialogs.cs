// Stand-in for MahApps.Metro.Controls.Dialogs: message and progress dialogs shown as plain owned windows.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Canceled,
        Negative,
        Affirmative,
        FirstAuxiliary
    }

    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }

    public enum MetroDialogColorScheme
    {
        Theme
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public string FirstAuxiliaryButtonText { get; set; }
        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;
        public bool AnimateShow { get; set; } = true;
        public bool AnimateHide { get; set; } = true;
        public MetroDialogColorScheme ColorScheme { get; set; }
    }

    public static class DialogManager
    {
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            var result = MessageDialogResult.Canceled;
            var dialog = NewDialog(window, title, message, out var buttons);
            void Add(string text, MessageDialogResult r)
            {
                var b = new Button { Content = text, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0), IsDefault = r == settings.DefaultButtonFocus };
                b.Click += (s, e) => { result = r; dialog.Close(); };
                buttons.Children.Add(b);
            }
            Add(settings.AffirmativeButtonText, MessageDialogResult.Affirmative);
            if (style != MessageDialogStyle.Affirmative) Add(settings.NegativeButtonText, MessageDialogResult.Negative);
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary) Add(settings.FirstAuxiliaryButtonText, MessageDialogResult.FirstAuxiliary);
            dialog.ShowDialog();
            return Task.FromResult(result);
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            var dialog = NewDialog(window, title, message, out var buttons);
            var controller = new ProgressDialogController(dialog, buttons, (settings ?? new MetroDialogSettings()).NegativeButtonText);
            controller.SetCancelable(isCancelable);
            dialog.Show();
            return Task.FromResult(controller);
        }

        private static Window NewDialog(Window owner, string title, string message, out StackPanel buttons)
        {
            buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 600 });
            panel.Children.Add(buttons);
            return new Window
            {
                Title = title,
                Content = panel,
                Owner = owner != null && owner.IsLoaded ? owner : null,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
        }
    }

    public class ProgressDialogController
    {
        private readonly Window dialog;
        private readonly ProgressBar bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 0) };
        private readonly Button cancel;

        internal ProgressDialogController(Window dialog, StackPanel buttons, string cancelText)
        {
            this.dialog = dialog;
            ((StackPanel)buttons.Parent).Children.Insert(1, bar);
            cancel = new Button { Content = cancelText, MinWidth = 80 };
            cancel.Click += (s, e) => IsCanceled = true;
            buttons.Children.Add(cancel);
        }

        public bool IsCanceled { get; private set; }

        public void SetProgress(double value) => dialog.Dispatcher.Invoke(() => { bar.IsIndeterminate = false; bar.Value = value; });

        public void SetIndeterminate() => dialog.Dispatcher.Invoke(() => bar.IsIndeterminate = true);

        public void SetCancelable(bool value) => dialog.Dispatcher.Invoke(() => cancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed);

        public Task CloseAsync()
        {
            dialog.Dispatcher.Invoke(dialog.Close);
            return Task.CompletedTask;
        }
    }
}
