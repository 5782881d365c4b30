/*
 * Runs startup work behind an animated splash: database initialization, then theme initialization,
 * each on a worker thread, with status text and fixed pauses between steps, then opens the main
 * window and closes itself. On any failure it reports the error and still opens the main window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Services;

namespace PersonalFinanceManager;

public partial class SplashScreenWindow : Window
{
    public SplashScreenWindow()
    {
        InitializeComponent();
        Loaded += SplashScreenWindow_Loaded;
    }

    private async void SplashScreenWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // 1. Database Initialization
            TxtLoadingStatus.Text = "جاري تهيئة قاعدة البيانات والأنظمة...";
            // Task.Run keeps the splash responsive; the await resumes on the UI thread, so later
            // status updates are safe.
            await Task.Run(() => DatabaseInitializer.Initialize());
            // The three pauses add 4000 ms in total to startup.
            await Task.Delay(1400); // Visual pause for animation

            // 2. Theme Initialization
            TxtLoadingStatus.Text = "جاري تحميل إعدادات شركة المثال للبرمجيات والواجهات...";
            await Task.Run(() => ThemeManager.InitializeTheme());
            await Task.Delay(1400); // Visual pause for animation

            // 3. Welcome State
            TxtLoadingStatus.Text = "مرحباً بك! جاري التوجيه إلى الشاشة الرئيسية...";
            await Task.Delay(1200);

            // Open Main Window smoothly
            var mainWindow = new MainWindow();
            // The main window is shown before the splash closes, so a window stays open
            // throughout.
            mainWindow.Show();
            Close();
        }
        catch (Exception ex)
        {
            // MessageBox.Show blocks until dismissed, so the main window opens only after the user
            // closes it.
            System.Windows.MessageBox.Show("خطأ أثناء بدء التشغيل: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            // Even if there's an error, open the app anyway
            var mainWindow = new MainWindow();
            mainWindow.Show();
            Close();
        }
    }
}
