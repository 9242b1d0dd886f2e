// Stand-in for ControlzEx.Theming: keeps the theme last applied to the application and reports it back.
using System.Windows;
using System.Windows.Media;

namespace ControlzEx.Theming
{
    public class Theme
    {
        public Theme(string baseColorScheme, string colorScheme)
        {
            BaseColorScheme = baseColorScheme;
            ColorScheme = colorScheme;
        }

        public string BaseColorScheme { get; }
        public string ColorScheme { get; }
    }

    public class RuntimeThemeGenerator
    {
        public static RuntimeThemeGenerator Current { get; } = new RuntimeThemeGenerator();

        public Theme GenerateRuntimeTheme(string baseColor, Color accentColor)
        {
            return new Theme(baseColor, accentColor.ToString());
        }
    }

    public class ThemeManager
    {
        private Theme applied = new Theme("Light", SystemColors.HighlightColor.ToString());

        public static ThemeManager Current { get; } = new ThemeManager();

        public Theme AddTheme(Theme theme) => theme;

        public Theme ChangeTheme(Application app, Theme theme)
        {
            applied = theme;
            return theme;
        }

        public Theme DetectTheme(Application app) => applied;
    }
}
