/*
 * Checks how income, expense and transfer entries change live balances, and how entries are loaded
 * for editing, updated and deleted. It also covers how the recent list filters them and what
 * deleting an account removes with it. The constructor sets up a USD bank at 1000, a SAR cash
 * account at 50, and one income and one expense category.
 */
using Xunit;

namespace PersonalFinanceManager.Tests;

public class TransactionTests : TestDatabase
{
    private readonly int _usd, _sar, _bank, _cash, _salary, _food;

    public TransactionTests()
    {
        _usd = Currency("USD");
        _sar = Currency("SAR");
        _bank = Account("Bank", _usd, 1000m);
        _cash = Account("Cash", _sar, 50m);
        _salary = Category("Salary", "Income");
        _food = Category("Food", "Expense");
    }

    [Fact]
    public void LiveBalanceAddsIncomeAndTransfersInAndTakesExpenseAndTransfersOut()
    {
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 200m, "pay", null, Day(1, 1));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 50m, null, null, Day(1, 2));
        // Each side of a transfer carries its own amount: 100 USD leaves the bank and 375 SAR
        // reaches cash.
        Repo.AddTransferTransaction(_bank, _cash, 100m, 375m, 3.75m, null, Day(1, 3));
        // A transfer can also be stored without a rate.
        Repo.AddTransferTransaction(_cash, _bank, 75m, 20m, null, null, Day(1, 4));

        // The bank is 1000 + 200 - 50 - 100 + 20 = 1070, and cash is 50 + 375 - 75 = 350.
        Assert.Equal(1000m + 200m - 50m - 100m + 20m, Balance(_bank));
        Assert.Equal(50m + 375m - 75m, Balance(_cash));
    }

    [Fact]
    public void EditsGoThroughTheEditDetailsAndReplaceTheOldFigures()
    {
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 50m, "lunch", "R1", Day(1, 2));
        Repo.AddTransferTransaction(_bank, _cash, 100m, 375m, 3.75m, "move", Day(1, 3));
        var recent = Repo.GetRecentTransactions();
        int expenseId = recent.Single(t => t.TransactionType == "Expense").TransactionId;
        int transferId = recent.Single(t => t.TransactionType == "Transfer").TransactionId;

        var e = Repo.GetTransactionDetailsForEdit(expenseId);
        Assert.Equal(("Expense", _bank, _food, 50m, "lunch", "R1", Day(1, 2)), (e.Type, e.AcctId, e.CatId, e.Amt, e.Desc, e.Ref, e.Date));
        // The expense becomes an income of 30 on the cash account.
        Repo.UpdateIncomeOrExpenseTransaction(expenseId, "Income", _cash, _salary, 30m, e.Desc, e.Ref, e.Date);

        var t = Repo.GetTransactionDetailsForEdit(transferId);
        Assert.Equal((_bank, _cash, 100m, 375m, 3.75m), (t.FromAcctId, t.ToAcctId, t.FromAmt, t.ToAmt, t.Rate));
        // A transfer has no single account id, only its two sides.
        Assert.Null(t.AcctId);
        Repo.UpdateTransferTransaction(transferId, _cash, _bank, 40m, 10m, null, t.Desc, t.Date);

        // Only the new figures count after both edits: bank 1000 + 10 = 1010, and cash 50 + 30 -
        // 40 = 40.
        Assert.Equal(1000m + 10m, Balance(_bank));
        Assert.Equal(50m + 30m - 40m, Balance(_cash));
        Assert.Null(Repo.GetTransactionDetailsForEdit(transferId).Rate);
    }

    [Fact]
    public void DeletingATransactionRemovesItsEntryAndTransfer()
    {
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 200m, null, null, Day(1, 1));
        Repo.AddTransferTransaction(_bank, _cash, 100m, 375m, 3.75m, null, Day(1, 3));
        foreach (var t in Repo.GetRecentTransactions()) Repo.DeleteTransaction(t.TransactionId);

        Assert.Empty(Repo.GetRecentTransactions());
        Assert.Equal(1000m, Balance(_bank));
        Assert.Equal(50m, Balance(_cash));
        // With its income deleted, the salary category is no longer in use.
        Assert.True(Repo.DeleteCategory(_salary, out _));
    }

    [Fact]
    public void RecentTransactionsFilterByAccountOnEitherTransferSideAndByWholeDays()
    {
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 200m, null, null, Day(1, 1));
        Repo.AddIncomeOrExpenseTransaction("Expense", _cash, _food, 5m, "tea", null, new DateTime(2026, 1, 2, 23, 30, 0));
        Repo.AddTransferTransaction(_bank, _cash, 100m, 375m, 3.75m, null, Day(1, 3));

        var cash = Repo.GetRecentTransactions(accountId: _cash);
        // Cash is the receiving side of the transfer, yet the transfer is listed. The order is
        // newest first, so the 3 January transfer comes before the 2 January expense.
        Assert.Equal(new[] { "Transfer", "Expense" }, cash.Select(t => t.TransactionType));
        Assert.Equal("من Bank إلى Cash", cash[0].DetailsText);
        Assert.Equal((5m, "SAR", "Food"), (cash[1].Amount, cash[1].CurrencyCode, cash[1].CategoryName));

        // Both bounds are noon on 2 January, yet the 23:30 expense is returned, so the range
        // covers whole days.
        var days = Repo.GetRecentTransactions(fromDate: Day(1, 2), toDate: Day(1, 2));
        Assert.Equal("tea", days.Single().Description);
        Assert.Equal(2, Repo.GetRecentTransactions(limit: 2).Count);
    }

    [Fact]
    public void DeletingAnAccountTakesItsTransactionsTransfersDebtsGoldAndBillsWithIt()
    {
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 200m, null, null, Day(1, 1));
        Repo.AddTransferTransaction(_cash, _bank, 10m, 2m, null, null, Day(1, 3));
        Repo.AddDebt("Ali", "Receivable", _bank, 40m, null, null);
        Repo.AddDebtPayment(Repo.GetDebts().Single().DebtId, _bank, 10m, null);
        Repo.AddGoldAsset("Ring", "Jewelry", 21, _usd, null);
        Repo.AddGoldTransaction(Repo.GetGoldAssets().Single().GoldAssetId, "Purchase", 2m, 50m, 0m, 0m, 0m, _bank, null);
        Repo.AddRecurringTransaction("Rent", "Expense", _bank, _food, 9m, "Monthly", Day(12, 1), null);

        Repo.DeleteAccountCascade(_bank);

        Assert.Equal(_cash, Repo.GetAccounts().Single().AccountId);
        // The cash-to-bank transfer is removed too, so cash returns to its opening 50.
        Assert.Equal(50m, Balance(_cash));
        Assert.Empty(Repo.GetRecentTransactions());
        Assert.Empty(Repo.GetDebts());
        Assert.Empty(Repo.GetGoldTransactions());
        Assert.Empty(Repo.GetRecurringTransactions());
    }
}
