using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace PersonalFinanceManager.Data
{
    /// <summary>
    /// Owns the location of the SQLite file and creates its schema. Initialize runs at every
    /// start; CREATE TABLE IF NOT EXISTS keeps the data of earlier runs.
    /// </summary>
    public static class DatabaseInitializer
    {
        // The file sits in the program folder, beside the AccountLogos folder.
        public static string DbPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PersonalFinance.db");

        public static string ConnectionString => new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString();

        public static void Initialize()
        {
            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = Schema;
                cmd.ExecuteNonQuery();
            }

            // Due recurring bills post once the tables are ready.
            new FinanceRepository().ProcessDueRecurringTransactions();
        }

        private const string Schema = @"
CREATE TABLE IF NOT EXISTS AppSettings (
    SettingKey TEXT PRIMARY KEY,
    SettingValue TEXT
);

CREATE TABLE IF NOT EXISTS Currencies (
    CurrencyId INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL,
    Symbol TEXT,
    DecimalPlaces INTEGER NOT NULL DEFAULT 2,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS FinancialAccounts (
    AccountId INTEGER PRIMARY KEY AUTOINCREMENT,
    AccountName TEXT NOT NULL,
    AccountType TEXT NOT NULL,
    CurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    OpeningBalance NUMERIC NOT NULL DEFAULT 0,
    OpeningDate TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1,
    Notes TEXT,
    ColorHex TEXT,
    LogoPath TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt TEXT
);

CREATE TABLE IF NOT EXISTS Categories (
    CategoryId INTEGER PRIMARY KEY AUTOINCREMENT,
    CategoryName TEXT NOT NULL,
    CategoryType TEXT NOT NULL,
    ParentCategoryId INTEGER REFERENCES Categories(CategoryId) ON DELETE SET NULL,
    Icon TEXT,
    IsSystem INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Transactions (
    TransactionId INTEGER PRIMARY KEY AUTOINCREMENT,
    TransactionDate TEXT NOT NULL,
    TransactionType TEXT NOT NULL,
    Description TEXT,
    ReferenceNo TEXT,
    Notes TEXT
);

CREATE TABLE IF NOT EXISTS TransactionEntries (
    EntryId INTEGER PRIMARY KEY AUTOINCREMENT,
    TransactionId INTEGER NOT NULL REFERENCES Transactions(TransactionId) ON DELETE CASCADE,
    AccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId),
    CategoryId INTEGER REFERENCES Categories(CategoryId),
    Amount NUMERIC NOT NULL,
    EntryType TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Transfers (
    TransactionId INTEGER PRIMARY KEY REFERENCES Transactions(TransactionId) ON DELETE CASCADE,
    FromAccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId),
    ToAccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId),
    FromAmount NUMERIC NOT NULL,
    ToAmount NUMERIC NOT NULL,
    ExchangeRate NUMERIC
);

CREATE TABLE IF NOT EXISTS Budgets (
    BudgetId INTEGER PRIMARY KEY AUTOINCREMENT,
    BudgetName TEXT NOT NULL,
    FromDate TEXT NOT NULL,
    ToDate TEXT NOT NULL,
    Amount NUMERIC NOT NULL,
    CurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    IsActive INTEGER NOT NULL DEFAULT 1,
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS BudgetCategories (
    BudgetId INTEGER NOT NULL REFERENCES Budgets(BudgetId) ON DELETE CASCADE,
    CategoryId INTEGER NOT NULL REFERENCES Categories(CategoryId),
    PRIMARY KEY (BudgetId, CategoryId)
);

CREATE TABLE IF NOT EXISTS RecurringTransactions (
    RecurringId INTEGER PRIMARY KEY AUTOINCREMENT,
    Description TEXT NOT NULL,
    TransactionType TEXT NOT NULL,
    AccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId),
    CategoryId INTEGER REFERENCES Categories(CategoryId),
    Amount NUMERIC NOT NULL,
    Frequency TEXT NOT NULL,
    StartDate TEXT NOT NULL,
    EndDate TEXT,
    NextDate TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS ExchangeRates (
    ExchangeRateId INTEGER PRIMARY KEY AUTOINCREMENT,
    FromCurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    ToCurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    Rate NUMERIC NOT NULL,
    RateDate TEXT NOT NULL,
    Source TEXT,
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS Debts (
    DebtId INTEGER PRIMARY KEY AUTOINCREMENT,
    PersonName TEXT NOT NULL,
    DebtType TEXT NOT NULL,
    AccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId) ON DELETE CASCADE,
    OriginalAmount NUMERIC NOT NULL,
    RemainingAmount NUMERIC NOT NULL,
    DueDate TEXT,
    Status TEXT NOT NULL DEFAULT 'Active',
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS DebtPayments (
    PaymentId INTEGER PRIMARY KEY AUTOINCREMENT,
    DebtId INTEGER NOT NULL REFERENCES Debts(DebtId) ON DELETE CASCADE,
    AccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId) ON DELETE CASCADE,
    Amount NUMERIC NOT NULL,
    PaymentDate TEXT NOT NULL,
    Notes TEXT
);

CREATE TABLE IF NOT EXISTS Assets (
    AssetId INTEGER PRIMARY KEY AUTOINCREMENT,
    AssetName TEXT NOT NULL,
    AssetType TEXT NOT NULL,
    Description TEXT,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS GoldAssets (
    GoldAssetId INTEGER PRIMARY KEY AUTOINCREMENT,
    AssetId INTEGER NOT NULL UNIQUE REFERENCES Assets(AssetId) ON DELETE CASCADE,
    Purity INTEGER NOT NULL,
    Weight NUMERIC NOT NULL DEFAULT 0,
    CurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS GoldTransactions (
    GoldTransactionId INTEGER PRIMARY KEY AUTOINCREMENT,
    GoldAssetId INTEGER NOT NULL REFERENCES GoldAssets(GoldAssetId) ON DELETE CASCADE,
    TransactionDate TEXT NOT NULL,
    TransactionType TEXT NOT NULL,
    Weight NUMERIC NOT NULL,
    GoldPricePerGram NUMERIC NOT NULL,
    GoldCost NUMERIC NOT NULL,
    MakingCost NUMERIC NOT NULL,
    Fees NUMERIC NOT NULL,
    Tax NUMERIC NOT NULL,
    TotalAmount NUMERIC NOT NULL,
    AccountId INTEGER NOT NULL REFERENCES FinancialAccounts(AccountId) ON DELETE CASCADE,
    Notes TEXT,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS GoldPrices (
    GoldPriceId INTEGER PRIMARY KEY AUTOINCREMENT,
    Purity INTEGER NOT NULL,
    CurrencyId INTEGER NOT NULL REFERENCES Currencies(CurrencyId),
    PricePerGram NUMERIC NOT NULL,
    PriceDate TEXT NOT NULL,
    PriceType TEXT DEFAULT 'Market',
    Source TEXT,
    Notes TEXT
);

CREATE TABLE IF NOT EXISTS BankBrands (
    BrandId INTEGER PRIMARY KEY AUTOINCREMENT,
    BrandName TEXT NOT NULL,
    AccountType TEXT NOT NULL,
    ColorHex TEXT NOT NULL DEFAULT '#3B82F6',
    LogoPath TEXT,
    IsSystem INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
);";
    }
}
