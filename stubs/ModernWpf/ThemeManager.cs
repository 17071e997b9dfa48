// Stand-in for the ModernWpf theme manager: keeps the application theme and reports the theme an
// element shows. No theme resources are loaded.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf")]
[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]
[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls.Primitives")]

namespace ModernWpf
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public enum ElementTheme
    {
        Default,
        Light,
        Dark
    }

    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public ApplicationTheme? ApplicationTheme { get; set; }

        /// <summary>
        /// Elements follow the application theme; with none set they show the light theme.
        /// </summary>
        public static ElementTheme GetActualTheme(DependencyObject element)
        {
            return Current.ApplicationTheme == ModernWpf.ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;
        }
    }
}
