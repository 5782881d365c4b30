/*
 * Builds a per-category income and expense report over a date range, with optional account,
 * category and type filters, and offers it as an Excel export. LoadCategoryStatsView refills both
 * filter combos with a leading "all" entry of id 0, keeps the user's earlier choices, defaults
 * empty dates, then calls GenerateCategoryStats. That method turns id 0 into a null filter, asks
 * the repository for the report, shows the totals, a colour-coded net value and the lines, and
 * keeps the report in _currentReport for BtnExportExcel_Click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;
using PersonalFinanceManager.Services;

namespace PersonalFinanceManager.Views
{
    /// <summary>
    /// Interaction logic for CategoryStatsView.xaml
    /// </summary>
    public partial class CategoryStatsView : UserControl
    {
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Holds the last report the repository returned; it is null until the first successful
        /// generation, and the export button reads it instead of querying again.
        /// </summary>
        private CategoryStatsReport? _currentReport;

        public CategoryStatsView()
        {
            InitializeComponent();
            Loaded += (s, e) => LoadCategoryStatsView();
        }

        public void LoadCategoryStatsView()
        {
            try
            {
                // The placeholder with id 0 stands for no account filter; GenerateCategoryStats
                // converts 0 to null.
                var accounts = new List<FinancialAccount> { new FinancialAccount { AccountId = 0, AccountName = "جميع الحسابات" } };
                accounts.AddRange(_repo.GetAccounts());
                // The new list holds new objects, so WPF drops the selection: the chosen id is set
                // back, so returning to the screen keeps the user's filters.
                object? chosenAccountId = CmbStatsAccount.SelectedValue;
                CmbStatsAccount.ItemsSource = accounts;
                CmbStatsAccount.SelectedValue = chosenAccountId;
                // If the earlier id is gone, or this is the first load, no item matches and the
                // "all" entry at index 0 is selected.
                if (CmbStatsAccount.SelectedIndex < 0) CmbStatsAccount.SelectedIndex = 0;

                var categories = new List<Category> { new Category { CategoryId = 0, CategoryName = "جميع الفئات", Icon = "📂" } };
                categories.AddRange(_repo.GetCategories(null));
                object? chosenCategoryId = CmbStatsCategory.SelectedValue;
                CmbStatsCategory.ItemsSource = categories;
                CmbStatsCategory.SelectedValue = chosenCategoryId;
                if (CmbStatsCategory.SelectedIndex < 0) CmbStatsCategory.SelectedIndex = 0;

                // Dates are set only when empty, so a range the user picked survives reloads; the
                // default runs from the first day of the current month to the current moment.
                if (!DpFromDate.SelectedDate.HasValue) DpFromDate.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                if (!DpToDate.SelectedDate.HasValue) DpToDate.SelectedDate = DateTime.Now;

                GenerateCategoryStats();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل بيانات إحصائيات التصنيفات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnGenerateStats_Click(object sender, RoutedEventArgs e)
        {
            GenerateCategoryStats();
        }

        private void GenerateCategoryStats()
        {
            try
            {
                // Only a positive int becomes a filter: choosing "all accounts" (id 0) gives null,
                // choosing account 5 gives 5.
                int? accId = CmbStatsAccount.SelectedValue is int aid && aid > 0 ? aid : null;
                int? catId = CmbStatsCategory.SelectedValue is int cid && cid > 0 ? cid : null;

                var typeFilterObj = CmbStatsType.SelectedItem as ComboBoxItem;
                // The selected item's Tag is passed as the type filter, with "All" used when
                // nothing is selected.
                string typeFilter = typeFilterObj?.Tag?.ToString() ?? "All";

                DateTime? fromDate = DpFromDate.SelectedDate;
                DateTime? toDate = DpToDate.SelectedDate;

                _currentReport = _repo.GetCategoryStatisticsReport(fromDate, toDate, accId, typeFilter, catId);

                TxtTotalIncome.Text = _currentReport.TotalIncome.ToString("N2");
                TxtTotalExpense.Text = _currentReport.TotalExpense.ToString("N2");
                
                // Net is income minus expense: income 1,500.00 and expense 2,000.00 give -500.00,
                // which the next lines colour with ExpenseBrush.
                decimal net = _currentReport.TotalIncome - _currentReport.TotalExpense;
                TxtNetDifference.Text = net.ToString("N2");

                // FindResource throws if a brush key cannot be found, and that lands in this
                // method's catch.
                if (net > 0) TxtNetDifference.Foreground = (System.Windows.Media.Brush)FindResource("IncomeBrush");
                else if (net < 0) TxtNetDifference.Foreground = (System.Windows.Media.Brush)FindResource("ExpenseBrush");
                else TxtNetDifference.Foreground = (System.Windows.Media.Brush)FindResource("TextMainBrush");

                TxtTotalCategories.Text = _currentReport.Lines.Count.ToString();

                DgCategoryStats.ItemsSource = _currentReport.Lines;
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء توليد تقرير إحصائيات التصنيفات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a generated report with at least one line; an empty report is refused
            // with a warning.
            if (_currentReport == null || _currentReport.Lines.Count == 0)
            {
                MessageBox.Show("لا يوجد بيانات في إحصائيات التصنيفات لتصديرها إلى Excel", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The default name carries the current date as yyyyMMdd, so exports made on
                // different days do not share a name.
                string defaultFileName = $"إحصائية_التصنيفات_{DateTime.Now:yyyyMMdd}.xlsx";

                SaveFileDialog dlg = new SaveFileDialog
                {
                    Filter = "ملف مصنف Excel حقيقي (*.xlsx)|*.xlsx|جميع الملفات (*.*)|*.*",
                    FileName = defaultFileName,
                    Title = "تصدير إحصائيات التصنيفات إلى Excel (.xlsx)"
                };

                // ShowDialog returns a nullable bool, and only an explicit true writes the file;
                // cancelling does nothing.
                if (dlg.ShowDialog() == true)
                {
                    ExcelExportHelper.ExportCategoryStatsToXlsx(_currentReport, dlg.FileName);
                    MessageBox.Show("تم تصدير تقرير إحصائيات التصنيفات بصيغة Excel (.xlsx) الحقيقية بنجاح!\n\nالمسار: " + dlg.FileName, "تم التصدير بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تصدير إحصائيات التصنيفات إلى Excel: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
