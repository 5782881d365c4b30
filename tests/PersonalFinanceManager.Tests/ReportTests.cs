/*
 * Checks the account statement, the account summary in both of its modes and the category
 * statistics against one seeded ledger. The constructor makes a USD bank at 1000, a SAR cash
 * account at 50 and a USD card at -300. It then posts a January income, two expenses, a
 * bank-to-cash transfer of 100 USD for 375 SAR, and a February expense and income. A second class
 * checks the combined statement, where account id 0 stands for all accounts and figures are
 * grouped per currency.
 */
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

        // The 1 January income falls before the 5 January start, so the opening is 1000 + 200 =
        // 1200. Outflows are 50 + 20 + 100 = 170 and the closing is 1030, with February left out.
        Assert.Equal((1200m, 0m, 170m, 1030m), (r.InitialBalanceAtStart, r.TotalInflows, r.TotalOutflows, r.FinalClosingBalance));
        // The running balance goes 1200 - 50 = 1150, then - 20 = 1130, then - 100 = 1030.
        Assert.Equal(new[] { 1150m, 1130m, 1030m }, r.Lines.Select(l => l.RunningBalance));
        Assert.Equal(("تحويل صادر", "تحويل صادر إلى Cash"), (r.Lines[2].TypeArabic, r.Lines[2].Description));
        // The text is built with N2 in the current culture: a plus sign and the debit label for a
        // positive balance.
        Assert.Equal($"+{1200m:N2} (مدين)", r.FormattedInitialBalance);

        var usd = r.CurrencySummaries.Single();
        Assert.Equal(("USD", 1200m, 0m, 170m, 1030m), (usd.CurrencyCode, usd.InitialBalance, usd.TotalInflows, usd.TotalOutflows, usd.FinalClosingBalance));

        var cash = Repo.GetAccountStatement(_cash, Day(1, 1), Day(1, 31));
        // On the cash account the transfer is an incoming SAR line of 375, closing at 50 + 375 =
        // 425.
        Assert.Equal(("تحويل وارد", 375m, "SAR", 425m), (cash.Lines.Single().TypeArabic, cash.Lines.Single().Inflow, cash.Lines.Single().CurrencyCode, cash.FinalClosingBalance));
        var sar = cash.CurrencySummaries.Single();
        Assert.Equal(("SAR", 375m, 425m), (sar.CurrencyCode, sar.TotalInflows, sar.FinalClosingBalance));
        var card = Repo.GetAccountStatement(_card);
        // With no dates the card's opening -300 is also its closing, shown negative with the
        // credit label.
        Assert.Equal($"{-300m:N2} (دائن)", card.FormattedClosingBalance);
    }

    [Fact]
    public void FinalBalanceSummarySplitsDebitAndCredit()
    {
        var r = Repo.GetAccountSummaryReport(reportMode: "FinalBalances");

        Assert.Empty(r.MovementLines);
        // The bank over all dates is 1000 + 200 - 50 - 20 - 100 - 30 + 10 = 1010.
        Assert.Equal(1010m, r.FinalBalanceLines.Single(l => l.AccountId == _bank).NetBalance);
        // Positive balances add to debit (bank 1010 plus cash 425). The card's -300 goes to credit
        // as 300.
        Assert.Equal((1010m + 425m, 300m), (r.TotalClosingDebit, r.TotalClosingCredit));
    }

    [Fact]
    public void MovementSummaryTotalsOpeningMovementAndClosing()
    {
        var r = Repo.GetAccountSummaryReport(Day(1, 5), Day(1, 31), reportMode: "BalancesWithMovement");

        Assert.Empty(r.FinalBalanceLines);
        var bank = r.MovementLines.Single(l => l.AccountId == _bank);
        Assert.Equal((1200m, 0m, 170m, 1030m), (bank.InitialBalance, bank.MovementInflow, bank.MovementOutflow, bank.FinalBalance));
        // Opening debit is bank 1200 plus cash 50, and the card gives the 300 credit.
        Assert.Equal((1250m, 300m), (r.TotalOpeningDebit, r.TotalOpeningCredit));
        // The 375 inflow is the cash side of the transfer, and the 170 outflow is the bank's.
        Assert.Equal((375m, 170m), (r.TotalMovementInflow, r.TotalMovementOutflow));
        Assert.Equal((1030m + 425m, 300m), (r.TotalClosingDebit, r.TotalClosingCredit));
    }

    [Fact]
    public void CategoryStatisticsCountTotalAndShareWithinEachType()
    {
        var r = Repo.GetCategoryStatisticsReport();
        // The transfer is not counted: income 200 + 10 = 210 and expense 50 + 20 + 30 = 100 over
        // five entries.
        Assert.Equal((210m, 100m, 5), (r.TotalIncome, r.TotalExpense, r.TotalTransactions));
        var food = r.Lines.Single(l => l.CategoryId == _food);
        // Food has two entries, 50 + 30 = 80, which is 80 of the 100 expense total, on a 0 to 100
        // scale.
        Assert.Equal((2, 80m, 80.0), (food.TransactionCount, food.TotalAmount, food.Percentage));
        Assert.Equal(100.0, r.Lines.Single(l => l.CategoryId == _salary).Percentage);

        var expenses = Repo.GetCategoryStatisticsReport(Day(1, 1), Day(1, 31), _bank, "Expense");
        Assert.Equal(new[] { "Food", "Transport" }, expenses.Lines.Select(l => l.CategoryName));
        // Filtered to the bank, to January and to expenses: food 50 plus transport 20 = 70, with
        // no income.
        Assert.Equal((0m, 70m, "Bank", "مصروفات فقط"), (expenses.TotalIncome, expenses.TotalExpense, expenses.FilterAccountName, expenses.FilterTypeName));
    }
}

public class AllAccountsStatementTests : TestDatabase
{
    [Fact]
    public void AllAccountsStartFromEveryAccountAndShowBothSidesOfATransfer()
    {
        int sar = Currency("SAR"), usd = Currency("USD");
        int a = Account("A", sar, 1000m), b = Account("B", sar, 200m), c = Account("C", usd, 50m);
        Repo.AddIncomeOrExpenseTransaction("Income", a, Category("Salary", "Income"), 5000m, null, null, Day(11, 1));
        Repo.AddIncomeOrExpenseTransaction("Expense", a, Category("Food", "Expense"), 150m, null, null, Day(11, 3));
        Repo.AddTransferTransaction(a, b, 400m, 400m, 1m, null, Day(11, 5));
        // A sends 375 SAR and C receives 100 USD, so each side lands in its own currency.
        Repo.AddTransferTransaction(a, c, 375m, 100m, 0.2667m, null, Day(11, 6));

        var all = Repo.GetAccountStatement(0);
        Assert.Equal("جميع الحسابات", all.Account.AccountName);
        var s = all.CurrencySummaries.Single(x => x.CurrencyCode == "SAR");
        var u = all.CurrencySummaries.Single(x => x.CurrencyCode == "USD");
        // SAR inflows include B's side of the first transfer: 5000 + 400 = 5400. Outflows are 150
        // + 400 + 375 = 925, and the closing is 1200 + 5400 - 925 = 5675.
        Assert.Equal((1200m, 5400m, 925m, 5675m), (s.InitialBalance, s.TotalInflows, s.TotalOutflows, s.FinalClosingBalance));
        Assert.Equal((50m, 100m, 0m, 150m), (u.InitialBalance, u.TotalInflows, u.TotalOutflows, u.FinalClosingBalance));

        var sarOnly = Repo.GetAccountStatement(0, currencyId: sar);
        Assert.Equal((1200m, 5675m), (sarOnly.InitialBalanceAtStart, sarOnly.FinalClosingBalance));

        var usdOnly = Repo.GetAccountStatement(0, currencyId: usd);
        var line = usdOnly.Lines.Single();
        Assert.Equal((50m, "تحويل وارد", 100m, "USD", 150m), (usdOnly.InitialBalanceAtStart, line.TypeArabic, line.Inflow, line.CurrencyCode, usdOnly.FinalClosingBalance));

        var fromFifth = Repo.GetAccountStatement(0, Day(11, 5), null, sar);
        // Starting on 5 November, the opening takes in the income and the food expense: 1200 +
        // 5000 - 150 = 6050.
        Assert.Equal((6050m, 5675m), (fromFifth.InitialBalanceAtStart, fromFifth.FinalClosingBalance));
    }
}
