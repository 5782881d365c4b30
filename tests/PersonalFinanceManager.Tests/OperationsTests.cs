/*
 * Exercises the repository operations beyond plain entries: debts, gold holdings, budgets,
 * recurring bills, backup and restore, and clearing all activity. The constructor seeds a USD bank
 * account that opens at 1000 and one expense category. Each test checks the operation's own
 * records and also the bank's live balance, which these operations change by posting cash.
 */
using PersonalFinanceManager.Data;
using Xunit;

namespace PersonalFinanceManager.Tests;

public class OperationsTests : TestDatabase
{
    private readonly int _usd, _bank, _food;

    public OperationsTests()
    {
        _usd = Currency("USD");
        _bank = Account("Bank", _usd, 1000m);
        _food = Category("Food", "Expense");
    }

    [Fact]
    public void DebtsPostTheirCashAndSettleWhenPaidOff()
    {
        // A receivable takes cash out of the bank and a payable brings cash in: 1000 - 100 + 40 =
        // 940.
        Repo.AddDebt("Ali", "Receivable", _bank, 100m, "2026-03-01", null);
        Repo.AddDebt("Sara", "Payable", _bank, 40m, null, null);
        Assert.Equal(1000m - 100m + 40m, Balance(_bank));

        int ali = Repo.GetDebts("Receivable").Single().DebtId;
        // A payment on a receivable brings cash back and lowers the amount left: 100 - 30 = 70,
        // still Active.
        Repo.AddDebtPayment(ali, _bank, 30m, null);
        var open = Repo.GetDebts("Receivable", "Active").Single();
        Assert.Equal((70m, "Active"), (open.RemainingAmount, open.Status));

        // This payment of 80 is more than the 70 still owed. The remaining amount stops at 0 with
        // status Settled, while the bank receives the full 80: 940 + 30 + 80 = 1050.
        Repo.AddDebtPayment(ali, _bank, 80m, null);
        var settled = Repo.GetDebts("All", "Settled").Single();
        Assert.Equal((0m, "Settled"), (settled.RemainingAmount, settled.Status));
        Assert.Equal(940m + 30m + 80m, Balance(_bank));

        // Raising the original amount to 120 leaves the remaining amount at 0.
        Repo.UpdateDebt(ali, "Ali K", "Receivable", _bank, 120m, null, "late");
        var edited = Repo.GetDebts().Single(d => d.DebtId == ali);
        Assert.Equal(("Ali K", 120m, "late", 0m), (edited.PersonName, edited.OriginalAmount, edited.Notes, edited.RemainingAmount));

        Repo.DeleteDebt(ali);
        Assert.Equal("Sara", Repo.GetDebts().Single().PersonName);
        // The bank stays at 1050 after the delete, so cash already posted for the debt remains.
        Assert.Equal(1050m, Balance(_bank));
    }

    [Fact]
    public void GoldBuysAndSellsMoveWeightCashAndThePortfolioValue()
    {
        Repo.AddGoldAsset("Ring", "Jewelry", 18, _usd, null);
        int ring = Repo.GetGoldAssets().Single().GoldAssetId;
        Repo.UpdateGoldAsset(ring, "Gold ring", "Jewelry", 21, _usd, "gift");

        // Purchase total is weight times price plus the three charges: 10 × 50 + 20 + 5 + 3 = 528.
        // The sale of 4 g at 60 brings in 240.
        Repo.AddGoldTransaction(ring, "Purchase", 10m, 50m, 20m, 5m, 3m, _bank, null);
        Repo.AddGoldTransaction(ring, "Sale", 4m, 60m, 0m, 0m, 0m, _bank, null);
        var asset = Repo.GetGoldAssets().Single();
        Assert.Equal(("Gold ring", 21, 6m, "gift"), (asset.AssetName, asset.Purity, asset.Weight, asset.Notes));
        // Weight falls to 10 - 4 = 6 g, and the bank ends at 1000 - 528 + 240 = 712.
        Assert.Equal(1000m - 528m + 240m, Balance(_bank));
        Assert.Equal(528m, Repo.GetGoldTransactions(ring).Single(t => t.TransactionType == "Purchase").TotalAmount);

        // Without a market price the holding is valued at the average purchase price.
        Assert.Equal(300m, Repo.GetGoldPortfolioSummary().EstimatedCurrentMarketValue);
        // Before this price was added the 6 g were valued at 6 × 50 = 300. A price for purity 21
        // in USD now takes over.
        Repo.AddGoldPrice(21, _usd, 70m, "Market", null, null);
        Assert.Equal(70m, Repo.GetGoldPrices().Single().PricePerGram);
        var summary = Repo.GetGoldPortfolioSummary();
        // Cost is purchases minus sales, 528 - 240 = 288. Value is 6 × 70 = 420, so the unrealised
        // gain is 420 - 288 = 132.
        Assert.Equal((6m, 288m, 420m, 132m, 1), (summary.TotalWeightGrams, summary.TotalPurchaseCost, summary.EstimatedCurrentMarketValue, summary.UnrealizedProfitLoss, summary.TotalAssetItemsCount));

        Repo.DeleteGoldAsset(ring);
        Assert.Empty(Repo.GetGoldAssets());
        // Deleting the asset also removes its transactions.
        Assert.Empty(Repo.GetGoldTransactions());
    }

    [Fact]
    public void BudgetsSpendOnlyTheirCategoriesExpensesWithinTheirDays()
    {
        int transport = Category("Transport", "Expense");
        int fun = Category("Fun", "Expense");
        Repo.AddBudget("January", Day(1, 1), Day(1, 31), 500m, _usd, new List<int> { _food, transport }, null);
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 20m, null, null, Day(1, 5));
        // At 23:00 on 31 January this expense still counts, so the budget's end date covers the
        // whole day.
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, transport, 30m, null, null, new DateTime(2026, 1, 31, 23, 0, 0));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 100m, null, null, Day(2, 1));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, fun, 7m, null, null, Day(1, 10));
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _food, 9m, null, null, Day(1, 11));

        var budget = Repo.GetBudgets().Single();
        // Only food 20 and transport 30 count. The February food expense, the category outside the
        // budget and the income booked under food are left out.
        Assert.Equal((50m, 500m, "USD"), (budget.SpentAmount, budget.Amount, budget.CurrencyCode));
        // A currency used by a budget cannot be deleted.
        Assert.False(Repo.DeleteCurrency(_usd, out _));

        Repo.DeleteBudget(budget.BudgetId);
        Assert.Empty(Repo.GetBudgets());
        Repo.AddCategory("Spare", "Expense", "");
        int spare = Repo.GetCategories("Expense").Single(c => c.CategoryName == "Spare").CategoryId;
        Repo.AddBudget("Feb", Day(2, 1), Day(2, 28), 1m, _usd, new List<int> { spare }, null);
        Repo.DeleteBudget(Repo.GetBudgets().Single().BudgetId);
        // Once its only budget is deleted, the category can be deleted.
        Assert.True(Repo.DeleteCategory(spare, out _));
    }

    [Fact]
    public void DueRecurringBillsPostOnceAtStartAndMoveAMonthOn()
    {
        Repo.AddRecurringTransaction("Rent", "Expense", _bank, _food, 300m, "Monthly", DateTime.Today, null);

        DatabaseInitializer.Initialize();
        // Running Initialize twice posts the due bill only once, as the single transaction below
        // shows.
        DatabaseInitializer.Initialize();

        var posted = Repo.GetRecentTransactions().Single();
        Assert.Equal(("[عملية متكررة تلقائية] Rent", 300m, "Bank"), (posted.Description, posted.Amount, posted.AccountName));
        // The next date moves one calendar month on and is stored as yyyy-MM-dd text.
        Assert.Equal(DateTime.Today.AddMonths(1).ToString("yyyy-MM-dd"), Repo.GetRecurringTransactions().Single().NextDate);
        Assert.Equal(700m, Balance(_bank));
    }

    [Fact]
    public void RestoreBringsBackTheBackedUpData()
    {
        string backup = Path.Combine(Path.GetTempPath(), $"pfm_backup_{Guid.NewGuid():N}.db");
        try
        {
            Repo.BackupDatabase(backup);
            Currency("EUR");
            Assert.Equal(2, Repo.GetCurrencies().Count);

            // Restoring replaces the data with the backup taken before EUR was added, leaving only
            // USD.
            Repo.RestoreDatabase(backup);
            Assert.Equal("USD", Repo.GetCurrencies().Single().Code);
        }
        finally
        {
            File.Delete(backup);
        }
    }

    [Fact]
    public void ClearingOperationsKeepsMasterDataAndZeroesGold()
    {
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 20m, null, null, Day(1, 5));
        Repo.AddDebt("Ali", "Receivable", _bank, 100m, null, null);
        Repo.AddGoldAsset("Ring", "Jewelry", 21, _usd, null);
        Repo.AddGoldTransaction(Repo.GetGoldAssets().Single().GoldAssetId, "Purchase", 2m, 50m, 0m, 0m, 0m, _bank, null);
        Repo.AddGoldPrice(21, _usd, 70m, "Market", null, null);
        Repo.AddBudget("Jan", Day(1, 1), Day(1, 31), 5m, _usd, new List<int> { _food }, null);
        Repo.AddRecurringTransaction("Rent", "Expense", _bank, _food, 9m, "Monthly", Day(12, 1), null);

        Repo.ClearAllTransactionsAndOperations();

        // The bank returns to its opening 1000, and currencies and categories are kept.
        Assert.Equal(1000m, Balance(_bank));
        Assert.Single(Repo.GetCurrencies());
        Assert.Single(Repo.GetCategories());
        // The gold asset itself is kept, but its weight returns to 0.
        Assert.Equal(0m, Repo.GetGoldAssets().Single().Weight);
        Assert.Empty(Repo.GetRecentTransactions());
        Assert.Empty(Repo.GetDebts());
        Assert.Empty(Repo.GetGoldPrices());
        Assert.Empty(Repo.GetBudgets());
        Assert.Empty(Repo.GetRecurringTransactions());
        // Nothing refers to the food category any more, so it can be deleted.
        Assert.True(Repo.DeleteCategory(_food, out _));
    }
}
