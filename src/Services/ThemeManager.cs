using System.Windows;
using System.Windows.Media;
using PersonalFinanceManager.Data;

namespace PersonalFinanceManager.Services
{
    /// <summary>
    /// Light/dark theme: replaces the brush entries in Application.Current.Resources, so
    /// DynamicResource users update. The choice is kept in AppSettings between runs.
    /// </summary>
    public static class ThemeManager
    {
        private const string ThemeSettingKey = "Theme";

        public static bool IsDarkMode { get; private set; }

        /// <summary>
        /// Called from a worker thread (splash screen): reads the saved choice, then applies it on
        /// the UI thread. A database error propagates to the caller.
        /// </summary>
        public static void InitializeTheme()
        {
            IsDarkMode = new FinanceRepository().GetAppSetting(ThemeSettingKey, "Light") == "Dark";
            Application.Current.Dispatcher.Invoke(ApplyTheme);
        }

        /// <summary>Called on the UI thread by MainWindow's theme button.</summary>
        public static void ToggleTheme()
        {
            IsDarkMode = !IsDarkMode;
            ApplyTheme();
            new FinanceRepository().SetAppSetting(ThemeSettingKey, IsDarkMode ? "Dark" : "Light");
        }

        // Light values match the defaults declared in App.xaml.
        private static void ApplyTheme()
        {
            var resources = Application.Current.Resources;
            resources["WindowBackgroundBrush"] = CreateBrush(IsDarkMode ? "#1E1E1E" : "#F5F5F5");
            resources["TextMainBrush"] = CreateBrush(IsDarkMode ? "#EEEEEE" : "#212121");
            resources["IncomeBrush"] = CreateBrush(IsDarkMode ? "#81C784" : "#2E7D32");
            resources["ExpenseBrush"] = CreateBrush(IsDarkMode ? "#E57373" : "#C62828");
            resources["PanelBackgroundBrush"] = CreateBrush(IsDarkMode ? "#2D2D2D" : "#FFFFFF");
        }

        private static SolidColorBrush CreateBrush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
