using System;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;

namespace PersonalFinanceManager.Views
{
    public partial class RecurringView : UserControl
    {
        private readonly FinanceRepository _repo = new();

        public RecurringView()
        {
            InitializeComponent();
            Loaded += (s, e) => LoadRecurringData();
        }

        /// <summary>
        /// Reloads the recurring list and the add-dialog sources together. The same method runs on
        /// Loaded and again after every add.
        /// </summary>
        public void LoadRecurringData()
        {
            try
            {
                DgRecurring.ItemsSource = _repo.GetRecurringTransactions();

                var accounts = _repo.GetAccounts();
                CmbRecAccount.ItemsSource = accounts;
                if (accounts.Count > 0) CmbRecAccount.SelectedIndex = 0;

                // Setting the type raises SelectionChanged, which loads that type's categories
                if (CmbRecType.SelectedIndex < 0) CmbRecType.SelectedIndex = 1;
                else LoadCategoriesForSelectedType();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء تحميل المعاملات المتكررة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Fills the category picker with the categories of the chosen type only
        private void LoadCategoriesForSelectedType()
        {
            string type = (CmbRecType.SelectedItem as ComboBoxItem)?.Tag as string ?? "Expense";
            var categories = _repo.GetCategories(type);
            CmbRecCategory.ItemsSource = categories;
            if (categories.Count > 0) CmbRecCategory.SelectedIndex = 0;
        }

        private void CmbRecType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                LoadCategoriesForSelectedType();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء تحميل الفئات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpenAddRecurringModal_Click(object sender, RoutedEventArgs e)
        {
            TxtRecDescription.Clear();
            TxtRecAmount.Text = "0.00";
            TxtRecNotes.Clear();
            // Defaults: expense, monthly, starting today
            CmbRecType.SelectedIndex = 1;
            if (CmbRecCategory.Items.Count > 0) CmbRecCategory.SelectedIndex = 0;
            if (CmbRecAccount.Items.Count > 0) CmbRecAccount.SelectedIndex = 0;
            CmbRecFrequency.SelectedIndex = 2;
            DpRecStartDate.SelectedDate = DateTime.Today;

            AddRecurringModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddRecurringModal_Click(object sender, RoutedEventArgs e)
        {
            AddRecurringModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Checks run in order, and the first failure shows a warning and stops the save:
        /// description, amount, account, category, frequency.
        /// </summary>
        private void BtnSaveRecurring_Click(object sender, RoutedEventArgs e)
        {
            string description = TxtRecDescription.Text.Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                MessageBox.Show("يرجى إدخال وصف المعاملة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsed with the current culture and must be strictly positive
            if (!decimal.TryParse(TxtRecAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ صحيح أكبر من الصفر", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!(CmbRecAccount.SelectedValue is int accountId))
            {
                MessageBox.Show("يرجى اختيار الحساب المالي", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A bill without a category is never posted by the repository, so one is required
            if (!(CmbRecCategory.SelectedValue is int categoryId))
            {
                MessageBox.Show("يرجى اختيار التصنيف/الفئة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string type = (CmbRecType.SelectedItem as ComboBoxItem)?.Tag as string ?? "Expense";

            if (!((CmbRecFrequency.SelectedItem as ComboBoxItem)?.Tag is string frequency))
            {
                MessageBox.Show("يرجى اختيار التكرار", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An empty date picker falls back to today
            DateTime startDate = DpRecStartDate.SelectedDate ?? DateTime.Today;

            try
            {
                _repo.AddRecurringTransaction(description, type, accountId, categoryId, amount, frequency, startDate, TxtRecNotes.Text);
                // The dialog closes and the list reloads only after the save succeeds
                AddRecurringModal.Visibility = Visibility.Collapsed;
                LoadRecurringData();
                MessageBox.Show("تم حفظ المعاملة المتكررة بنجاح", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء حفظ المعاملة المتكررة: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
