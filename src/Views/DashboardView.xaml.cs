/*
 * Builds a dashboard from the repository's accounts and the 200 transactions GetRecentTransactions
 * returns, summing net worth, this month's income and this month's expense per currency in memory.
 * LoadDashboardData runs when the control loads and again on each currency selection change. It
 * fills the currency combo box once, then passes the three summary lists to ApplyCurrencyFilter,
 * which binds all currencies or only the selected one. The button handlers raise RequestNavigate
 * with a target key string for the hosting window to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Carries a target key such as "Accounts" or "Transactions_Income"; nothing happens when
        /// no handler is attached.
        /// </summary>
        public event EventHandler<string>? RequestNavigate;
        private readonly FinanceRepository _repo = new FinanceRepository();

        public DashboardView()
        {
            InitializeComponent();
            // Loaded can fire again when the control is re-added to the visual tree, so the
            // figures are re-read from the repository each time.
            Loaded += (s, e) => LoadDashboardData();
        }

        public void LoadDashboardData()
        {
            try
            {
                var accounts = _repo.GetAccounts();
                TxtActiveAccountsCount.Text = accounts.Count.ToString();

                // Fetch recent transactions to compute summaries in memory
                var allTrans = _repo.GetRecentTransactions(200);

                // 1. Net Worth grouped by currency
                var currencyGroups = accounts.GroupBy(a => a.CurrencyCode)
                    .Select(g => new CurrencyBalanceSummary
                    {
                        CurrencyCode = g.Key,
                        CurrencySymbol = g.First().CurrencySymbol,
                        TotalBalance = g.Sum(a => a.LiveBalance),
                        AccountsCount = g.Count()
                    }).ToList();

                // Builds the first day of the current month as text, so the month test below is a
                // plain string comparison.
                string startOfMonth = DateTime.Now.ToString("yyyy-MM-01");
                // This is an ordinal text comparison, so it acts as a date test only while
                // TransactionDate uses the same zero-padded year-month-day text. Monthly totals
                // cover only the 200 fetched rows, not every transaction in the month.
                var monthTrans = allTrans.Where(t => string.Compare(t.TransactionDate, startOfMonth) >= 0).ToList();

                // 2. Monthly Income grouped by currency
                var incomeGroups = monthTrans.Where(t => t.TransactionType == "Income")
                    .GroupBy(t => t.CurrencyCode)
                    .Select(g => new CurrencyBalanceSummary
                    {
                        CurrencyCode = g.Key,
                        MonthlyIncome = g.Sum(t => t.Amount)
                    }).ToList();

                // 3. Monthly Expense grouped by currency
                var expenseGroups = monthTrans.Where(t => t.TransactionType == "Expense")
                    .GroupBy(t => t.CurrencyCode)
                    .Select(g => new CurrencyBalanceSummary
                    {
                        CurrencyCode = g.Key,
                        MonthlyExpense = g.Sum(t => t.Amount)
                    }).ToList();

                // Initialize filter combo box if empty
                if (CmbDashboardCurrency.Items.Count == 0)
                {
                    // This label must match the text tested in ApplyCurrencyFilter exactly, or the
                    // all-currencies view can never be selected.
                    CmbDashboardCurrency.Items.Add("جميع العملات (تفصيل)");
                    foreach (var cg in currencyGroups)
                    {
                        // Accounts with an empty currency code still count toward net worth but
                        // get no filter entry.
                        if (!string.IsNullOrEmpty(cg.CurrencyCode))
                            CmbDashboardCurrency.Items.Add(cg.CurrencyCode);
                    }
                    // Because the combo box is filled only when empty, currencies that appear
                    // after the first load are not added to it.
                    CmbDashboardCurrency.SelectedIndex = 0;
                }

                // Apply current selection filter
                ApplyCurrencyFilter(currencyGroups, incomeGroups, expenseGroups);

                // Bind account panel and recent transaction list
                IcAccountsList.ItemsSource = accounts.Take(6);
                // Shows the first 8 of the fetched transactions, in the order the repository
                // returned them.
                IcRecentTransactions.ItemsSource = allTrans.Take(8);
            }
            catch (Exception ex)
            {
                // On failure the panels keep whatever was bound on the previous successful load.
                MessageBox.Show("خطأ أثناء تحميل بيانات لوحة القيادة: " + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyCurrencyFilter(List<CurrencyBalanceSummary> netWorths, List<CurrencyBalanceSummary> incomes, List<CurrencyBalanceSummary> expenses)
        {
            // With no selection, the view falls back to the all-currencies view.
            string selected = CmbDashboardCurrency.SelectedItem?.ToString() ?? "جميع العملات (تفصيل)";
            
            if (selected == "جميع العملات (تفصيل)")
            {
                // When there is no data, a single zero USD row is bound so the panel is not left
                // blank.
                IcNetWorthByCurrency.ItemsSource = netWorths.Count > 0 ? netWorths : new List<CurrencyBalanceSummary> {
                    new CurrencyBalanceSummary { CurrencyCode = "USD", TotalBalance = 0 }
                };
                IcIncomeByCurrency.ItemsSource = incomes.Count > 0 ? incomes : new List<CurrencyBalanceSummary> {
                    new CurrencyBalanceSummary { CurrencyCode = "USD", MonthlyIncome = 0 }
                };
                IcExpenseByCurrency.ItemsSource = expenses.Count > 0 ? expenses : new List<CurrencyBalanceSummary> {
                    new CurrencyBalanceSummary { CurrencyCode = "USD", MonthlyExpense = 0 }
                };
            }
            else
            {
                // Each of the three lists is filtered separately. Any list with no match gets a
                // zero row in the selected currency.
                var filteredNetWorth = netWorths.Where(n => n.CurrencyCode == selected).ToList();
                if (filteredNetWorth.Count == 0)
                    filteredNetWorth.Add(new CurrencyBalanceSummary { CurrencyCode = selected, TotalBalance = 0 });

                var filteredIncome = incomes.Where(i => i.CurrencyCode == selected).ToList();
                if (filteredIncome.Count == 0)
                    filteredIncome.Add(new CurrencyBalanceSummary { CurrencyCode = selected, MonthlyIncome = 0 });

                var filteredExpense = expenses.Where(e => e.CurrencyCode == selected).ToList();
                if (filteredExpense.Count == 0)
                    filteredExpense.Add(new CurrencyBalanceSummary { CurrencyCode = selected, MonthlyExpense = 0 });

                IcNetWorthByCurrency.ItemsSource = filteredNetWorth;
                IcIncomeByCurrency.ItemsSource = filteredIncome;
                IcExpenseByCurrency.ItemsSource = filteredExpense;
            }
        }

        private void CmbDashboardCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the control is loaded. After that, every
            // change reloads everything, and this is how the new filter gets applied.
            if (IsLoaded)
            {
                LoadDashboardData();
            }
        }

        private void BtnAddIncome_Click(object sender, RoutedEventArgs e)
        {
            RequestNavigate?.Invoke(this, "Transactions_Income");
        }

        private void BtnAddExpense_Click(object sender, RoutedEventArgs e)
        {
            RequestNavigate?.Invoke(this, "Transactions_Expense");
        }

        private void BtnAddTransfer_Click(object sender, RoutedEventArgs e)
        {
            RequestNavigate?.Invoke(this, "Transactions_Transfer");
        }

        private void BtnViewAllAccounts_Click(object sender, RoutedEventArgs e)
        {
            RequestNavigate?.Invoke(this, "Accounts");
        }

        private void BtnViewAllTransactions_Click(object sender, RoutedEventArgs e)
        {
            RequestNavigate?.Invoke(this, "Transactions");
        }
    }
}
