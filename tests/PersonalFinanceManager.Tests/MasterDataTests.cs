/*
 * Covers schema creation and the master data that other records depend on: app settings,
 * currencies, exchange rates, categories and accounts. Each test starts from the empty database
 * that TestDatabase prepares and changes it through the repository. It then checks the stored
 * values, and the refusal messages that the delete methods return through their out parameter
 * instead of throwing.
 */
using Microsoft.Data.Sqlite;
using PersonalFinanceManager.Data;
using Xunit;

namespace PersonalFinanceManager.Tests;

public class MasterDataTests : TestDatabase
{
    [Fact]
    public void InitializeCreatesEveryTableAndKeepsDataOnTheNextStart()
    {
        // The currency exists before the second Initialize, so the test shows that re-running it
        // keeps existing rows.
        int usd = Currency("USD");
        DatabaseInitializer.Initialize();

        Assert.Equal(usd, Repo.GetCurrencies().Single().CurrencyId);
        using var conn = new SqliteConnection(DatabaseInitializer.ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        // Tables whose names start with sqlite_ belong to SQLite itself and are excluded, leaving
        // 18.
        Assert.Equal(18L, (long)cmd.ExecuteScalar()!);
    }

    [Fact]
    public void AppSettingsFallBackToTheDefaultThenStoreAndReplace()
    {
        // No value is stored yet, so the supplied default comes back.
        Assert.Equal("Light", Repo.GetAppSetting("Theme", "Light"));
        Repo.SetAppSetting("Theme", "Dark");
        Assert.Equal("Dark", Repo.GetAppSetting("Theme", "Light"));
        Repo.SetAppSetting("Theme", "Light");
        Assert.Equal("Light", Repo.GetAppSetting("Theme"));
    }

    [Fact]
    public void CurrenciesAreNormalisedEditedAndDeletedOnlyWhenUnused()
    {
        // The padding is trimmed and the code is upper-cased.
        Repo.AddCurrency(" usd ", " Dollar ", " $ ");
        var usd = Repo.GetCurrencies().Single();
        Assert.Equal(("USD", "Dollar", "$"), (usd.Code, usd.Name, usd.Symbol));

        // A blank symbol is stored as null.
        Repo.UpdateCurrency(usd.CurrencyId, "eur", "Euro", " ", 3);
        var eur = Repo.GetCurrencies().Single();
        Assert.Equal(("EUR", "Euro", null, 3), (eur.Code, eur.Name, eur.Symbol, eur.DecimalPlaces));

        Account("Bank", eur.CurrencyId);
        // An account now uses this currency, so the delete returns false with a message.
        Assert.False(Repo.DeleteCurrency(eur.CurrencyId, out string refused));
        Assert.Contains("حسابات", refused);

        int sar = Currency("SAR");
        Assert.True(Repo.DeleteCurrency(sar, out _));
        // Deleting the same id a second time fails with a not-found message.
        Assert.False(Repo.DeleteCurrency(sar, out string missing));
        Assert.Contains("لم يتم العثور", missing);
        Assert.Single(Repo.GetCurrencies());
    }

    [Fact]
    public void CurrencyCodesAreUnique()
    {
        Currency("USD");
        // The lower-case "usd" is upper-cased like the existing USD, so it collides with the
        // unique code and SQLite throws.
        Assert.Throws<SqliteException>(() => Repo.AddCurrency("usd", "Other", null));
    }

    [Fact]
    public void ExchangeRatesAreListedWithBothCodes()
    {
        int usd = Currency("USD"), sar = Currency("SAR");
        Repo.AddExchangeRate(usd, sar, 3.75m, "bank");

        var rate = Repo.GetExchangeRates().Single();
        Assert.Equal(("USD", "SAR", 3.75m, "bank"), (rate.FromCode, rate.ToCode, rate.Rate, rate.Source));
        // A currency referenced by an exchange rate is protected as well.
        Assert.False(Repo.DeleteCurrency(sar, out string refused));
        Assert.Contains("أسعار صرف", refused);
    }

    [Fact]
    public void CategoriesAreListedByTypeEditedAndKeptWhileInUse()
    {
        int food = Category("Food", "Expense");
        int salary = Category("Salary", "Income");
        Repo.UpdateCategory(food, "Groceries", "Expense", "🛒");

        var expense = Repo.GetCategories("Expense").Single();
        Assert.Equal(("Groceries", "🛒"), (expense.CategoryName, expense.Icon));
        Assert.Equal(salary, Repo.GetCategories("Income").Single().CategoryId);
        // Without a type argument, categories of both types are listed.
        Assert.Equal(2, Repo.GetCategories().Count);

        int acc = Account("Bank", Currency("USD"));
        Repo.AddIncomeOrExpenseTransaction("Expense", acc, food, 10m, null, null, Day(1, 1));
        // One expense entry is enough to block deleting its category, while the unused salary
        // category can be deleted.
        Assert.False(Repo.DeleteCategory(food, out string refused));
        Assert.Contains("مستخدمة", refused);
        Assert.True(Repo.DeleteCategory(salary, out _));
        Assert.Single(Repo.GetCategories());
    }

    [Fact]
    public void AccountsAreAddedEditedAndCarryTheirCurrency()
    {
        int usd = Currency("USD");
        int acc = Account("Wallet", usd, 100m);
        // The opening balance changes from 100 to 250, and with no transactions LiveBalance equals
        // it.
        Repo.UpdateAccount(acc, "Main wallet", "Cash", usd, 250m, "note", "#112233");

        var a = Repo.GetAccounts().Single();
        Assert.Equal(("Main wallet", "Cash", 250m, "note", "#112233", "USD"), (a.AccountName, a.AccountType, a.LiveBalance, a.Notes, a.ColorHex, a.CurrencyCode));
        Assert.Null(Repo.GetAccounts().Select(x => x.LogoPath).Single());
        // The update sets this timestamp.
        Assert.NotNull(a.UpdatedAt);
    }
}
