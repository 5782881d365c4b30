/*
 * Gives the user three maintenance actions on the finance database through one FinanceRepository
 * owned by the view: exporting a copy to a chosen file, replacing the database from a chosen file
 * after a Yes/No confirmation, and wiping all transaction and operation records behind a modal
 * that asks for a time-based code. Each action shows either a success message or the exception's
 * message, and no exception leaves a handler. The database path is shown once the control has
 * loaded.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PersonalFinanceManager.Data;

namespace PersonalFinanceManager.Views
{
    public partial class BackupView : UserControl
    {
        /// <summary>
        /// The backup, restore and clear handlers each call one method on this shared instance.
        /// </summary>
        private readonly FinanceRepository _repo = new();
        private readonly DispatcherTimer _timer = new();

        public BackupView()
        {
            InitializeComponent();
            // The path is filled in on Loaded rather than in the constructor, and is read from
            // DatabaseInitializer again each time the control loads.
            Loaded += (s, e) =>
            {
                TxtDbPath.Text = DatabaseInitializer.DbPath;
            };

            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += (s, e) => UpdateLiveSecurityCode();
        }

        private void UpdateLiveSecurityCode()
        {
        }

        private void BtnBackup_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name holds the date and 24-hour time to the second, for example ending
            // in _143005.db for 14:30:05.
            var dialog = new SaveFileDialog
            {
                Title = "حفظ نسخة احتياطية من البيانات",
                Filter = "SQLite Database (*.db)|*.db",
                FileName = $"Finance_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.db"
            };

            // ShowDialog returns a nullable bool, and only true continues. Cancelling shows no
            // message.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    _repo.BackupDatabase(dialog.FileName);
                    MessageBox.Show($"تم تصدير النسخة الاحتياطية بنجاح إلى:\n{dialog.FileName}", "النسخ الاحتياطي", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"خطأ أثناء عملية النسخ الاحتياطي: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "اختيار ملف النسخة الاحتياطية لاستعادتها",
                Filter = "SQLite Database (*.db)|*.db"
            };

            if (dialog.ShowDialog() == true)
            {
                // The confirmation comes after the file is chosen. Any answer but Yes leaves the
                // database untouched.
                var confirm = MessageBox.Show("تحذير: استعادة النسخة الاحتياطية ستقوم باستبدال القاعدة الحالية بالكامل. هل تريد المتابعة؟", 
                                              "تأكيد الاستعادة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    try
                    {
                        _repo.RestoreDatabase(dialog.FileName);
                        // No list in this view is refreshed after the restore, so the message asks
                        // the user to restart.
                        MessageBox.Show("تم استعادة قاعدة البيانات بنجاح! يفضل إعادة تشغيل البرنامج لرؤية التغييرات فوراً.", "نجاح الاستعادة", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"خطأ أثناء عملية الاستعادة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void BtnOpenClearTxModal_Click(object sender, RoutedEventArgs e)
        {
            // The previous entry is cleared on every opening, and focus is moved so the user can
            // type at once.
            TxtInputSecurityCode.Password = "";
            ClearTxModal.Visibility = Visibility.Visible;
            TxtInputSecurityCode.Focus();
        }

        private void BtnCloseClearTxModal_Click(object sender, RoutedEventArgs e)
        {
            ClearTxModal.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmClearTx_Click(object sender, RoutedEventArgs e)
        {
            // A null password becomes an empty string. Empty or padded-out entries can never
            // match, because every accepted form is twelve digits.
            var enteredCode = TxtInputSecurityCode.Password?.Trim() ?? "";
            
            // Now is read once so that all six candidates come from the same instant.
            var now = DateTime.Now;
            // Both hour styles are accepted. At 14:05 the time part is 0205 with hh and 1405 with
            // HH. At 00:15 hh gives 1215.
            var currentMinute12Hr = now.ToString("yyyyMMddhhmm");
            var currentMinute24Hr = now.ToString("yyyyMMddHHmm");
            
            // The window spans one minute either side. At 14:06:02, a code typed for 14:05 or
            // 14:07 still passes.
            var prevMinute12Hr = now.AddMinutes(-1).ToString("yyyyMMddhhmm");
            var prevMinute24Hr = now.AddMinutes(-1).ToString("yyyyMMddHHmm");
            
            var nextMinute12Hr = now.AddMinutes(1).ToString("yyyyMMddhhmm");
            var nextMinute24Hr = now.AddMinutes(1).ToString("yyyyMMddHHmm");

            
            // In morning hours such as 09:30, the 12-hour and 24-hour strings are identical, so
            // two of the checks repeat.
            bool isCodeValid = enteredCode.Equals(currentMinute24Hr, StringComparison.OrdinalIgnoreCase) ||
                               enteredCode.Equals(currentMinute12Hr, StringComparison.OrdinalIgnoreCase) ||
                               enteredCode.Equals(prevMinute24Hr, StringComparison.OrdinalIgnoreCase) ||
                               enteredCode.Equals(prevMinute12Hr, StringComparison.OrdinalIgnoreCase) ||
                               enteredCode.Equals(nextMinute24Hr, StringComparison.OrdinalIgnoreCase) ||
                               enteredCode.Equals(nextMinute12Hr, StringComparison.OrdinalIgnoreCase);

            // On rejection the modal stays open and the entered code is kept.
            if (!isCodeValid)
            {
                MessageBox.Show(
                    "رمز الحماية الأمني غير صحيح! ليس لديك صلاحية لإتمام عملية مسح العمليات.",
                    "تم رفض الصلاحية", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            try
            {
                _repo.ClearAllTransactionsAndOperations();
                
                // The modal is hidden only after the wipe succeeds. If it throws, the modal stays
                // open.
                ClearTxModal.Visibility = Visibility.Collapsed;
                MessageBox.Show("تم مسح وحذف كافة سجلات العمليات المالية والبيانات التشغيلية بنجاح بنظام الأمان!", "تم المسح بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء عملية مسح البيانات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
