/*
 * Lists debts and advances in a WPF user control, filters them in memory, and uses overlay panels
 * to add, edit, pay off or delete a debt through a FinanceRepository. LoadDebtsData fetches the
 * accounts and the full debt list, and ApplyFilter then narrows that cached list for the grid
 * while computing the totals from the unfiltered list. Add and edit share one panel and one save
 * handler, told apart by _editingDebtId. The payment panel keeps its target debt in
 * _selectedDebtForPayment. Each successful save, payment or delete reloads everything from the
 * repository so the grid and totals match stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;
using PersonalFinanceManager.Services;

namespace PersonalFinanceManager.Views
{
    public partial class DebtsView : UserControl
    {
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Unfiltered cache from the last load. Filters and summary totals both read it, and it
        /// stays null until the first successful load.
        /// </summary>
        private List<DebtItem> _allDebts;
        /// <summary>
        /// Null means the shared panel is adding a new debt; a value means it is editing the debt
        /// with that id. The edit button sets it, and closing or saving the panel clears it.
        /// </summary>
        private int? _editingDebtId = null;
        /// <summary>
        /// Debt targeted by the open payment panel. The payment save handler returns without doing
        /// anything while this is null.
        /// </summary>
        private DebtItem _selectedDebtForPayment;

        public DebtsView()
        {
            InitializeComponent();
            // Data loads on Loaded rather than in the constructor. WPF can raise Loaded again when
            // the control re-enters the visual tree, and each time it reloads.
            Loaded += (s, e) => LoadDebtsData();
        }

        /// <summary>
        /// Public so callers can force a reload. Any repository exception is shown in an error
        /// dialog, and the grid keeps its previous contents.
        /// </summary>
        public void LoadDebtsData()
        {
            try
            {
                // تحميل الحسابات في ComboBoxes
                var accounts = _repo.GetAccounts();
                // Both combo boxes share one list object. Later handlers only match their `is
                // List<FinancialAccount>` checks if the repository returns that concrete type.
                CmbDebtAccount.ItemsSource = accounts;
                CmbPaymentAccount.ItemsSource = accounts;

                // With no accounts, nothing is selected, and both save handlers then warn about a
                // missing account.
                if (accounts.Count > 0)
                {
                    CmbDebtAccount.SelectedIndex = 0;
                    CmbPaymentAccount.SelectedIndex = 0;
                }

                // تحميل الديون والسلف
                _allDebts = _repo.GetDebts("All", "All");
                ApplyFilter();
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء تحميل بيانات الديون والسلف: " + ex.Message, "خطأ في النظام", null);
            }
        }

        private void ApplyFilter()
        {
            // Selection and text events can fire while the XAML is still loading, before data or
            // the grid exist, so this guard skips filtering until both are present.
            if (_allDebts == null || DgDebts == null) return;

            var filtered = _allDebts.AsEnumerable();

            // تصفية حسب النوع
            if (CmbFilterType.SelectedItem is ComboBoxItem typeItem && typeItem.Tag is string typeTag)
            {
                // Any other tag, such as an "all" item, applies no type filter.
                if (typeTag == "Receivable" || typeTag == "Payable")
                {
                    filtered = filtered.Where(d => d.DebtType == typeTag);
                }
            }

            // تصفية حسب الحالة
            if (CmbFilterStatus.SelectedItem is ComboBoxItem statusItem && statusItem.Tag is string statusTag)
            {
                if (statusTag == "Active" || statusTag == "Settled")
                {
                    filtered = filtered.Where(d => d.Status == statusTag);
                }
            }

            // بحث بالاسم
            string query = TxtSearchQuery?.Text?.Trim() ?? "";
            // A debt matches if its person name, account name or notes contain the query, ignoring
            // case. For example, "ali" matches a person named "Ali Hasan".
            if (!string.IsNullOrWhiteSpace(query))
            {
                filtered = filtered.Where(d => 
                    (d.PersonName != null && d.PersonName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (d.AccountName != null && d.AccountName.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                    (d.Notes != null && d.Notes.Contains(query, StringComparison.OrdinalIgnoreCase))
                );
            }

            // ToList materializes the deferred query, so the grid gets a fixed snapshot of the
            // current filter.
            DgDebts.ItemsSource = filtered.ToList();

            // تحديث إحصائيات المبالغ المستحقة التحصيل مقابل المستحقة الدفع
            decimal totalReceivables = _allDebts.Where(d => d.DebtType == "Receivable").Sum(d => d.RemainingAmount);
            decimal totalPayable = _allDebts.Where(d => d.DebtType == "Payable").Sum(d => d.RemainingAmount);
            decimal netBalance = totalReceivables - totalPayable;
            int activeCount = _allDebts.Count(d => d.Status == "Active");

            // N2 uses the current culture and two decimals, for example 1,500.00.
            TxtTotalReceivables.Text = $"{totalReceivables:N2}";
            TxtTotalPayable.Text = $"{totalPayable:N2}";
            TxtNetDebtBalance.Text = $"{netBalance:N2}";
            TxtActiveCount.Text = $"{activeCount}";
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void TxtSearchQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadDebtsData();
        }

        // ==========================================
        // نافذة إضافة وتعديل دين جديد / سلفة
        // ==========================================
        private void BtnOpenAddDebtModal_Click(object sender, RoutedEventArgs e)
        {
            // Switches the shared panel to add mode, which the save handler detects.
            _editingDebtId = null;
            TxtAddDebtModalTitle.Text = "إضافة دين / سلفة جديدة 🤝";
            BtnSaveDebtModal.Content = "حفظ وتغذية الحساب";

            TxtPersonName.Clear();
            TxtOriginalAmount.Clear();
            DpDueDate.SelectedDate = null;
            TxtDebtNotes.Clear();

            if (CmbDebtAccount.ItemsSource is List<FinancialAccount> accounts && accounts.Count > 0)
            {
                CmbDebtAccount.SelectedIndex = 0;
            }

            AddDebtModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddDebtModal_Click(object sender, RoutedEventArgs e)
        {
            AddDebtModal.Visibility = Visibility.Collapsed;
            _editingDebtId = null;
        }

        // ==========================================
        // تعديل بيانات دين
        // ==========================================
        private void BtnEditDebt_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the grid row's DebtItem, so the handler knows which debt
            // was clicked.
            if (sender is Button btn && btn.DataContext is DebtItem debt)
            {
                _editingDebtId = debt.DebtId;
                TxtAddDebtModalTitle.Text = "تعديل بيانات الدين ✏️";
                BtnSaveDebtModal.Content = "تحديث وتعديل الدين";

                TxtPersonName.Text = debt.PersonName;
                // N2 adds group separators, for example 1500 becomes "1,500.00". decimal.TryParse
                // in the save handler accepts them under the same culture.
                TxtOriginalAmount.Text = $"{debt.OriginalAmount:N2}";

                // تحويل تاريخ الاستحقاق النصي إلى ويندوز DatePicker
                if (!string.IsNullOrWhiteSpace(debt.DueDate) && 
                    DateTime.TryParse(debt.DueDate, out DateTime dt))
                {
                    DpDueDate.SelectedDate = dt;
                }
                else
                {
                    DpDueDate.SelectedDate = null;
                }

                TxtDebtNotes.Text = debt.Notes;

                // ضبط ComboBox نوع الدين
                CmbDebtType.SelectedIndex = debt.DebtType == "Receivable" ? 0 : 1;

                // ضبط ComboBox الحساب المالي
                if (CmbDebtAccount.ItemsSource is List<FinancialAccount> accounts)
                {
                    // If the debt's account is not in the list, the combo box keeps its previous
                    // selection.
                    int accIndex = accounts.FindIndex(a => a.AccountId == debt.AccountId);
                    if (accIndex >= 0) CmbDebtAccount.SelectedIndex = accIndex;
                }

                AddDebtModal.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Checks run in order: name, then account, then amount. The first failure warns and
        /// returns before any repository call.
        /// </summary>
        private void BtnSaveDebt_Click(object sender, RoutedEventArgs e)
        {
            string personName = TxtPersonName.Text.Trim();
            if (string.IsNullOrWhiteSpace(personName))
            {
                ModernDialog.ShowWarning("يرجى إدخال اسم الشخص أو الجهة", "تنبيه", null);
                return;
            }

            // A missing selection or a non-positive account id is rejected.
            if (!(CmbDebtAccount.SelectedValue is int accountId) || accountId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار الحساب المالي المرتبط بالدين", "تنبيه", null);
                return;
            }

            if (!decimal.TryParse(TxtOriginalAmount.Text, out decimal amount) || amount <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال مبلغ صحيح أكبر من الصفر", "تنبيه", null);
                return;
            }

            // Falls back to "Receivable" when no type item or tag is selected.
            string debtType = CmbDebtType.SelectedItem is ComboBoxItem item && item.Tag != null
                ? item.Tag.ToString()
                : "Receivable";

            // The due date is saved as a yyyy-MM-dd string, or null when no date is picked. This
            // matches the text that the edit handler parses back.
            string dueDateFormatted = DpDueDate.SelectedDate.HasValue
                ? DpDueDate.SelectedDate.Value.ToString("yyyy-MM-dd")
                : null;
            string notes = TxtDebtNotes.Text.Trim();

            try
            {
                if (_editingDebtId.HasValue)
                {
                    _repo.UpdateDebt(_editingDebtId.Value, personName, debtType, accountId, amount, dueDateFormatted, notes);
                    ModernDialog.ShowSuccess("تم تحديث بيانات الدين بنجاح!", "تم التعديل ✏️", null);
                }
                else
                {
                    _repo.AddDebt(personName, debtType, accountId, amount, dueDateFormatted, notes);
                    ModernDialog.ShowSuccess("تم تسديد/تغذية الحساب المالي وإضافة الدين بنجاح!", "تم الحفظ 🤝", null);
                }

                // The panel closes and the mode resets only on success. After an exception the
                // panel stays open with the input intact.
                AddDebtModal.Visibility = Visibility.Collapsed;
                _editingDebtId = null;
                LoadDebtsData();
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء حفظ الدين: " + ex.Message, "خطأ في النظام", null);
            }
        }

        // ==========================================
        // تسجيل تسديد دفعة (تحصيل أو سداد)
        // ==========================================
        private void BtnOpenPaymentModal_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DebtItem debt)
            {
                _selectedDebtForPayment = debt;

                TxtPaymentModalTitle.Text = "تسديد دفعة دين - [" + debt.PersonName + "]";
                TxtPaymentInfoText.Text = $"المبلغ المتبقي: {debt.RemainingAmount:N2} {debt.CurrencyCode}";
                // Prefilled with the full remaining amount, so the default action settles the debt
                // completely.
                TxtPaymentAmount.Text = $"{debt.RemainingAmount:N2}";
                TxtPaymentNotes.Clear();

                // ضبط ComboBox حساب السداد على حساب الدين الأساسي أولاً
                if (CmbPaymentAccount.ItemsSource is List<FinancialAccount> accounts)
                {
                    // Defaults to the debt's own account, or to the first account when that one is
                    // absent.
                    int accIndex = accounts.FindIndex(a => a.AccountId == debt.AccountId);
                    if (accIndex >= 0) CmbPaymentAccount.SelectedIndex = accIndex;
                    else if (accounts.Count > 0) CmbPaymentAccount.SelectedIndex = 0;
                }

                PaymentModal.Visibility = Visibility.Visible;
            }
        }

        private void BtnClosePaymentModal_Click(object sender, RoutedEventArgs e)
        {
            PaymentModal.Visibility = Visibility.Collapsed;
            _selectedDebtForPayment = null;
        }

        private void BtnSavePayment_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDebtForPayment == null) return;

            if (!(CmbPaymentAccount.SelectedValue is int accountId) || accountId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار الحساب المالي المرتبط بالتسديد", "تنبيه", null);
                return;
            }

            if (!decimal.TryParse(TxtPaymentAmount.Text, out decimal amount) || amount <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال مبلغ سداد صحيح", "تنبيه", null);
                return;
            }

            // Overpayment is rejected against the remaining amount cached when the panel opened.
            // With 250.00 remaining, 300 triggers this warning and 250 is accepted.
            if (amount > _selectedDebtForPayment.RemainingAmount)
            {
                ModernDialog.ShowWarning($"مبلغ السداد أكبر من المتبقي الحالي ({_selectedDebtForPayment.RemainingAmount:N2})", "تنبيه", null);
                return;
            }

            try
            {
                // Notes are passed untrimmed here, unlike the debt notes in the save handler.
                _repo.AddDebtPayment(_selectedDebtForPayment.DebtId, accountId, amount, TxtPaymentNotes.Text);
                PaymentModal.Visibility = Visibility.Collapsed;
                _selectedDebtForPayment = null;
                // Reloads before the success dialog appears, so the grid already shows the new
                // remaining amount.
                LoadDebtsData();
                ModernDialog.ShowSuccess("تم تسديد الدفعة وتغذية/خصم الحساب المالي بنجاح!", "تم التسديد 💵", null);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء تسجيل تسديد الدين: " + ex.Message, "خطأ في النظام", null);
            }
        }

        // ==========================================
        // حذف الدين بالكامل
        // ==========================================
        private void BtnDeleteDebt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DebtItem debt)
            {
                // The repository delete runs only after the user confirms.
                bool confirmed = ModernDialog.ShowConfirm(
                    "هل أنت تأكد من حذف سجل الدين المالي الخاص بـ (" + debt.PersonName + ")؟",
                    "تأكيد الحذف النهائي",
                    null);

                if (confirmed)
                {
                    try
                    {
                        _repo.DeleteDebt(debt.DebtId);
                        LoadDebtsData();
                        ModernDialog.ShowSuccess("تم حذف الدين بنجاح", "تم الحذف", null);
                    }
                    catch (Exception ex)
                    {
                        ModernDialog.ShowError("خطأ أثناء حذف الدين: " + ex.Message, "خطأ في النظام", null);
                    }
                }
            }
        }
    }
}
