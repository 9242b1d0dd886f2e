// Stand-in for CefSharp and CefSharp.Wpf, the embedded Chromium browser: no engine starts, and the browser control shows a plain placeholder.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public enum LogSeverity
    {
        Error
    }

    public interface IBrowserProcessHandler
    {
    }

    public static class CefSharpSettings
    {
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(Wpf.CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            return false;
        }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings
    {
        public string Locale { get; set; }
        public string CachePath { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
    }

    public class ChromiumWebBrowser : ContentControl
    {
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event DependencyPropertyChangedEventHandler TitleChanged;

        public ChromiumWebBrowser()
        {
            Content = new TextBlock { Text = "Navegador no disponible", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        public ChromiumWebBrowser WebBrowser => this;

        public void Load(string url)
        {
            ((TextBlock)Content).Text = "Navegador no disponible: " + url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        public void Find(int identifier, string searchText, bool forward, bool matchCase, bool findNext)
        {
        }

        public void StopFinding(bool clearSelection)
        {
        }
    }
}
