/*
 * WPF code-behind for an account statement screen. When the control loads, it fills the account
 * and currency pickers with an "all" entry of id 0 followed by the repository's rows, and defaults
 * the date range to the current month. The generate button reads the report type from the selected
 * item's Tag and fetches either a detailed statement or a summary report from the repository. It
 * shows the result in the summary cards and in the one grid made visible for that mode. Each
 * report kind is kept in its own field, and the export button writes the kept report to an .xlsx
 * file rather than reading the screen.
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
    public partial class AccountStatementView : UserControl
    {
        /// <summary>
        /// The view creates its own repository, and every load, generate and export step gets its
        /// data through this one instance.
        /// </summary>
        private readonly FinanceRepository _repo = new();
        /// <summary>
        /// These fields hold the last result of each kind. A detailed report stays here after later
        /// summary runs, so exporting in detailed mode uses the last detailed run.
        /// </summary>
        private AccountStatementReport? _currentDetailedReport;
        private AccountStatementSummaryReport? _currentSummaryReport;

        public AccountStatementView()
        {
            InitializeComponent();
            // Loading waits for the Loaded event. WPF can raise Loaded again when the control
            // re-enters the visual tree, which is why LoadAccountStatementView keeps the existing
            // choices instead of resetting them.
            Loaded += (s, e) => LoadAccountStatementView();
        }

        public void LoadAccountStatementView()
        {
            try
            {
                // Id 0 is the "all" marker. GenerateStatement also sends 0 when nothing is
                // selected, so the repository sees the same value in both cases.
                var accounts = new List<FinancialAccount>
                {
                    new FinancialAccount { AccountId = 0, AccountName = "جميع الحسابات" }
                };
                accounts.AddRange(_repo.GetAccounts());
                // The new list holds new objects, so WPF drops the selection: the chosen id is set
                // back, and only when there is none (or it is gone) does the "all" entry take over.
                object? chosenAccountId = CmbStatementAccount.SelectedValue;
                CmbStatementAccount.ItemsSource = accounts;
                CmbStatementAccount.SelectedValue = chosenAccountId;
                if (CmbStatementAccount.SelectedIndex < 0)
                {
                    // SelectedIndex is -1 on first load, when there was no earlier selection, or
                    // when the chosen account no longer exists in the fresh list. In each of these
                    // cases the "all" entry at index 0 is selected.
                    CmbStatementAccount.SelectedIndex = 0;
                }

                // Currencies follow the same pattern as accounts: an id-0 "all" entry first, then
                // the earlier selection restored, with a fallback to index 0.
                var currencies = new List<Currency>
                {
                    new Currency { CurrencyId = 0, Code = "الكل", Name = "جميع العملات", Symbol = "💱" }
                };
                currencies.AddRange(_repo.GetCurrencies());
                object? chosenCurrencyId = CmbStatementCurrency.SelectedValue;
                CmbStatementCurrency.ItemsSource = currencies;
                CmbStatementCurrency.SelectedValue = chosenCurrencyId;
                if (CmbStatementCurrency.SelectedIndex < 0)
                {
                    CmbStatementCurrency.SelectedIndex = 0;
                }

                // Dates are filled only when empty, so a range the user chose survives a reload.
                // For example, on 17 March the range is 1 March at midnight to the current moment,
                // including the time of day.
                if (DpFromDate.SelectedDate == null)
                {
                    DpFromDate.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                }
                if (DpToDate.SelectedDate == null)
                {
                    DpToDate.SelectedDate = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // A repository failure stops the method at that point, so the account list may
                // already be replaced while the currency list is not.
                MessageBox.Show($"خطأ أثناء تحميل الحسابات والعملات: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbReportType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes before load are ignored. This loses nothing, because GenerateStatement calls
            // UpdateViewVisibility itself before filling any grid.
            if (IsLoaded)
            {
                UpdateViewVisibility();
            }
        }

        /// <summary>
        /// Each of the three known modes shows exactly one grid. A Tag that matches none of them
        /// collapses all three.
        /// </summary>
        private void UpdateViewVisibility()
        {
            string mode = GetSelectedReportMode();
            DgStatement.Visibility = mode == "Detailed" ? Visibility.Visible : Visibility.Collapsed;
            DgSummaryFinal.Visibility = mode == "FinalBalances" ? Visibility.Visible : Visibility.Collapsed;
            DgSummaryMovement.Visibility = mode == "BalancesWithMovement" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The mode is the Tag text of the selected ComboBoxItem, compared elsewhere with
        /// case-sensitive equality. No selection, a non-ComboBoxItem, or a missing Tag all give
        /// "Detailed".
        /// </summary>
        private string GetSelectedReportMode()
        {
            var selectedItem = CmbReportType.SelectedItem as ComboBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                return selectedItem.Tag.ToString()!;
            }
            return "Detailed";
        }

        private void BtnGenerateStatement_Click(object sender, RoutedEventArgs e)
        {
            GenerateStatement();
        }

        private void GenerateStatement()
        {
            try
            {
                // SelectedValue is used only when it is a boxed int. A null or any other type
                // becomes 0, meaning all accounts or all currencies.
                int accountId = CmbStatementAccount.SelectedValue is int i ? i : 0;
                int currencyId = CmbStatementCurrency.SelectedValue is int c ? c : 0;
                // Either date can be null if the user clears the picker; it is passed to the
                // repository unchanged.
                var from = DpFromDate.SelectedDate;
                var to = DpToDate.SelectedDate;
                string mode = GetSelectedReportMode();
                
                UpdateViewVisibility();

                if (mode == "Detailed")
                {
                    _currentDetailedReport = _repo.GetAccountStatement(accountId, from, to, currencyId);

                    TxtInitialBalance.Text = _currentDetailedReport.FormattedInitialBalance;
                    // The colour follows the sign: above zero uses IncomeBrush, below zero uses
                    // ExpenseBrush, and exactly zero uses TextMainBrush. A missing resource throws
                    // and ends up in the catch below.
                    TxtInitialBalance.Foreground = _currentDetailedReport.InitialBalanceAtStart > 0
                        ? (System.Windows.Media.Brush)FindResource("IncomeBrush")
                        : _currentDetailedReport.InitialBalanceAtStart < 0
                            ? (System.Windows.Media.Brush)FindResource("ExpenseBrush")
                            : (System.Windows.Media.Brush)FindResource("TextMainBrush");

                    TxtTotalInflows.Text = $"{_currentDetailedReport.TotalInflows:N2}";
                    TxtTotalOutflows.Text = $"{_currentDetailedReport.TotalOutflows:N2}";
                    
                    TxtClosingBalance.Text = _currentDetailedReport.FormattedClosingBalance;
                    TxtClosingBalance.Foreground = _currentDetailedReport.FinalClosingBalance > 0
                        ? (System.Windows.Media.Brush)FindResource("IncomeBrush")
                        : _currentDetailedReport.FinalClosingBalance < 0
                            ? (System.Windows.Media.Brush)FindResource("ExpenseBrush")
                            : (System.Windows.Media.Brush)FindResource("TextMainBrush");

                    // The ?? operator falls back to the code only for a null symbol; an empty
                    // symbol is kept. All four labels show the same value.
                    string currSym = _currentDetailedReport.Account.CurrencySymbol ?? _currentDetailedReport.Account.CurrencyCode;
                    TxtCurrSymbol1.Text = currSym;
                    TxtCurrSymbol2.Text = currSym;
                    TxtCurrSymbol3.Text = currSym;
                    TxtCurrSymbol4.Text = currSym;

                    // Per-currency summaries appear only in detailed mode; the summary branch
                    // clears this list.
                    IcCurrencySummaries.ItemsSource = _currentDetailedReport.CurrencySummaries;
                    DgStatement.ItemsSource = _currentDetailedReport.Lines;
                }
                else
                {
                    // The mode string goes to the repository, and the report's own ReportMode
                    // decides later which exporter runs.
                    _currentSummaryReport = _repo.GetAccountSummaryReport(from, to, accountId, mode, currencyId);
                    IcCurrencySummaries.ItemsSource = null;

                    if (mode == "FinalBalances")
                    {
                        TxtInitialBalance.Text = "-";
                        // In this mode, the inflow and outflow cards show total closing debit and
                        // credit, and the opening card shows a dash.
                        TxtTotalInflows.Text = $"{_currentSummaryReport.TotalClosingDebit:N2}";
                        TxtTotalOutflows.Text = $"{_currentSummaryReport.TotalClosingCredit:N2}";
                        // Net is debit minus credit. A positive net gets a plus sign and the debit
                        // label, a negative net keeps its minus from N2 and gets the credit label,
                        // and zero prints "0.00". For example, debit 1,500 and credit 2,000 give
                        // -500 and display "-500.00 (دائن)".
                        decimal net = _currentSummaryReport.TotalClosingDebit - _currentSummaryReport.TotalClosingCredit;
                        TxtClosingBalance.Text = net > 0 ? $"+{net:N2} (مدين)" : net < 0 ? $"{net:N2} (دائن)" : "0.00";
                        DgSummaryFinal.ItemsSource = _currentSummaryReport.FinalBalanceLines;
                    }
                    else // BalancesWithMovement
                    {
                        // التنسيق التلقائي الراق (+ موجب عند المدين، - سالب عند الدائن) لرصيد الافتتاح
                        decimal openingNet = _currentSummaryReport.TotalOpeningDebit - _currentSummaryReport.TotalOpeningCredit;
                        TxtInitialBalance.Text = openingNet > 0 ? $"+{openingNet:N2} (مدين)" : openingNet < 0 ? $"{openingNet:N2} (دائن)" : "0.00";
                        
                        // The middle cards show the period's movement totals instead of closing
                        // debit and credit.
                        TxtTotalInflows.Text = $"{_currentSummaryReport.TotalMovementInflow:N2}";
                        TxtTotalOutflows.Text = $"{_currentSummaryReport.TotalMovementOutflow:N2}";
                        
                        // Closing net uses the same debit-minus-credit rule and labels as the
                        // opening figure above.
                        decimal closingNet = _currentSummaryReport.TotalClosingDebit - _currentSummaryReport.TotalClosingCredit;
                        TxtClosingBalance.Text = closingNet > 0 ? $"+{closingNet:N2} (مدين)" : closingNet < 0 ? $"{closingNet:N2} (دائن)" : "0.00";
                        DgSummaryMovement.ItemsSource = _currentSummaryReport.MovementLines;
                    }

                    // Summary figures have no currency symbol, so any symbols left from a detailed
                    // run are blanked.
                    TxtCurrSymbol1.Text = "";
                    TxtCurrSymbol2.Text = "";
                    TxtCurrSymbol3.Text = "";
                    TxtCurrSymbol4.Text = "";
                    // The balance cards go back to their default colour, so a detailed run's sign
                    // colour does not stay on a summary figure.
                    TxtInitialBalance.ClearValue(TextBlock.ForegroundProperty);
                    TxtClosingBalance.ClearValue(TextBlock.ForegroundProperty);
                }
            }
            catch (Exception ex)
            {
                // On failure, the report field and grid from the previous successful run are left
                // as they were.
                MessageBox.Show($"خطأ أثناء توليد التقرير: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // The mode is read at click time. If the report type was changed without generating,
            // export uses the stored report for that mode, not what the grid shows.
            string mode = GetSelectedReportMode();
            try
            {
                if (mode == "Detailed")
                {
                    // Nothing is exported when no detailed run exists or it has no lines; the
                    // warning returns before any dialog opens.
                    if (_currentDetailedReport == null || _currentDetailedReport.Lines.Count == 0)
                    {
                        MessageBox.Show("لا يوجد بيانات في كشف الحساب لتصديرها إلى Excel", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Only spaces are replaced; other characters in the account name go into the
                    // suggested file name unchanged. The yyyyMMdd date is appended.
                    string safeFileName = _currentDetailedReport.Account.AccountName.Replace(" ", "_");
                    string defaultFileName = $"كشف_حساب_{safeFileName}_{DateTime.Now:yyyyMMdd}.xlsx";
                    var sfd = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "ملف مصنف Excel حقيقي (*.xlsx)|*.xlsx|جميع الملفات (*.*)|*.*",
                        FileName = defaultFileName,
                        Title = "تصدير كشف الحساب التفصيلي إلى Excel (.xlsx)"
                    };

                    // ShowDialog returns a nullable bool, and only true continues. Cancel or
                    // closing the dialog skips the export and the success message.
                    if (sfd.ShowDialog() == true)
                    {
                        PersonalFinanceManager.Services.ExcelExportHelper.ExportAccountStatementToXlsx(_currentDetailedReport, sfd.FileName);
                        MessageBox.Show($"تم تصدير كشف الحساب التفصيلي بصيغة Excel بنجاح!\n\nالمسار: {sfd.FileName}", "تم التصدير بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // The summary field holds whichever summary mode ran last, so the exporter and
                    // file name follow that report's own mode, not the report-type box.
                    if (_currentSummaryReport == null || (_currentSummaryReport.FinalBalanceLines.Count == 0 && _currentSummaryReport.MovementLines.Count == 0))
                    {
                        // This warning fires only when there is no summary report or both line
                        // lists are empty; rows in either list allow export.
                        MessageBox.Show("لا يوجد بيانات إجمالية لتصديرها إلى Excel", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    string reportName = _currentSummaryReport.ReportMode == "FinalBalances" ? "تقرير_الأرصدة_النهائية" : "تقرير_الأرصدة_مع_الحركة";
                    string defaultFileName = $"{reportName}_{DateTime.Now:yyyyMMdd}.xlsx";
                    var sfd = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "ملف مصنف Excel حقيقي (*.xlsx)|*.xlsx|جميع الملفات (*.*)|*.*",
                        FileName = defaultFileName,
                        Title = "تصدير التقرير الإجمالي إلى Excel (.xlsx)"
                    };

                    if (sfd.ShowDialog() == true)
                    {
                        // Any ReportMode other than "FinalBalances" is sent to the movement
                        // exporter.
                        if (_currentSummaryReport.ReportMode == "FinalBalances")
                            PersonalFinanceManager.Services.ExcelExportHelper.ExportSummaryBalancesToXlsx(_currentSummaryReport, sfd.FileName);
                        else
                            PersonalFinanceManager.Services.ExcelExportHelper.ExportSummaryMovementsToXlsx(_currentSummaryReport, sfd.FileName);
                        
                        MessageBox.Show($"تم تصدير التقرير الإجمالي بصيغة Excel بنجاح!\n\nالمسار: {sfd.FileName}", "تم التصدير بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the dialog or either exporter end here, and the success message is
                // not shown.
                MessageBox.Show($"حدث خطأ أثناء تصدير التقرير إلى Excel: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
