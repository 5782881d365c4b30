/*
 * Exports four reports built from a small fixed ledger to real .xlsx files and checks the cells
 * that are read back. The constructor seeds one currency, two accounts, three categories and four
 * January 2024 entries. Each test asks the repository for a report and passes it to one export
 * helper through ReadBack. It then finds rows by their label text with RowOf and compares the
 * numeric cells with Numbers. Every sheet is also expected to be laid out right to left.
 */
using ClosedXML.Excel;
using PersonalFinanceManager.Services;
using Xunit;

namespace PersonalFinanceManager.Tests;

/// <summary>
/// Each export is written to a temporary .xlsx and read back with ClosedXML.
/// Data: wallet (opening 1000) gets salary 500, food 200 and sends 100 to the bank;
/// bank (opening -300) receives the 100 and pays transport 50. All in January 2024.
/// </summary>
public class ExcelExportTests : TestDatabase
{
    private static readonly DateTime From = new(2024, 1, 1), To = new(2024, 1, 31);
    private readonly int _wallet;

    public ExcelExportTests()
    {
        Repo.AddCurrency("USD", "دولار", "$");
        // Single relies on the fresh database holding only the currency just added.
        int usd = Repo.GetCurrencies().Single().CurrencyId;
        _wallet = Account("محفظة", usd, 1000m);
        int bank = Account("بنك", usd, -300m);
        int salary = Category("راتب", "Income"), food = Category("طعام", "Expense"), transport = Category("مواصلات", "Expense");

        Repo.AddIncomeOrExpenseTransaction("Income", _wallet, salary, 500m, "راتب يناير", null, new DateTime(2024, 1, 10));
        Repo.AddIncomeOrExpenseTransaction("Expense", _wallet, food, 200m, "غداء", null, new DateTime(2024, 1, 15));
        // Both sides carry 100 at rate 1, so the wallet loses 100 and the bank gains 100.
        Repo.AddTransferTransaction(_wallet, bank, 100m, 100m, 1m, "تحويل للبنك", new DateTime(2024, 1, 20));
        Repo.AddIncomeOrExpenseTransaction("Expense", bank, transport, 50m, "أجرة", null, new DateTime(2024, 1, 25));
    }

    [Fact]
    public void AccountStatement_WritesCardsLinesAndCurrencySummary()
    {
        var report = Repo.GetAccountStatement(_wallet, From, To);
        using var wb = ReadBack(p => ExcelExportHelper.ExportAccountStatementToXlsx(report, p));
        var ws = wb.Worksheet(1);

        Assert.True(ws.RightToLeft);
        // The row under the opening label holds opening, in, out and closing: 1000, 500 (salary),
        // 300 (food 200 plus transfer 100) and 1000 + 500 - 300 = 1200.
        Numbers(RowOf(ws, "الرصيد الافتتاحي").RowBelow(), 1, 1000, 500, 300, 1200);
        // From column 5 each line holds inflow, outflow and running balance: 1000 + 500 = 1500,
        // then 1500 - 200 = 1300, then 1300 - 100 = 1200.
        Numbers(RowOf(ws, "راتب يناير"), 5, 500, 0, 1500);
        Numbers(RowOf(ws, "غداء"), 5, 0, 200, 1300);
        Numbers(RowOf(ws, "تحويل للبنك (إلى بنك)"), 5, 0, 100, 1200);
        Numbers(RowOf(ws, "الإجمالي"), 5, 500, 300, 1200);
        Numbers(RowOf(ws, "$"), 3, 1000, 500, 300, 1200);
    }

    [Fact]
    public void SummaryBalances_SplitsDebitAndCreditWithTotals()
    {
        var report = Repo.GetAccountSummaryReport(From, To, 0, "FinalBalances", 0);
        using var wb = ReadBack(p => ExcelExportHelper.ExportSummaryBalancesToXlsx(report, p));
        var ws = wb.Worksheet(1);

        Assert.True(ws.RightToLeft);
        var wallet = RowOf(ws, "محفظة");
        Numbers(wallet, 3, 1200, 1200);
        Assert.True(wallet.Cell(5).Value.IsBlank);
        var bank = RowOf(ws, "بنك");
        // The bank ends at -300 + 100 - 50 = -250, so its debit cell is blank and its credit
        // column shows a positive 250.
        Numbers(bank, 3, -250);
        Assert.True(bank.Cell(4).Value.IsBlank);
        Numbers(bank, 5, 250);
        // The totals are net 1200 - 250 = 950, debit 1200 and credit 250.
        Numbers(RowOf(ws, "الإجمالي"), 3, 950, 1200, 250);
    }

    [Fact]
    public void SummaryMovements_WritesOpeningInOutClosingAndTotals()
    {
        var report = Repo.GetAccountSummaryReport(From, To, 0, "BalancesWithMovement", 0);
        using var wb = ReadBack(p => ExcelExportHelper.ExportSummaryMovementsToXlsx(report, p));
        var ws = wb.Worksheet(1);

        Assert.True(ws.RightToLeft);
        Numbers(RowOf(ws, "محفظة"), 3, 1000, 500, 300, 1200);
        Numbers(RowOf(ws, "بنك"), 3, -300, 100, 50, -250);
        // These are the column sums over both accounts: 1000 - 300 = 700, 500 + 100 = 600, 300 +
        // 50 = 350, 1200 - 250 = 950.
        Numbers(RowOf(ws, "الإجمالي"), 3, 700, 600, 350, 950);
        // Only positive balances reach the debit totals (the wallet's opening 1000 and closing
        // 1200), and the bank's negative ones appear in the credit row as 300 and 250.
        var debit = RowOf(ws, "إجمالي المدين");
        Numbers(debit, 3, 1000);
        Numbers(debit, 6, 1200);
        var credit = RowOf(ws, "إجمالي الدائن");
        Numbers(credit, 3, 300);
        Numbers(credit, 6, 250);
    }

    [Fact]
    public void CategoryStats_WritesTotalsAndLinesWithCountAmountAndShare()
    {
        var report = Repo.GetCategoryStatisticsReport(From, To);
        using var wb = ReadBack(p => ExcelExportHelper.ExportCategoryStatsToXlsx(report, p));
        var ws = wb.Worksheet(1);

        Assert.True(ws.RightToLeft);
        // The transfer is not counted, so three entries give income 500 and expense 200 + 50 =
        // 250.
        Numbers(RowOf(ws, "إجمالي الإيرادات").RowBelow(), 1, 500, 250, 250, 3, 3);
        Numbers(RowOf(ws, "راتب"), 4, 1, 500, 1.0);
        // The share is a fraction of its own type's total: food 200 / 250 = 0.8, transport 50 /
        // 250 = 0.2, and salary 500 / 500 = 1.0.
        Numbers(RowOf(ws, "طعام"), 4, 1, 200, 0.8);
        Numbers(RowOf(ws, "مواصلات"), 4, 1, 50, 0.2);
    }

    // Runs the export into a temporary file and loads the workbook back into memory.
    private static XLWorkbook ReadBack(Action<string> export)
    {
        string path = Path.Combine(Path.GetTempPath(), $"pfm_{Guid.NewGuid():N}.xlsx");
        try
        {
            export(path);
            return new XLWorkbook(path);
        }
        finally
        {
            // This runs whether the export or the load throws, so no temporary file is left
            // behind.
            File.Delete(path);
        }
    }

    // The row of the first text cell equal to the given text.
    private static IXLRow RowOf(IXLWorksheet ws, string text) =>
        ws.CellsUsed(c => c.Value.IsText && c.GetText() == text).First().WorksheetRow();

    // The cells from firstColumn on are numbers with the expected values.
    private static void Numbers(IXLRow row, int firstColumn, params double[] expected)
    {
        for (int i = 0; i < expected.Length; i++)
        {
            var value = row.Cell(firstColumn + i).Value;
            // Checking IsNumber first names the row and column in the failure message when a cell
            // holds text or is blank.
            Assert.True(value.IsNumber, $"row {row.RowNumber()}, column {firstColumn + i}: {value}");
            // A precision of 6 compares both values rounded to six decimal places, so fractions
            // such as 0.8 match.
            Assert.Equal(expected[i], value.GetNumber(), 6);
        }
    }
}
