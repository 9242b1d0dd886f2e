// Stand-in for ToastNotifications (and ToastNotifications.Messages): shows each message in a plain popup near a corner of the window for a set time.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications
{
    public class Notifier
    {
        private readonly NotifierConfiguration cfg = new NotifierConfiguration();
        private readonly Queue<Popup> shown = new Queue<Popup>();

        public Notifier(Action<NotifierConfiguration> configure)
        {
            configure(cfg);
        }

        internal void Show(string message, Brush background)
        {
            var dispatcher = cfg.Dispatcher ?? Dispatcher.CurrentDispatcher;
            dispatcher.Invoke(() =>
            {
                var lifetime = cfg.LifetimeSupervisor ?? new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(5), MaximumNotificationCount.FromCount(5));
                while (shown.Count >= lifetime.MaximumCount) shown.Dequeue().IsOpen = false;
                var popup = new Popup
                {
                    Child = new Border
                    {
                        Background = background,
                        Padding = new Thickness(10),
                        Width = cfg.DisplayOptions.Width,
                        Child = new TextBlock { Text = message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap }
                    },
                    AllowsTransparency = true,
                    StaysOpen = true
                };
                cfg.PositionProvider?.Place(popup, cfg.DisplayOptions.Width);
                popup.IsOpen = true;
                shown.Enqueue(popup);
                var timer = new DispatcherTimer { Interval = lifetime.Lifetime };
                timer.Tick += (s, e) => { timer.Stop(); popup.IsOpen = false; };
                timer.Start();
            });
        }
    }
}

namespace ToastNotifications.Core
{
    public class DisplayOptions
    {
        public bool TopMost { get; set; }
        public double Width { get; set; } = 250;
    }

    public class NotifierConfiguration
    {
        public Position.WindowPositionProvider PositionProvider { get; set; }
        public TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }
        public Dispatcher Dispatcher { get; set; }
        public DisplayOptions DisplayOptions { get; } = new DisplayOptions();
    }
}

namespace ToastNotifications.Position
{
    public enum Corner
    {
        TopRight
    }

    public class WindowPositionProvider
    {
        private readonly Window window;
        private readonly Corner corner;
        private readonly double offsetX;
        private readonly double offsetY;

        public WindowPositionProvider(Window window, Corner corner, double offsetX, double offsetY)
        {
            this.window = window;
            this.corner = corner;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        internal void Place(Popup popup, double width)
        {
            if (window == null) return;
            popup.PlacementTarget = window;
            popup.Placement = PlacementMode.Relative;
            popup.HorizontalOffset = window.ActualWidth - width - offsetX;
            popup.VerticalOffset = offsetY;
        }
    }
}

namespace ToastNotifications.Lifetime
{
    public class MaximumNotificationCount
    {
        private MaximumNotificationCount(int count)
        {
            Count = count;
        }

        public int Count { get; }

        public static MaximumNotificationCount FromCount(int count) => new MaximumNotificationCount(count);
    }

    public class TimeAndCountBasedLifetimeSupervisor
    {
        public TimeAndCountBasedLifetimeSupervisor(TimeSpan lifetime, MaximumNotificationCount maximum)
        {
            Lifetime = lifetime;
            MaximumCount = Math.Max(1, maximum.Count);
        }

        public TimeSpan Lifetime { get; }
        public int MaximumCount { get; }
    }
}

namespace ToastNotifications.Messages
{
    public static class NotifierExtensions
    {
        public static void ShowInformation(this Notifier notifier, string message) => notifier.Show(message, Brushes.SteelBlue);
        public static void ShowSuccess(this Notifier notifier, string message) => notifier.Show(message, Brushes.SeaGreen);
        public static void ShowWarning(this Notifier notifier, string message) => notifier.Show(message, Brushes.DarkOrange);
        public static void ShowError(this Notifier notifier, string message) => notifier.Show(message, Brushes.Firebrick);
    }
}
