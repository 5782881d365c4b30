using Xunit;

namespace PersonalFinanceManager.Tests;

public class ReportTests : TestDatabase
{
    private readonly int _bank, _cash, _card, _salary, _food, _transport;

    public ReportTests()
    {
        int usd = Currency("USD"), sar = Currency("SAR");
        _bank = Account("Bank", usd, 1000m);
        _cash = Account("Cash", sar, 50m);
        _card = Account("Card", usd, -300m);
        _salary = Category("Salary", "Income");
        _food = Category("Food", "Expense");
        _transport = Category("Transport", "Expense");

        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 200m, "pay", null, Day(1, 1));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 50m, "shop", null, Day(1, 5));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _transport, 20m, "bus", null, Day(1, 6));
        Repo.AddTransferTransaction(_bank, _cash, 100m, 375m, 3.75m, null, Day(1, 10));
        Repo.AddIncomeOrExpenseTransaction("Expense", _bank, _food, 30m, null, null, Day(2, 1));
        Repo.AddIncomeOrExpenseTransaction("Income", _bank, _salary, 10m, null, null, Day(2, 2));
    }

    [Fact]
    public void StatementCarriesTheOpeningBalanceToTheFromDateAndRunsTheBalance()
    {
        var r = Repo.GetAccountStatement(_bank, Day(1, 5), Day(1, 31));

        Assert.Equal((1200m, 0m, 170m, 1030m), (r.InitialBalanceAtStart, r.TotalInflows, r.TotalOutflows, r.FinalClosingBalance));
        Assert.Equal(new[] { 1150m, 1130m, 1030m }, r.Lines.Select(l => l.RunningBalance));
        Assert.Equal(("تحويل صادر", "تحويل صادر إلى Cash"), (r.Lines[2].TypeArabic, r.Lines[2].Description));
        Assert.Equal($"+{1200m:N2} (مدين)", r.FormattedInitialBalance);

        var usd = r.CurrencySummaries.Single();
        Assert.Equal(("USD", 1200m, 0m, 170m, 1030m), (usd.CurrencyCode, usd.InitialBalance, usd.TotalInflows, usd.TotalOutflows, usd.FinalClosingBalance));

        var cash = Repo.GetAccountStatement(_cash, Day(1, 1), Day(1, 31));
        Assert.Equal(("تحويل وارد", 375m, "SAR", 425m), (cash.Lines.Single().TypeArabic, cash.Lines.Single().Inflow, cash.Lines.Single().CurrencyCode, cash.FinalClosingBalance));
        var sar = cash.CurrencySummaries.Single();
        Assert.Equal(("SAR", 375m, 425m), (sar.CurrencyCode, sar.TotalInflows, sar.FinalClosingBalance));
        var card = Repo.GetAccountStatement(_card);
        Assert.Equal($"{-300m:N2} (دائن)", card.FormattedClosingBalance);
    }

    [Fact]
    public void AllAccountStatementsSumOpeningBalancesPerCurrency()
    {
        var r = Repo.GetAccountStatement(0);

        Assert.Equal(6, r.Lines.Count);
        Assert.Equal(700m, r.CurrencySummaries.Single(s => s.CurrencyCode == "USD").InitialBalance);
        Assert.Equal(50m, r.CurrencySummaries.Single(s => s.CurrencyCode == "SAR").InitialBalance);
    }

    [Fact]
    public void FinalBalanceSummarySplitsDebitAndCredit()
    {
        var r = Repo.GetAccountSummaryReport(reportMode: "FinalBalances");

        Assert.Empty(r.MovementLines);
        Assert.Equal(1010m, r.FinalBalanceLines.Single(l => l.AccountId == _bank).NetBalance);
        Assert.Equal((1010m + 425m, 300m), (r.TotalClosingDebit, r.TotalClosingCredit));
    }

    [Fact]
    public void MovementSummaryTotalsOpeningMovementAndClosing()
    {
        var r = Repo.GetAccountSummaryReport(Day(1, 5), Day(1, 31), reportMode: "BalancesWithMovement");

        Assert.Empty(r.FinalBalanceLines);
        var bank = r.MovementLines.Single(l => l.AccountId == _bank);
        Assert.Equal((1200m, 0m, 170m, 1030m), (bank.InitialBalance, bank.MovementInflow, bank.MovementOutflow, bank.FinalBalance));
        Assert.Equal((1250m, 300m), (r.TotalOpeningDebit, r.TotalOpeningCredit));
        Assert.Equal((375m, 170m), (r.TotalMovementInflow, r.TotalMovementOutflow));
        Assert.Equal((1030m + 425m, 300m), (r.TotalClosingDebit, r.TotalClosingCredit));
    }

    [Fact]
    public void CategoryStatisticsCountTotalAndShareWithinEachType()
    {
        var r = Repo.GetCategoryStatisticsReport();
        Assert.Equal((210m, 100m, 5), (r.TotalIncome, r.TotalExpense, r.TotalTransactions));
        var food = r.Lines.Single(l => l.CategoryId == _food);
        Assert.Equal((2, 80m, 80.0), (food.TransactionCount, food.TotalAmount, food.Percentage));
        Assert.Equal(100.0, r.Lines.Single(l => l.CategoryId == _salary).Percentage);

        var expenses = Repo.GetCategoryStatisticsReport(Day(1, 1), Day(1, 31), _bank, "Expense");
        Assert.Equal(new[] { "Food", "Transport" }, expenses.Lines.Select(l => l.CategoryName));
        Assert.Equal((0m, 70m, "Bank", "مصروفات فقط"), (expenses.TotalIncome, expenses.TotalExpense, expenses.FilterAccountName, expenses.FilterTypeName));
    }
}
