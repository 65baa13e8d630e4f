// Stand-in for the outside WPF.Themes library, which no package registry here serves: it applies
// a theme that ships beside it as a ResourceDictionary named after the theme.
using System;
using System.Windows;

namespace WPF.Themes {
    public static class ThemeManager {

        /// <summary>
        /// Replaces the themes merged into the application's resources by the named one.
        /// </summary>
        public static void ApplyTheme(Application app, string theme) {
            Uri uri = new Uri("/WPF.Themes;component/" + theme + ".xaml", UriKind.Relative);
            ResourceDictionary dictionary = (ResourceDictionary)Application.LoadComponent(uri);
            app.Resources.MergedDictionaries.Clear();
            app.Resources.MergedDictionaries.Add(dictionary);
        }
    }
}
