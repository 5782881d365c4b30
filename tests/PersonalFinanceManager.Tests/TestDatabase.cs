/*
 * Gives every test instance its own SQLite file, plus helpers that create records and return their
 * ids. The constructor redirects the static DbPath and builds the schema before the repository is
 * made, and Dispose deletes the file afterwards.
 */
using PersonalFinanceManager.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PersonalFinanceManager.Tests;

/// <summary>
/// Points the program's static DbPath at a new temporary file and creates the schema there.
/// </summary>
public abstract class TestDatabase : IDisposable
{
    protected readonly FinanceRepository Repo;

    protected TestDatabase()
    {
        // DbPath is static and shared by all tests, which is why the assembly turns off parallel
        // test runs.
        DatabaseInitializer.DbPath = Path.Combine(Path.GetTempPath(), $"pfm_{Guid.NewGuid():N}.db");
        DatabaseInitializer.Initialize();
        Repo = new FinanceRepository();
    }

    protected int Currency(string code)
    {
        Repo.AddCurrency(code, code, null);
        return Repo.GetCurrencies().Single(c => c.Code == code).CurrencyId;
    }

    protected int Account(string name, int currencyId, decimal opening = 0m)
    {
        Repo.AddAccount(name, "Bank", currencyId, opening, null);
        return Repo.GetAccounts().Single(a => a.AccountName == name).AccountId;
    }

    protected int Category(string name, string type)
    {
        Repo.AddCategory(name, type, "");
        return Repo.GetCategories(type).Single(c => c.CategoryName == name).CategoryId;
    }

    protected decimal Balance(int accountId) => Repo.GetAccounts().Single(a => a.AccountId == accountId).LiveBalance;

    protected static DateTime Day(int month, int day) => new(2026, month, day, 12, 0, 0);

    public void Dispose()
    {
        // Pooled connections can keep the file open, so the pools are cleared before the delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(DatabaseInitializer.DbPath);
    }
}
