/*
 * Lists budgets and lets the user add or delete one, using a FinanceRepository owned by the view.
 * LoadBudgetsData fills the budget grid, the currency picker and the expense category list. It
 * runs on Loaded and again after each successful save or delete, so the grid follows the
 * repository. Adding goes through a modal whose fields are reset each time it opens. Saving checks
 * the inputs in a fixed order and stops at the first problem with a warning before making a single
 * AddBudget call.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Views
{
    public partial class BudgetsView : UserControl
    {
        private readonly FinanceRepository _repo = new();

        public BudgetsView()
        {
            InitializeComponent();
            Loaded += (s, e) => LoadBudgetsData();
        }

        /// <summary>
        /// Public, so it can be called from outside the view as well as after changes made here.
        /// Any repository failure leaves earlier sources in place and shows one error.
        /// </summary>
        public void LoadBudgetsData()
        {
            try
            {
                IcBudgetsGrid.ItemsSource = _repo.GetBudgets();

                var currencies = _repo.GetCurrencies();
                CmbBudgetCurrency.ItemsSource = currencies;
                // The first currency is preselected. With an empty list nothing is selected, and
                // saving then stops at the currency check.
                if (currencies.Count > 0) CmbBudgetCurrency.SelectedIndex = 0;

                // Only expense categories can be assigned to a budget
                LbCategories.ItemsSource = _repo.GetCategories("Expense");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء تحميل الميزانيات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpenAddBudgetModal_Click(object sender, RoutedEventArgs e)
        {
            TxtBudgetName.Clear();
            TxtBudgetAmount.Text = "0.00";
            // The period defaults to the whole current month. For February in a leap year it runs
            // from the 1st to the 29th.
            DpFromDate.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpToDate.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month));
            // Categories picked in an earlier opening are deselected.
            LbCategories.UnselectAll();
            
            AddBudgetModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddBudgetModal_Click(object sender, RoutedEventArgs e)
        {
            AddBudgetModal.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveBudget_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtBudgetName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("يرجى إدخال اسم الميزانية", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A failed parse and any amount of zero or less are both rejected. The default 0.00
            // therefore must be changed before saving.
            if (!decimal.TryParse(TxtBudgetAmount.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ ميزانية صحيح أكبر من الصفر", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int currencyId = 0;
            // Only an int SelectedValue is accepted. With nothing selected the value is null and
            // the warning is shown.
            if (CmbBudgetCurrency.SelectedValue is int cId) currencyId = cId;
            else
            {
                MessageBox.Show("يرجى اختيار عملة الميزانية", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing date falls back to now. Equal start and end dates pass, because only an
            // end strictly before the start is rejected.
            DateTime fromDate = DpFromDate.SelectedDate ?? DateTime.Now;
            DateTime toDate = DpToDate.SelectedDate ?? DateTime.Now;

            if (toDate < fromDate)
            {
                MessageBox.Show("تاريخ النهاية يجب أن يكون بعد تاريخ البداية", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list items are the Category objects loaded from GetCategories. Only their IDs
            // are passed to the repository.
            var selectedCategories = LbCategories.SelectedItems.Cast<Category>().Select(c => c.CategoryId).ToList();
            if (selectedCategories.Count == 0)
            {
                MessageBox.Show("يرجى اختيار فئة واحدة على الأقل للميزانية", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The modal is closed and the list reloaded only after the save succeeds. On an
                // exception the entries stay in the open modal.
                _repo.AddBudget(name, fromDate, toDate, amount, currencyId, selectedCategories, null);
                AddBudgetModal.Visibility = Visibility.Collapsed;
                LoadBudgetsData();
                MessageBox.Show("تم حفظ الميزانية الجديدة بنجاح", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"خطأ أثناء حفظ الميزانية: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteBudget_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the budget shown in that row. Any other sender
            // or context does nothing.
            if (sender is Button btn && btn.DataContext is Budget budget)
            {
                var result = MessageBox.Show($"هل أنت تأكد من حذف ميزانية ({budget.BudgetName})؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        _repo.DeleteBudget(budget.BudgetId);
                        // The list is reloaded so the deleted budget disappears from the grid.
                        LoadBudgetsData();
                        MessageBox.Show("تم حذف الميزانية بنجاح.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"حدث خطأ أثناء حذف الميزانية: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
