/*
 * Shows up to 500 recent transactions, filtered by account and date when the rows are fetched and
 * by type and search text in memory. The same view holds two overlay forms: one adds or edits an
 * income or expense, the other adds or edits a transfer. LoadTransactionsData fetches from
 * FinanceRepository, rebuilds the account combo boxes and passes the rows to ApplyFilter. The type
 * and search handlers only call ApplyFilter, while account and date changes trigger a full reload.
 * Both forms share _editingTransactionId: null makes save add a row, a value makes save update
 * that row, and a successful save clears it and reloads.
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
    public partial class TransactionsView : UserControl
    {
        /// <summary>
        /// Each view instance creates its own repository, and every load, save and delete goes
        /// through it.
        /// </summary>
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Holds the rows from the last repository fetch, which ApplyFilter narrows without
        /// fetching again.
        /// </summary>
        private List<TransactionRecordItem> _allTransactions = new List<TransactionRecordItem>();
        /// <summary>
        /// Sent as the type argument on save; it is set when the add form opens or when an
        /// income/expense row is edited.
        /// </summary>
        private string _currentModalTxType = "Expense";
        /// <summary>
        /// Null means the next save adds a new transaction; a value means the next save updates
        /// that transaction id.
        /// </summary>
        private int? _editingTransactionId = null;
        /// <summary>
        /// True only while the account filter list is being replaced, so the SelectionChanged
        /// events raised by that swap do not start a nested reload.
        /// </summary>
        private bool _isInitializingFilters = false;

        public TransactionsView()
        {
            InitializeComponent();
            // The first load waits for Loaded, and the filter handlers check IsLoaded, so events
            // raised while the XAML is still being built do not reload early.
            this.Loaded += (s, e) => LoadTransactionsData();
        }

        public void LoadTransactionsData()
        {
            try
            {
                var accounts = _repo.GetAccounts();
                
                // The list is rebuilt on each normal call; checking the flag keeps a reload that
                // starts during the rebuild from rebuilding it again.
                if (CmbFilterAccount != null && (CmbFilterAccount.ItemsSource == null || !_isInitializingFilters))
                {
                    _isInitializingFilters = true;
                    // AccountId 0 is the "all accounts" entry; the filter read below turns any value of 0 or
                    // less into a null filter, so this entry never reaches the repository as an
                    // id.
                    var filterAcctList = new List<FinancialAccount> { new FinancialAccount() { AccountId = 0, AccountName = "جميع الحسابات" } };
                    filterAcctList.AddRange(accounts);
                    // The new list holds new objects, so WPF drops the selection: the chosen id is
                    // set back, and the first entry is picked only when there is none (or the
                    // account is gone), so a user's account choice survives a reload.
                    object? chosenAcctId = CmbFilterAccount.SelectedValue;
                    CmbFilterAccount.ItemsSource = filterAcctList;
                    CmbFilterAccount.SelectedValue = chosenAcctId;
                    if (CmbFilterAccount.SelectedIndex < 0) CmbFilterAccount.SelectedIndex = 0;
                    _isInitializingFilters = false;
                }

                // Only a positive int becomes an account filter, so the all-accounts entry (0), an
                // empty selection or a non-int value all give null.
                int? filterAcctId = CmbFilterAccount?.SelectedValue is int val && val > 0 ? val : (int?)null;
                // An unset date picker gives null, and that null is passed through as is.
                DateTime? fromDate = DpFromDate?.SelectedDate;
                DateTime? toDate = DpToDate?.SelectedDate;

                // The type and search filters only see these at most 500 rows, so older matching
                // rows never appear.
                _allTransactions = _repo.GetRecentTransactions(500, filterAcctId, fromDate, toDate);
                ApplyFilter();

                // The form combo boxes get the plain account list without the id-0 entry, so a
                // form cannot save against account 0.
                CmbTxAccount.ItemsSource = accounts;
                CmbFromAccount.ItemsSource = accounts;
                CmbToAccount.ItemsSource = accounts;

                if (accounts.Count > 0)
                {
                    CmbTxAccount.SelectedIndex = 0;
                    CmbFromAccount.SelectedIndex = 0;
                    // The destination defaults to the second account, so a new transfer starts
                    // with two different accounts. With only one account, both combos pick it and
                    // the save is refused as a same-account transfer.
                    if (accounts.Count > 1) CmbToAccount.SelectedIndex = 1;
                    else CmbToAccount.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل سجل العمليات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFilter()
        {
            // Handlers can fire while InitializeComponent is still assigning the named controls;
            // returning here avoids a null dereference.
            if (DgTransactions == null || TxtSearchQuery == null || CmbFilterType == null || _allTransactions == null) return;

            var filtered = _allTransactions.AsEnumerable();

            // 1. Filter by Transaction Type
            var typeItem = CmbFilterType.SelectedItem as ComboBoxItem;
            if (typeItem?.Content is string typeStr)
            {
                // The check matches on a substring of the item's content and tries Income first.
                // Content that contains none of the three words, or no selection at all, leaves
                // every type in the list.
                if (typeStr.Contains("Income")) filtered = filtered.Where(t => t.TransactionType == "Income");
                else if (typeStr.Contains("Expense")) filtered = filtered.Where(t => t.TransactionType == "Expense");
                else if (typeStr.Contains("Transfer")) filtered = filtered.Where(t => t.TransactionType == "Transfer");
            }

            // 2. Filter by Search Query (Category, Account, Details, Description)
            string q = TxtSearchQuery.Text?.Trim() ?? string.Empty;
            // The query is trimmed, so " rent " matches "rent", and a blank or whitespace-only
            // query applies no text filter.
            if (!string.IsNullOrWhiteSpace(q))
            {
                // A row stays if any of the four fields contains the query, ignoring case; a null
                // field simply counts as no match.
                filtered = filtered.Where(t => 
                    (t.CategoryName != null && t.CategoryName.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                    (t.AccountName != null && t.AccountName.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                    (t.DetailsText != null && t.DetailsText.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                    (t.Description != null && t.Description.Contains(q, StringComparison.OrdinalIgnoreCase)));
            }

            // ToList turns the query into a list once, so the grid binds to a snapshot instead of
            // re-running the filters each time it reads the rows.
            DgTransactions.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// The account filter is part of the repository query, so a change here needs a refetch
        /// rather than just ApplyFilter.
        /// </summary>
        private void CmbFilterAccount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitializingFilters && this.IsLoaded)
            {
                LoadTransactionsData();
            }
        }

        /// <summary>
        /// Both date pickers share this handler, and a date change also needs a refetch.
        /// </summary>
        private void DpDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitializingFilters && this.IsLoaded)
            {
                LoadTransactionsData();
            }
        }

        /// <summary>
        /// Type and text filters work on the cached rows only, so no database call is made here.
        /// </summary>
        private void CmbFilterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void TxtSearchQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTransactionsData();
        }

        /// <summary>
        /// Any type other than "Income" gets the expense title. The account selection is not reset,
        /// so the form keeps the account last picked.
        /// </summary>
        public void OpenAddTransactionModal(string type)
        {
            _editingTransactionId = null;
            _currentModalTxType = type;
            TxtTxModalTitle.Text = type == "Income" ? "تسجيل دخل جديد 💰" : "تسجيل مصروف جديد 🛒";
            BtnSaveTx.Content = "حفظ العملية";

            // Categories are reloaded each time the form opens because the list depends on the
            // type.
            var cats = _repo.GetCategories(type);
            CmbTxCategory.ItemsSource = cats;
            if (cats.Count > 0) CmbTxCategory.SelectedIndex = 0;

            // The form starts at 0.00, which the amount check in the save handler rejects, so the
            // user must enter a real amount.
            TxtTxAmount.Text = "0.00";
            TxtTxDescription.Clear();
            TxtTxRef.Clear();
            DpTxDate.SelectedDate = DateTime.Now;

            AddTxModal.Visibility = Visibility.Visible;
        }

        private void BtnOpenIncomeModal_Click(object sender, RoutedEventArgs e)
        {
            OpenAddTransactionModal("Income");
        }

        private void BtnOpenExpenseModal_Click(object sender, RoutedEventArgs e)
        {
            OpenAddTransactionModal("Expense");
        }

        private void BtnCloseTxModal_Click(object sender, RoutedEventArgs e)
        {
            AddTxModal.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveTx_Click(object sender, RoutedEventArgs e)
        {
            // The pattern test also fails when nothing is selected, because SelectedValue is then
            // null.
            if (!(CmbTxAccount.SelectedValue is int acctId))
            {
                MessageBox.Show("يرجى اختيار الحساب المالي", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!(CmbTxCategory.SelectedValue is int catId))
            {
                MessageBox.Show("يرجى اختيار التصنيف/الفئة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // TryParse uses the current culture, so the decimal separator the user types must
            // match it.
            if (!decimal.TryParse(TxtTxAmount.Text, out decimal amt) || amt <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ صحيح أكبر من الصفر", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime pickedDate = DpTxDate.SelectedDate ?? DateTime.Now;
            // The picked date is combined with the current time of day. For example, a picked day
            // with the clock at 14:30:10 saves as that day at 14:30:10. This also happens on edit,
            // so an edited row takes the time it was saved.
            DateTime final = pickedDate.Date.Add(DateTime.Now.TimeOfDay);

            try
            {
                if (_editingTransactionId.HasValue)
                {
                    _repo.UpdateIncomeOrExpenseTransaction(_editingTransactionId.Value, _currentModalTxType, acctId, catId, amt, TxtTxDescription.Text, TxtTxRef.Text, final);
                    MessageBox.Show("تم تحديث العملية بنجاح", "تم التعديل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _repo.AddIncomeOrExpenseTransaction(_currentModalTxType, acctId, catId, amt, TxtTxDescription.Text, TxtTxRef.Text, final);
                    MessageBox.Show("تم حفظ العملية بنجاح", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // These steps run only after the repository call succeeds. On an exception the
                // form stays open and the edit id is kept, so pressing save again retries the same
                // add or update.
                AddTxModal.Visibility = Visibility.Collapsed;
                _editingTransactionId = null;
                LoadTransactionsData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء حفظ العملية: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only the amounts, rate, description and date are reset; the account selections keep
        /// their current values.
        /// </summary>
        public void OpenTransferModal()
        {
            _editingTransactionId = null;
            TxtFromAmount.Text = "0.00";
            TxtToAmount.Text = "0.00";
            TxtExchangeRate.Clear();
            TxtTransferDesc.Clear();
            DpTransferDate.SelectedDate = DateTime.Now;
            TransferModal.Visibility = Visibility.Visible;
        }

        private void BtnOpenTransferModal_Click(object sender, RoutedEventArgs e)
        {
            OpenTransferModal();
        }

        private void BtnCloseTransferModal_Click(object sender, RoutedEventArgs e)
        {
            TransferModal.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Both accounts must be selected as int ids before the same-account check below can
            // compare them.
            if (!(CmbFromAccount.SelectedValue is int fromId) || !(CmbToAccount.SelectedValue is int toId))
            {
                MessageBox.Show("يرجى اختيار الحسابات المعنية بالتحويل", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (fromId == toId)
            {
                MessageBox.Show("لا يمكن التحويل لنفس الحساب!", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(TxtFromAmount.Text, out decimal fromAmt) || fromAmt <= 0)
            {
                MessageBox.Show("يرجى إدخال مبلغ الخصم الصحيح", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The received amount is optional: blank, invalid or non-positive input becomes the
            // sent amount, so sending 100 with this box empty records 100 received.
            if (!decimal.TryParse(TxtToAmount.Text, out decimal toAmt) || toAmt <= 0)
            {
                toAmt = fromAmt; // Fallback to same amount
            }

            // The rate stays null unless a positive number is typed; it is saved as given and not
            // worked out from the two amounts.
            decimal? rate = null;
            if (decimal.TryParse(TxtExchangeRate.Text, out decimal parsedRate) && parsedRate > 0)
            {
                rate = parsedRate;
            }

            DateTime pickedDate = DpTransferDate.SelectedDate ?? DateTime.Now;
            DateTime final = pickedDate.Date.Add(DateTime.Now.TimeOfDay);

            try
            {
                if (_editingTransactionId.HasValue)
                {
                    _repo.UpdateTransferTransaction(_editingTransactionId.Value, fromId, toId, fromAmt, toAmt, rate, TxtTransferDesc.Text, final);
                    MessageBox.Show("تم تحديث التحويل المالي بنجاح", "تم التعديل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _repo.AddTransferTransaction(fromId, toId, fromAmt, toAmt, rate, TxtTransferDesc.Text, final);
                    MessageBox.Show("تم تنفيذ التحويل بين الحسابين بنجاح", "تم التحويل", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                TransferModal.Visibility = Visibility.Collapsed;
                _editingTransactionId = null;
                LoadTransactionsData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تنفيذ التحويل: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnEditTransaction_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the grid row it sits in, and that row supplies the id to
            // edit.
            if (sender is Button btn && btn.DataContext is TransactionRecordItem record)
            {
                try
                {
                    _editingTransactionId = record.TransactionId;
                    var details = _repo.GetTransactionDetailsForEdit(record.TransactionId);
                    
                    if (details.Type == "Transfer")
                    {
                        // It is a Transfer
                        TxtFromAmount.Text = $"{details.FromAmt ?? details.Amt:F2}";
                        TxtToAmount.Text = $"{details.ToAmt ?? details.Amt:F2}";
                        TxtExchangeRate.Text = details.Rate.HasValue ? $"{details.Rate.Value}" : "";
                        TxtTransferDesc.Text = details.Desc;
                        DpTransferDate.SelectedDate = details.Date;
                        
                        // An account combo is only changed when the stored row has that account;
                        // otherwise it keeps its current selection.
                        if (details.FromAcctId.HasValue) CmbFromAccount.SelectedValue = details.FromAcctId.Value;
                        if (details.ToAcctId.HasValue) CmbToAccount.SelectedValue = details.ToAcctId.Value;
                        
                        TransferModal.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Income or Expense
                        _currentModalTxType = details.Type;
                        TxtTxModalTitle.Text = details.Type == "Income" ? "تعديل عملية الدخل ✏️" : "تعديل عملية المصروف ✏️";
                        BtnSaveTx.Content = "تحديث العملية";

                        // The category list is loaded before the stored category is selected, so
                        // SelectedValue can find the match in the new list.
                        var cats = _repo.GetCategories(details.Type);
                        CmbTxCategory.ItemsSource = cats;

                        if (details.AcctId.HasValue) CmbTxAccount.SelectedValue = details.AcctId.Value;
                        if (details.CatId.HasValue) CmbTxCategory.SelectedValue = details.CatId.Value;
                        // The amount is shown with two decimals and parsed back by the save
                        // handler.
                        TxtTxAmount.Text = $"{details.Amt:F2}";
                        TxtTxDescription.Text = details.Desc;
                        TxtTxRef.Text = details.Ref;
                        DpTxDate.SelectedDate = details.Date;

                        AddTxModal.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("خطأ أثناء تحميل بيانات العملية للتعديل: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnDeleteTransaction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TransactionRecordItem record)
            {
                // The delete is confirmed with a Yes/No prompt, and only Yes goes on to delete.
                var res = MessageBox.Show($"هل أنت أسباب من حذف هذه العملية رقم ({record.TransactionId})؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    try
                    {
                        _repo.DeleteTransaction(record.TransactionId);
                        // The grid is reloaded before the success message appears, so the deleted
                        // row is already gone when the user sees it.
                        LoadTransactionsData();
                        MessageBox.Show("تم حذف العملية بنجاح", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("خطأ أثناء الحذف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
