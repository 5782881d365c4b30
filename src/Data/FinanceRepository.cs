/*
 * Reads and writes all of the personal-finance data in one SQLite database: settings, currencies,
 * accounts, categories, income, expense and transfer transactions, budgets, recurring items,
 * exchange rates, debts, gold holdings and bank brands, plus the reports built from them. Each
 * database method opens its own connection through GetConnection, runs parameterized SQL and
 * disposes the connection before returning, so no connection, command or reader is shared between
 * calls. Writes with several steps run inside one SQLite transaction that is rolled back and
 * rethrown on failure. Account balances are not stored: GetAccounts and the two account reports
 * recompute them from the opening balance plus TransactionEntries and Transfers rows, so the debt,
 * gold and recurring modules move money by inserting those same rows. Backup and restore bypass
 * SQL and copy the database file directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Data
{
    /// <summary>
    /// Holds only a connection string and no other state, so methods can be called in any order and
    /// from separate instances; every call works against whatever database file that string points
    /// to at the time of the call.
    /// </summary>
    public class FinanceRepository
    {
        /// <summary>
        /// Read once in the constructor from DatabaseInitializer; every later call builds its
        /// connections from this copy.
        /// </summary>
        private readonly string _connectionString;

        public FinanceRepository()
        {
            _connectionString = DatabaseInitializer.ConnectionString;
        }

        private SqliteConnection GetConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using (var fkCmd = conn.CreateCommand())
            {
                fkCmd.CommandText = "PRAGMA foreign_keys = ON;";
                fkCmd.ExecuteNonQuery();
            }
            return conn;
        }

        // ==========================================================
        // 1. APPLICATION SETTINGS
        // ==========================================================
        public string GetAppSetting(string key, string defaultValue = "")
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey = @Key";
            cmd.Parameters.AddWithValue("@Key", key);
            // ExecuteScalar yields null when no row has the key and DBNull when the stored value
            // is SQL NULL; both cases return defaultValue, so callers cannot tell a missing key
            // from a null value.
            var result = cmd.ExecuteScalar();
            return result != null && result != DBNull.Value ? result.ToString()! : defaultValue;
        }

        public void SetAppSetting(string key, string value)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // INSERT OR REPLACE behaves as an upsert only when SettingKey carries a unique or
            // primary-key constraint; on such a conflict SQLite deletes the old row and inserts
            // the new one rather than updating it in place.
            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)";
            cmd.Parameters.AddWithValue("@Key", key);
            cmd.Parameters.AddWithValue("@Value", value);
            cmd.ExecuteNonQuery();
        }

        // ==========================================================
        // 2. CURRENCIES CRUD
        // ==========================================================
        public List<Currency> GetCurrencies()
        {
            var list = new List<Currency>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Inactive currencies are left out, so a currency still referenced by an account can
            // be absent from this list; the rows come sorted alphabetically by Code.
            cmd.CommandText = "SELECT CurrencyId, Code, Name, Symbol, DecimalPlaces, IsActive, CreatedAt FROM Currencies WHERE IsActive = 1 ORDER BY Code";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Symbol stays null when the column is NULL, whereas GetAccounts and GetBudgets
                // map the same missing symbol to an empty string.
                list.Add(new Currency
                {
                    CurrencyId = reader.GetInt32(0),
                    Code = reader.GetString(1),
                    Name = reader.GetString(2),
                    Symbol = reader.IsDBNull(3) ? null : reader.GetString(3),
                    DecimalPlaces = reader.GetInt32(4),
                    IsActive = reader.GetInt32(5) == 1,
                    CreatedAt = reader.GetString(6)
                });
            }
            return list;
        }

        public void AddCurrency(string code, string name, string? symbol, int decimalPlaces = 2)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO Currencies (Code, Name, Symbol, DecimalPlaces) VALUES (@Code, @Name, @Symbol, @DecimalPlaces)";
            // The code is trimmed and upper-cased before storing, so " usd " is saved as "USD"; a
            // blank or whitespace-only symbol is stored as NULL rather than as an empty string.
            cmd.Parameters.AddWithValue("@Code", code.Trim().ToUpper());
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Symbol", string.IsNullOrWhiteSpace(symbol) ? DBNull.Value : (object)symbol.Trim());
            cmd.Parameters.AddWithValue("@DecimalPlaces", decimalPlaces);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Applies the same normalization as AddCurrency and leaves IsActive untouched; an unknown
        /// currencyId matches no row and the call returns without any signal to the caller.
        /// </summary>
        public void UpdateCurrency(int currencyId, string code, string name, string? symbol, int decimalPlaces = 2)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE Currencies 
SET Code = @Code, Name = @Name, Symbol = @Symbol, DecimalPlaces = @DecimalPlaces
WHERE CurrencyId = @Id";
            cmd.Parameters.AddWithValue("@Id", currencyId);
            cmd.Parameters.AddWithValue("@Code", code.Trim().ToUpper());
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Symbol", string.IsNullOrWhiteSpace(symbol) ? DBNull.Value : (object)symbol.Trim());
            cmd.Parameters.AddWithValue("@DecimalPlaces", decimalPlaces);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Refuses to delete while anything still references the currency, checking accounts, then
        /// budgets, then exchange rates, and stops at the first hit with a matching Arabic message
        /// in errorMessage. It returns true only when a row was actually removed. The connection is
        /// opened before the try, so a failure to open propagates, while any exception inside the
        /// checks or the delete is caught and returned as false with the exception text appended to
        /// the message.
        /// </summary>
        public bool DeleteCurrency(int currencyId, out string errorMessage)
        {
            errorMessage = string.Empty;
            using var conn = GetConnection();

            try
            {
                using (var checkAccountsCmd = conn.CreateCommand())
                {
                    checkAccountsCmd.CommandText = "SELECT COUNT(*) FROM FinancialAccounts WHERE CurrencyId = @Id";
                    checkAccountsCmd.Parameters.AddWithValue("@Id", currencyId);
                    // SQLite returns COUNT(*) as a 64-bit integer, so the boxed scalar is unboxed
                    // as long. No IsActive filter is applied, so inactive accounts also block the
                    // delete.
                    long accountCount = (long)checkAccountsCmd.ExecuteScalar()!;
                    if (accountCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه العملة لأنها مرتبطة بحسابات مالية مضافة في النظام.";
                        return false;
                    }
                }

                using (var checkBudgetsCmd = conn.CreateCommand())
                {
                    checkBudgetsCmd.CommandText = "SELECT COUNT(*) FROM Budgets WHERE CurrencyId = @Id";
                    checkBudgetsCmd.Parameters.AddWithValue("@Id", currencyId);
                    long budgetCount = (long)checkBudgetsCmd.ExecuteScalar()!;
                    if (budgetCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه العملة لأنها مرتبطة بميزانيات مسجلة في النظام.";
                        return false;
                    }
                }

                using (var checkRatesCmd = conn.CreateCommand())
                {
                    // The single bound parameter is used for both columns, so a rate in either
                    // direction, from or to this currency, blocks the delete.
                    checkRatesCmd.CommandText = "SELECT COUNT(*) FROM ExchangeRates WHERE FromCurrencyId = @Id OR ToCurrencyId = @Id";
                    checkRatesCmd.Parameters.AddWithValue("@Id", currencyId);
                    long rateCount = (long)checkRatesCmd.ExecuteScalar()!;
                    if (rateCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه العملة لأنها مرتبطة بسجلات أسعار صرف مسجلة.";
                        return false;
                    }
                }

                using (var deleteCmd = conn.CreateCommand())
                {
                    deleteCmd.CommandText = "DELETE FROM Currencies WHERE CurrencyId = @Id";
                    deleteCmd.Parameters.AddWithValue("@Id", currencyId);
                    int rowsAffected = deleteCmd.ExecuteNonQuery();
                    // Zero affected rows means the id did not exist (the three checks above pass
                    // trivially for an unknown id), which is reported as not found instead of
                    // success.
                    if (rowsAffected == 0)
                    {
                        errorMessage = "لم يتم العثور على العملة المحددة في قاعدة البيانات.";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "حدث خطأ في قاعدة البيانات أثناء الحذف: " + ex.Message;
                return false;
            }
        }

        // ==========================================================
        // 3. FINANCIAL ACCOUNTS (WITH LIVE CALCULATED BALANCE)
        // ==========================================================
        public List<FinancialAccount> GetAccounts()
        {
            var list = new List<FinancialAccount>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // LiveBalance = OpeningBalance + income entries − expense entries + transfers received
            // (ToAmount) − transfers sent (FromAmount), over all dates. Example: opening 1000,
            // incomes 500, expenses 200, received 300 and sent 100 give 1500. Each COALESCE turns
            // an empty SUM, which SQL returns as NULL, into 0, so an account with no activity
            // shows just its opening balance. Inactive accounts are excluded, and the INNER JOIN
            // drops any account whose currency row is missing.
            cmd.CommandText = @"
SELECT 
    a.AccountId, a.AccountName, a.AccountType, a.CurrencyId, a.OpeningBalance, a.OpeningDate, a.IsActive, a.Notes, a.ColorHex, a.LogoPath, a.CreatedAt, a.UpdatedAt,
    c.Code, c.Symbol,
    (
        a.OpeningBalance +
        COALESCE((SELECT SUM(te.Amount) FROM TransactionEntries te WHERE te.AccountId = a.AccountId AND te.EntryType = 'Income'), 0) -
        COALESCE((SELECT SUM(te.Amount) FROM TransactionEntries te WHERE te.AccountId = a.AccountId AND te.EntryType = 'Expense'), 0) +
        COALESCE((SELECT SUM(tr.ToAmount) FROM Transfers tr WHERE tr.ToAccountId = a.AccountId), 0) -
        COALESCE((SELECT SUM(tr.FromAmount) FROM Transfers tr WHERE tr.FromAccountId = a.AccountId), 0)
    ) AS LiveBalance
FROM FinancialAccounts a
INNER JOIN Currencies c ON a.CurrencyId = c.CurrencyId
WHERE a.IsActive = 1
ORDER BY a.AccountName";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The reader ordinals follow the SELECT list exactly, with LiveBalance at 14;
                // adding or reordering a selected column means updating every index here.
                list.Add(new FinancialAccount
                {
                    AccountId = reader.GetInt32(0),
                    AccountName = reader.GetString(1),
                    AccountType = reader.GetString(2),
                    CurrencyId = reader.GetInt32(3),
                    OpeningBalance = reader.GetDecimal(4),
                    OpeningDate = reader.IsDBNull(5) ? null : reader.GetString(5),
                    IsActive = reader.GetInt32(6) == 1,
                    Notes = reader.IsDBNull(7) ? null : reader.GetString(7),
                    ColorHex = reader.IsDBNull(8) ? null : reader.GetString(8),
                    LogoPath = reader.IsDBNull(9) ? null : reader.GetString(9),
                    CreatedAt = reader.GetString(10),
                    UpdatedAt = reader.IsDBNull(11) ? null : reader.GetString(11),
                    CurrencyCode = reader.GetString(12),
                    CurrencySymbol = reader.IsDBNull(13) ? "" : reader.GetString(13),
                    LiveBalance = reader.GetDecimal(14)
                });
            }
            return list;
        }

        public void AddAccount(string name, string type, int currencyId, decimal openingBalance, string? notes, string? colorHex = null, string? logoPath = null)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO FinancialAccounts (AccountName, AccountType, CurrencyId, OpeningBalance, OpeningDate, Notes, ColorHex, LogoPath) 
VALUES (@Name, @Type, @CurrencyId, @OpeningBalance, @OpeningDate, @Notes, @ColorHex, @LogoPath)";
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@CurrencyId", currencyId);
            cmd.Parameters.AddWithValue("@OpeningBalance", openingBalance);
            // OpeningDate is set to today's local date at insert time rather than taken from the
            // caller, and UpdateAccount never changes it.
            cmd.Parameters.AddWithValue("@OpeningDate", DateTime.Now.ToString("yyyy-MM-dd"));
            // Whitespace-only notes, color and logo path are stored as NULL, which GetAccounts
            // reads back as null.
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
            cmd.Parameters.AddWithValue("@ColorHex", string.IsNullOrWhiteSpace(colorHex) ? DBNull.Value : (object)colorHex.Trim());
            cmd.Parameters.AddWithValue("@LogoPath", string.IsNullOrWhiteSpace(logoPath) ? DBNull.Value : (object)logoPath.Trim());
            cmd.ExecuteNonQuery();
        }

        public void UpdateAccount(int accountId, string name, string type, int currencyId, decimal openingBalance, string? notes, string? colorHex = null, string? logoPath = null)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // UpdatedAt comes from SQLite's CURRENT_TIMESTAMP, which is UTC text, while the dates
            // this class writes from C# use local time. Because balances are computed rather than
            // stored, changing OpeningBalance here shifts every later balance of the account at
            // once.
            cmd.CommandText = @"
UPDATE FinancialAccounts 
SET AccountName = @Name, 
    AccountType = @Type, 
    CurrencyId = @CurrencyId, 
    OpeningBalance = @OpeningBalance, 
    Notes = @Notes,
    ColorHex = @ColorHex,
    LogoPath = @LogoPath,
    UpdatedAt = CURRENT_TIMESTAMP
WHERE AccountId = @AccountId";
            cmd.Parameters.AddWithValue("@AccountId", accountId);
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@CurrencyId", currencyId);
            cmd.Parameters.AddWithValue("@OpeningBalance", openingBalance);
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
            cmd.Parameters.AddWithValue("@ColorHex", string.IsNullOrWhiteSpace(colorHex) ? DBNull.Value : (object)colorHex.Trim());
            cmd.Parameters.AddWithValue("@LogoPath", string.IsNullOrWhiteSpace(logoPath) ? DBNull.Value : (object)logoPath.Trim());
            cmd.ExecuteNonQuery();
        }

        // --- ACCOUNT CASCADING DELETE WITH TRANSACTIONS ---
        public void DeleteAccountCascade(int accountId)
        {
            // All three deletes share one SQLite transaction; if any of them fails, the catch
            // rolls back the earlier ones and rethrows, so the account is either fully removed
            // along with its activity or left exactly as it was.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                // 1. Delete transactions linked to this account
                using (var cmd1 = conn.CreateCommand())
                {
                    cmd1.Transaction = transaction;
                    // Delete transactions that have entries mapped to this account
                    cmd1.CommandText = @"
DELETE FROM Transactions 
WHERE TransactionId IN (
    SELECT TransactionId FROM TransactionEntries WHERE AccountId = @AccountId
    UNION
    SELECT TransactionId FROM Transfers WHERE FromAccountId = @AccountId OR ToAccountId = @AccountId
);";
                    // The IN list gathers the account's income and expense entries and both sides
                    // of its transfers, so a transfer removes the whole transaction header, which
                    // the other account of that transfer also shares.
                    cmd1.Parameters.AddWithValue("@AccountId", accountId);
                    cmd1.ExecuteNonQuery();
                }

                // 2. Delete recurring bills
                using (var cmd2 = conn.CreateCommand())
                {
                    cmd2.Transaction = transaction;
                    cmd2.CommandText = "DELETE FROM RecurringTransactions WHERE AccountId = @AccountId";
                    cmd2.Parameters.AddWithValue("@AccountId", accountId);
                    cmd2.ExecuteNonQuery();
                }

                // 3. Delete Account
                using (var cmd3 = conn.CreateCommand())
                {
                    cmd3.Transaction = transaction;
                    // The account row is deleted last, after the rows above that reference it by
                    // AccountId have already been removed.
                    cmd3.CommandText = "DELETE FROM FinancialAccounts WHERE AccountId = @AccountId";
                    cmd3.Parameters.AddWithValue("@AccountId", accountId);
                    cmd3.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        // ==========================================================
        // 4. ACCOUNT STATEMENT REPORT ENGINE (DETAILED, WITH RUNNING BALANCE)
        // ==========================================================
        public AccountStatementReport GetAccountStatement(int accountId, DateTime? fromDate = null, DateTime? toDate = null, int? currencyId = null)
        {
            // Builds the statement in four passes: choose the account set, work out the balance
            // before fromDate, read every transaction line in range, then derive per-currency
            // summaries and the running balance. Only active accounts from GetAccounts take part,
            // and a positive currencyId narrows them before the account is picked, so an account
            // in another currency yields the placeholder account object while accountId itself
            // still drives the SQL filters below.
            var accounts = GetAccounts();
            if (currencyId.HasValue && currencyId.Value > 0)
            {
                accounts = accounts.Where(a => a.CurrencyId == currencyId.Value).ToList();
            }

            // With accountId <= 0 the statement covers every account in the filtered list, and
            // its starting balance is the sum of their starting balances (worked out with the
            // per-currency summaries below).
            var acc = accountId > 0
                ? accounts.FirstOrDefault(a => a.AccountId == accountId) 
                : null;

            // Falls back to a placeholder account for all accounts or when nothing matches, for
            // example an unknown id or a currency with no accounts. Its OpeningBalance is 0.
            if (acc == null)
            {
                acc = new FinancialAccount { AccountName = "جميع الحسابات", CurrencyCode = "متعدد" };
            }

            // Missing bounds widen to 0001-01-01 00:00:00 and 9999-12-31 23:59:59. TransactionDate
            // is stored as yyyy-MM-dd HH:mm:ss text, so these fixed-width strings compare
            // correctly as text, and the 00:00:00 start and 23:59:59 end make both boundary days
            // inclusive.
            string from = (fromDate ?? DateTime.MinValue).ToString("yyyy-MM-dd 00:00:00");
            string to = (toDate ?? DateTime.MaxValue).ToString("yyyy-MM-dd 23:59:59");

            using var conn = GetConnection();
            // For a single account this starts from its own opening balance; the placeholder
            // starts at 0 and receives the per-currency starting balances inside the summary loop
            // further down.
            decimal initialBalance = acc.OpeningBalance;

            // Calculate initial balance up to FromDate
            if (fromDate.HasValue && accountId > 0)
            {
                // Movement strictly before the start of fromDate is folded into the opening
                // balance with three queries: net income minus expense entries, transfers received
                // counted by ToAmount, and transfers sent counted by FromAmount. Without a
                // fromDate nothing precedes the range, so the opening balance stands alone. The
                // all-accounts case does the same work per account in the summary loop instead of
                // here.
                using var cmdPriorEntries = conn.CreateCommand();
                cmdPriorEntries.CommandText = @"
SELECT 
    COALESCE(SUM(CASE WHEN te.EntryType = 'Income' THEN te.Amount ELSE 0 END), 0) -
    COALESCE(SUM(CASE WHEN te.EntryType = 'Expense' THEN te.Amount ELSE 0 END), 0)
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
WHERE te.AccountId = @AccountId AND t.TransactionDate < @FromDate";
                cmdPriorEntries.Parameters.AddWithValue("@AccountId", accountId);
                cmdPriorEntries.Parameters.AddWithValue("@FromDate", from);
                // COALESCE makes the aggregate return 0 instead of NULL, so Convert.ToDecimal
                // always receives a number even when the account had no earlier activity.
                decimal priorEntries = Convert.ToDecimal(cmdPriorEntries.ExecuteScalar());

                using var cmdTrInDate = conn.CreateCommand();
                cmdTrInDate.CommandText = @"
SELECT COALESCE(SUM(tr.ToAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.ToAccountId = @AccountId AND t.TransactionDate < @FromDate";
                cmdTrInDate.Parameters.AddWithValue("@AccountId", accountId);
                cmdTrInDate.Parameters.AddWithValue("@FromDate", from);
                decimal priorTransfersIn = Convert.ToDecimal(cmdTrInDate.ExecuteScalar());

                using var cmdTrOutDate = conn.CreateCommand();
                cmdTrOutDate.CommandText = @"
SELECT COALESCE(SUM(tr.FromAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.FromAccountId = @AccountId AND t.TransactionDate < @FromDate";
                cmdTrOutDate.Parameters.AddWithValue("@AccountId", accountId);
                cmdTrOutDate.Parameters.AddWithValue("@FromDate", from);
                decimal priorTransfersOut = Convert.ToDecimal(cmdTrOutDate.ExecuteScalar());

                // Example: opening 1000, earlier entries netting +300, earlier transfers in 200
                // and out 50 give a starting balance of 1450.
                initialBalance += priorEntries + priorTransfersIn - priorTransfersOut;
            }

            var lines = new List<Models.StatementLineItem>();
            // 1=1 keeps the WHERE clause valid when no account is chosen, because the currency and
            // date conditions are appended with AND. Only these fixed fragments are interpolated
            // into the SQL text; the ids themselves are bound as parameters.
            string accountFilter = accountId > 0 
                ? "(te.AccountId = @AccountId OR tr.FromAccountId = @AccountId OR tr.ToAccountId = @AccountId)" 
                : "1=1";

            // A transaction passes when any of its accounts, the entry account, the sender or the
            // receiver, uses the currency, so a transfer between two currencies appears in the
            // statement filtered by either one.
            string currencyFilter = currencyId.HasValue && currencyId.Value > 0
                ? "AND (fa_entry.CurrencyId = @CurrencyId OR fa_from.CurrencyId = @CurrencyId OR fa_to.CurrencyId = @CurrencyId)"
                : "";

            using (var cmd = conn.CreateCommand())
            {
                // Both LEFT JOIN chains run for every transaction, so an income or expense row has
                // null transfer columns and a transfer row has null entry columns; a transaction
                // with several entries would yield one row per entry. CurrCode and CurrSymbol take
                // the entry account's currency, else the sender's, else the receiver's. Ordering
                // by date and then id fixes the sequence in which the running balance is
                // accumulated later.
                cmd.CommandText = $@"
SELECT 
    t.TransactionId,
    DATE(t.TransactionDate) AS DateOnly,
    t.TransactionType,
    COALESCE(t.Description, '') AS Description,
    COALESCE(cat.CategoryName, '') AS CategoryName,
    te.Amount AS EntryAmount,
    te.EntryType,
    tr.FromAccountId,
    tr.ToAccountId,
    tr.FromAmount,
    tr.ToAmount,
    fa_from.AccountName AS FromAccName,
    fa_to.AccountName AS ToAccName,
    COALESCE(curr_entry.Code, COALESCE(curr_from.Code, curr_to.Code)) AS CurrCode,
    COALESCE(curr_entry.Symbol, COALESCE(curr_from.Symbol, curr_to.Symbol)) AS CurrSymbol
FROM Transactions t
LEFT JOIN TransactionEntries te ON t.TransactionId = te.TransactionId
LEFT JOIN FinancialAccounts fa_entry ON te.AccountId = fa_entry.AccountId
LEFT JOIN Currencies curr_entry ON fa_entry.CurrencyId = curr_entry.CurrencyId
LEFT JOIN Categories cat ON te.CategoryId = cat.CategoryId
LEFT JOIN Transfers tr ON t.TransactionId = tr.TransactionId
LEFT JOIN FinancialAccounts fa_from ON tr.FromAccountId = fa_from.AccountId
LEFT JOIN Currencies curr_from ON fa_from.CurrencyId = curr_from.CurrencyId
LEFT JOIN FinancialAccounts fa_to ON tr.ToAccountId = fa_to.AccountId
LEFT JOIN Currencies curr_to ON fa_to.CurrencyId = curr_to.CurrencyId
WHERE {accountFilter}
  {currencyFilter}
  AND t.TransactionDate >= @FromDate AND t.TransactionDate <= @ToDate
ORDER BY t.TransactionDate ASC, t.TransactionId ASC";

                // Parameters are bound only when their placeholder was interpolated above, which
                // keeps the parameter set in step with the SQL text.
                if (accountId > 0) cmd.Parameters.AddWithValue("@AccountId", accountId);
                if (currencyId.HasValue && currencyId.Value > 0) cmd.Parameters.AddWithValue("@CurrencyId", currencyId.Value);
                cmd.Parameters.AddWithValue("@FromDate", from);
                cmd.Parameters.AddWithValue("@ToDate", to);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int txId = reader.GetInt32(0);
                    string dateStr = reader.GetString(1);
                    string txType = reader.GetString(2);
                    string desc = reader.GetString(3);
                    string catName = reader.GetString(4);
                    // Each row yields at most one inflow or one outflow; a transaction type other
                    // than Income, Expense or Transfer produces a line with zero amounts and an
                    // empty type label.
                    decimal inflow = 0m, outflow = 0m;
                    string typeArab = "";
                    // The currency falls back to empty text when none of the three joined accounts
                    // supplies one; such lines are then counted under every currency in the
                    // summaries.
                    string cCode = reader.IsDBNull(13) ? "" : reader.GetString(13);
                    string cSym = reader.IsDBNull(14) ? "" : reader.GetString(14);

                    if (txType == "Income" || txType == "Expense")
                    {
                        // A missing EntryType falls back to the transaction's own type and a
                        // missing amount to 0, so a header without an entry row still produces a
                        // line, with zero amount.
                        string entryType = reader.IsDBNull(6) ? txType : reader.GetString(6);
                        decimal entryAmt = reader.IsDBNull(5) ? 0 : reader.GetDecimal(5);
                        // Any entry type other than Income is treated as an outflow and labelled
                        // with the expense text.
                        if (entryType == "Income")
                        {
                            inflow = entryAmt;
                            typeArab = "إيداع / دخل";
                        }
                        else
                        {
                            outflow = entryAmt;
                            typeArab = "سحب / مصروف";
                        }
                    }
                    else if (txType == "Transfer")
                    {
                        // Missing transfer ids become 0, which matches no account in the list, and
                        // missing account names become empty text inside the descriptions.
                        int fromId = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
                        int toId = reader.IsDBNull(8) ? 0 : reader.GetInt32(8);
                        string fromName = reader.IsDBNull(11) ? "" : reader.GetString(11);
                        string toName = reader.IsDBNull(12) ? "" : reader.GetString(12);

                        // A single-account statement takes that account's side. An all-accounts
                        // statement gives an outgoing line when the sender is among its accounts
                        // and an incoming line when the receiver is, so both when both are.
                        var toAcc = accountId > 0
                            ? (toId == accountId ? acc : null)
                            : accounts.FirstOrDefault(a => a.AccountId == toId);
                        // This extra outgoing line uses FromAmount and the sender's currency taken
                        // from the query, and its Inflow stays 0. Example: a transfer sending 100
                        // and delivering 375 between two listed accounts of different currencies
                        // yields an outflow of 100 here and an inflow of 375 from the receiving
                        // branch below.
                        if (toAcc != null && accountId <= 0 && accounts.Any(a => a.AccountId == fromId))
                        {
                            lines.Add(new Models.StatementLineItem
                            {
                                TransactionId = txId,
                                Date = dateStr,
                                TypeArabic = "تحويل صادر",
                                Description = string.IsNullOrWhiteSpace(desc) ? $"تحويل صادر إلى {toName}" : $"{desc} (إلى {toName})",
                                CategoryName = catName,
                                Outflow = reader.IsDBNull(9) ? 0 : reader.GetDecimal(9),
                                CurrencyCode = cCode,
                                CurrencySymbol = cSym
                            });
                        }
                        if (toAcc != null)
                        {
                            // The receiving side uses ToAmount, which can differ from FromAmount
                            // when the transfer is between currencies, so the line takes the
                            // receiving account's currency.
                            inflow = reader.IsDBNull(10) ? 0 : reader.GetDecimal(10);
                            cCode = toAcc.CurrencyCode;
                            cSym = toAcc.CurrencySymbol ?? "";
                            typeArab = "تحويل وارد";
                            desc = string.IsNullOrWhiteSpace(desc) ? $"تحويل وارد من {fromName}" : $"{desc} (من {fromName})";
                        }
                        else
                        {
                            // Reached for a single-account statement when the account is the
                            // sender, and for all accounts when the receiver is not in the list;
                            // the line keeps the sender currency from the query and uses
                            // FromAmount.
                            outflow = reader.IsDBNull(9) ? 0 : reader.GetDecimal(9);
                            typeArab = "تحويل صادر";
                            desc = string.IsNullOrWhiteSpace(desc) ? $"تحويل صادر إلى {toName}" : $"{desc} (إلى {toName})";
                        }
                    }

                    // Appended for every row read, so an all-accounts transfer between two listed
                    // accounts contributes the outgoing line above plus this incoming one.
                    lines.Add(new Models.StatementLineItem
                    {
                        TransactionId = txId,
                        Date = dateStr,
                        TypeArabic = typeArab,
                        Description = desc,
                        CategoryName = catName,
                        Inflow = inflow,
                        Outflow = outflow,
                        CurrencyCode = cCode,
                        CurrencySymbol = cSym
                    });
                }
            }

            // Totals are kept separate for each currency code among the accounts in scope, so
            // amounts in different currencies are not summed within a single summary.
            var currSummaries = new List<Models.CurrencyTotalSummary>();
            var summaryAccounts = accounts;
            if (accountId > 0)
            {
                // For a single account the summaries cover only that account; if it was filtered
                // out by currencyId, the list is empty and no summaries are produced at all.
                summaryAccounts = summaryAccounts.Where(a => a.AccountId == accountId).ToList();
            }
            var grouped = summaryAccounts.GroupBy(a => a.CurrencyCode);
            foreach (var g in grouped)
            {
                string code = g.Key;
                // A GroupBy group always has at least one element, and GetAccounts maps a missing
                // symbol to an empty string, so the code is used only when the symbol property
                // itself is null.
                string sym = g.FirstOrDefault()?.CurrencySymbol ?? code;
                decimal sumInitial = g.Sum(a => a.OpeningBalance);

                // With a fromDate, each account's earlier movement is added with the same three
                // queries as the single-account path above, so for one matched account the
                // summary's starting balance equals initialBalance.
                if (fromDate.HasValue)
                {
                    foreach (var a in g)
                    {
                        using var cmdPriorEntries = conn.CreateCommand();
                        cmdPriorEntries.CommandText = @"
SELECT 
    COALESCE(SUM(CASE WHEN te.EntryType = 'Income' THEN te.Amount ELSE 0 END), 0) -
    COALESCE(SUM(CASE WHEN te.EntryType = 'Expense' THEN te.Amount ELSE 0 END), 0)
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
WHERE te.AccountId = @AccountId AND t.TransactionDate < @FromDate";
                        cmdPriorEntries.Parameters.AddWithValue("@AccountId", a.AccountId);
                        cmdPriorEntries.Parameters.AddWithValue("@FromDate", from);
                        decimal priorEntries = Convert.ToDecimal(cmdPriorEntries.ExecuteScalar());

                        using var cmdTrIn = conn.CreateCommand();
                        cmdTrIn.CommandText = @"
SELECT COALESCE(SUM(tr.ToAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.ToAccountId = @AccountId AND t.TransactionDate < @FromDate";
                        cmdTrIn.Parameters.AddWithValue("@AccountId", a.AccountId);
                        cmdTrIn.Parameters.AddWithValue("@FromDate", from);
                        decimal priorTransfersIn = Convert.ToDecimal(cmdTrIn.ExecuteScalar());

                        using var cmdTrOut = conn.CreateCommand();
                        cmdTrOut.CommandText = @"
SELECT COALESCE(SUM(tr.FromAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.FromAccountId = @AccountId AND t.TransactionDate < @FromDate";
                        cmdTrOut.Parameters.AddWithValue("@AccountId", a.AccountId);
                        cmdTrOut.Parameters.AddWithValue("@FromDate", from);
                        decimal priorTransfersOut = Convert.ToDecimal(cmdTrOut.ExecuteScalar());
                        // Example: two accounts in one currency with openings 500 and 200 and
                        // earlier net movement of +100 and −50 give a group starting balance of
                        // 750.
                        sumInitial += priorEntries + priorTransfersIn - priorTransfersOut;
                    }
                }

                // Lines are matched by the currency code they carry, and lines with an empty code
                // join every group, so such a line can be counted in more than one summary.
                var subset = lines.Where(l => l.CurrencyCode == code || string.IsNullOrEmpty(l.CurrencyCode)).ToList();
                decimal subIn = subset.Sum(l => l.Inflow);
                decimal subOut = subset.Sum(l => l.Outflow);
                // Example: a starting balance of 750, inflows of 400 and outflows of 150 give a
                // closing balance of 1000 for that currency.
                decimal subFinal = sumInitial + subIn - subOut;

                currSummaries.Add(new Models.CurrencyTotalSummary
                {
                    CurrencyCode = code,
                    CurrencySymbol = sym,
                    InitialBalance = sumInitial,
                    TotalInflows = subIn,
                    TotalOutflows = subOut,
                    FinalClosingBalance = subFinal
                });
                // In all-accounts mode the headline starting balance becomes the sum of every
                // currency group's starting balance, added as plain numbers across currencies.
                if (accountId <= 0) initialBalance += sumInitial;
            }

            // The running balance follows the SQL ordering. Example: starting at 1000, lines of
            // +200 and −50 give running balances of 1200 and then 1150, which also becomes
            // FinalClosingBalance; with no lines the closing balance equals the starting balance.
            decimal running = initialBalance;
            decimal totalIn = 0m, totalOut = 0m;
            foreach (var line in lines)
            {
                running += (line.Inflow - line.Outflow);
                line.RunningBalance = running;
                totalIn += line.Inflow;
                totalOut += line.Outflow;
            }

            // Missing bounds are shown with Arabic labels instead of the widened MinValue and
            // MaxValue dates used in the queries.
            return new AccountStatementReport
            {
                Account = acc,
                FromDate = fromDate?.ToString("yyyy-MM-dd") ?? "البداية",
                ToDate = toDate?.ToString("yyyy-MM-dd") ?? "اليوم",
                InitialBalanceAtStart = initialBalance,
                TotalInflows = totalIn,
                TotalOutflows = totalOut,
                FinalClosingBalance = running,
                Lines = lines,
                CurrencySummaries = currSummaries
            };
        }

        // ==========================================================
        // 5. CATEGORIES CRUD
        // ==========================================================
        public List<Category> GetCategories(string? type = null)
        {
            var list = new List<Category>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();

            // A null or empty type returns every active category grouped by CategoryType; any
            // other value returns only categories of exactly that type, ordered by SortOrder and
            // then name.
            if (string.IsNullOrEmpty(type))
            {
                cmd.CommandText = "SELECT CategoryId, CategoryName, CategoryType, ParentCategoryId, Icon, IsSystem, IsActive, SortOrder, CreatedAt FROM Categories WHERE IsActive = 1 ORDER BY CategoryType, SortOrder, CategoryName";
            }
            else
            {
                cmd.CommandText = "SELECT CategoryId, CategoryName, CategoryType, ParentCategoryId, Icon, IsSystem, IsActive, SortOrder, CreatedAt FROM Categories WHERE IsActive = 1 AND CategoryType = @Type ORDER BY SortOrder, CategoryName";
                cmd.Parameters.AddWithValue("@Type", type);
            }

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A NULL icon is shown as the same default emoji that AddCategory and
                // UpdateCategory store for blank icons.
                list.Add(new Category
                {
                    CategoryId = reader.GetInt32(0),
                    CategoryName = reader.GetString(1),
                    CategoryType = reader.GetString(2),
                    ParentCategoryId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                    Icon = reader.IsDBNull(4) ? "📦" : reader.GetString(4),
                    IsSystem = reader.GetInt32(5) == 1,
                    IsActive = reader.GetInt32(6) == 1,
                    SortOrder = reader.GetInt32(7),
                    CreatedAt = reader.GetString(8)
                });
            }
            return list;
        }

        public void AddCategory(string name, string type, string icon, int sortOrder = 0)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Categories added here are marked IsSystem = 0, and a blank icon is replaced by the
            // default emoji before storing.
            cmd.CommandText = "INSERT INTO Categories (CategoryName, CategoryType, Icon, SortOrder, IsSystem) VALUES (@Name, @Type, @Icon, @SortOrder, 0)";
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@Icon", string.IsNullOrWhiteSpace(icon) ? "📦" : icon.Trim());
            cmd.Parameters.AddWithValue("@SortOrder", sortOrder);
            cmd.ExecuteNonQuery();
        }

        public void UpdateCategory(int categoryId, string name, string type, string icon, int sortOrder = 0)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // IsSystem and IsActive are left unchanged; the statement does not check IsSystem, so
            // system categories can be renamed or retyped through it too.
            cmd.CommandText = "UPDATE Categories SET CategoryName = @Name, CategoryType = @Type, Icon = @Icon, SortOrder = @SortOrder WHERE CategoryId = @Id";
            cmd.Parameters.AddWithValue("@Id", categoryId);
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@Icon", string.IsNullOrWhiteSpace(icon) ? "📦" : icon.Trim());
            cmd.Parameters.AddWithValue("@SortOrder", sortOrder);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Refuses deletion while the category is used by transaction entries, budget links or
        /// recurring items, checked in that order and stopping at the first hit with a matching
        /// Arabic message. The connection is opened before the try, so a failure to open
        /// propagates, while failures inside the checks or the delete come back as false with the
        /// exception text.
        /// </summary>
        public bool DeleteCategory(int categoryId, out string errorMessage)
        {
            errorMessage = string.Empty;
            using var conn = GetConnection();

            try
            {
                using (var checkTxCmd = conn.CreateCommand())
                {
                    checkTxCmd.CommandText = "SELECT COUNT(*) FROM TransactionEntries WHERE CategoryId = @Id";
                    checkTxCmd.Parameters.AddWithValue("@Id", categoryId);
                    long txCount = (long)checkTxCmd.ExecuteScalar()!;
                    if (txCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه الفئة لأنها مستخدمة في عمليات مالية مسجلة بالنظام.";
                        return false;
                    }
                }

                using (var checkBudgetCmd = conn.CreateCommand())
                {
                    checkBudgetCmd.CommandText = "SELECT COUNT(*) FROM BudgetCategories WHERE CategoryId = @Id";
                    checkBudgetCmd.Parameters.AddWithValue("@Id", categoryId);
                    long budgetCatCount = (long)checkBudgetCmd.ExecuteScalar()!;
                    if (budgetCatCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه الفئة لأنها مسجلة ضمن ميزانية محددة.";
                        return false;
                    }
                }

                using (var checkRecurringCmd = conn.CreateCommand())
                {
                    checkRecurringCmd.CommandText = "SELECT COUNT(*) FROM RecurringTransactions WHERE CategoryId = @Id";
                    checkRecurringCmd.Parameters.AddWithValue("@Id", categoryId);
                    long recurringCount = (long)checkRecurringCmd.ExecuteScalar()!;
                    if (recurringCount > 0)
                    {
                        errorMessage = "لا يمكن حذف هذه الفئة لأنها مسجلة ضمن فواتير/عمليات متكررة قائمة.";
                        return false;
                    }
                }

                using (var deleteCmd = conn.CreateCommand())
                {
                    deleteCmd.CommandText = "DELETE FROM Categories WHERE CategoryId = @Id";
                    deleteCmd.Parameters.AddWithValue("@Id", categoryId);
                    int rowsAffected = deleteCmd.ExecuteNonQuery();
                    if (rowsAffected == 0)
                    {
                        errorMessage = "لم يتم العثور على الفئة المحددة في قاعدة البيانات.";
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "حدث خطأ أثناء فحص أو حذف الفئة: " + ex.Message;
                return false;
            }
        }

        // ==========================================================
        // 6. TRANSACTIONS (INCOMES, EXPENSES & TRANSFERS)
        // ==========================================================
        public void AddIncomeOrExpenseTransaction(string type, int accountId, int categoryId, decimal amount, string? description, string? referenceNo, DateTime date)
        {
            // The header and its single entry are written in one SQLite transaction, so a failed
            // entry insert leaves no header behind without an entry.
            using var conn = GetConnection();
            using var sqlTransaction = conn.BeginTransaction();
            try
            {
                long txId;

                using (var cmdHead = conn.CreateCommand())
                {
                    cmdHead.Transaction = sqlTransaction;
                    // The INSERT and SELECT last_insert_rowid() run as one command on the same
                    // connection, so the value returned is the id of the header just inserted;
                    // SQLite hands it back as a 64-bit integer, hence the cast to long.
                    cmdHead.CommandText = @"
INSERT INTO Transactions (TransactionDate, TransactionType, Description, ReferenceNo) 
VALUES (@Date, @Type, @Desc, @Ref);
SELECT last_insert_rowid();";
                    // Dates are stored as yyyy-MM-dd HH:mm:ss text and the reports compare them as
                    // strings, so this exact format has to be kept for range filters to work.
                    cmdHead.Parameters.AddWithValue("@Date", date.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdHead.Parameters.AddWithValue("@Type", type);
                    cmdHead.Parameters.AddWithValue("@Desc", string.IsNullOrWhiteSpace(description) ? DBNull.Value : (object)description.Trim());
                    cmdHead.Parameters.AddWithValue("@Ref", string.IsNullOrWhiteSpace(referenceNo) ? DBNull.Value : (object)referenceNo.Trim());
                    txId = (long)cmdHead.ExecuteScalar()!;
                }

                using (var cmdEntry = conn.CreateCommand())
                {
                    cmdEntry.Transaction = sqlTransaction;
                    cmdEntry.CommandText = @"
INSERT INTO TransactionEntries (TransactionId, AccountId, CategoryId, Amount, EntryType)
VALUES (@TxId, @AccountId, @CategoryId, @Amount, @EntryType)";
                    cmdEntry.Parameters.AddWithValue("@TxId", txId);
                    cmdEntry.Parameters.AddWithValue("@AccountId", accountId);
                    cmdEntry.Parameters.AddWithValue("@CategoryId", categoryId);
                    cmdEntry.Parameters.AddWithValue("@Amount", amount);
                    // The same type string is written as both TransactionType and EntryType, and
                    // the reports read EntryType to decide inflow or outflow; a value other than
                    // Income or Expense falls into neither SUM in GetAccounts.
                    cmdEntry.Parameters.AddWithValue("@EntryType", type);
                    cmdEntry.ExecuteNonQuery();
                }

                sqlTransaction.Commit();
            }
            catch
            {
                sqlTransaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// A transfer gets a header plus one Transfers row and no TransactionEntries, so it moves
        /// balances only through the transfer terms in GetAccounts and the reports. FromAmount
        /// leaves the sender and ToAmount reaches the receiver; both are stored as given and are
        /// not checked against exchangeRate.
        /// </summary>
        public void AddTransferTransaction(int fromAccountId, int toAccountId, decimal fromAmount, decimal toAmount, decimal? exchangeRate, string? description, DateTime date)
        {
            using var conn = GetConnection();
            using var sqlTransaction = conn.BeginTransaction();
            try
            {
                long txId;

                using (var cmdHead = conn.CreateCommand())
                {
                    cmdHead.Transaction = sqlTransaction;
                    cmdHead.CommandText = @"
INSERT INTO Transactions (TransactionDate, TransactionType, Description) 
VALUES (@Date, 'Transfer', @Desc);
SELECT last_insert_rowid();";
                    cmdHead.Parameters.AddWithValue("@Date", date.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdHead.Parameters.AddWithValue("@Desc", string.IsNullOrWhiteSpace(description) ? DBNull.Value : (object)description.Trim());
                    txId = (long)cmdHead.ExecuteScalar()!;
                }

                using (var cmdTr = conn.CreateCommand())
                {
                    cmdTr.Transaction = sqlTransaction;
                    cmdTr.CommandText = @"
INSERT INTO Transfers (TransactionId, FromAccountId, ToAccountId, FromAmount, ToAmount, ExchangeRate)
VALUES (@TxId, @FromAcc, @ToAcc, @FromAmt, @ToAmt, @Rate)";
                    cmdTr.Parameters.AddWithValue("@TxId", txId);
                    cmdTr.Parameters.AddWithValue("@FromAcc", fromAccountId);
                    cmdTr.Parameters.AddWithValue("@ToAcc", toAccountId);
                    cmdTr.Parameters.AddWithValue("@FromAmt", fromAmount);
                    cmdTr.Parameters.AddWithValue("@ToAmt", toAmount);
                    // A missing rate is stored as NULL, and GetTransactionDetailsForEdit returns
                    // it as null.
                    cmdTr.Parameters.AddWithValue("@Rate", exchangeRate.HasValue ? (object)exchangeRate.Value : DBNull.Value);
                    cmdTr.ExecuteNonQuery();
                }

                sqlTransaction.Commit();
            }
            catch
            {
                sqlTransaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Rewrites the header, deletes every entry of the transaction and inserts one new entry,
        /// all in one transaction, so the entry ends up with a new EntryId. Transfers rows sharing
        /// the same id are left as they are.
        /// </summary>
        public void UpdateIncomeOrExpenseTransaction(int txId, string type, int accountId, int categoryId, decimal amount, string? description, string? referenceNo, DateTime date)
        {
            using var conn = GetConnection();
            using var sqlTransaction = conn.BeginTransaction();
            try
            {
                using (var cmdHead = conn.CreateCommand())
                {
                    cmdHead.Transaction = sqlTransaction;
                    cmdHead.CommandText = @"
UPDATE Transactions 
SET TransactionDate = @Date, TransactionType = @Type, Description = @Desc, ReferenceNo = @Ref
WHERE TransactionId = @TxId";
                    cmdHead.Parameters.AddWithValue("@TxId", txId);
                    cmdHead.Parameters.AddWithValue("@Date", date.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdHead.Parameters.AddWithValue("@Type", type);
                    cmdHead.Parameters.AddWithValue("@Desc", string.IsNullOrWhiteSpace(description) ? DBNull.Value : (object)description.Trim());
                    cmdHead.Parameters.AddWithValue("@Ref", string.IsNullOrWhiteSpace(referenceNo) ? DBNull.Value : (object)referenceNo.Trim());
                    cmdHead.ExecuteNonQuery();
                }

                using (var cmdOldEntry = conn.CreateCommand())
                {
                    cmdOldEntry.Transaction = sqlTransaction;
                    cmdOldEntry.CommandText = "DELETE FROM TransactionEntries WHERE TransactionId = @TxId";
                    cmdOldEntry.Parameters.AddWithValue("@TxId", txId);
                    cmdOldEntry.ExecuteNonQuery();
                }

                using (var cmdNewEntry = conn.CreateCommand())
                {
                    cmdNewEntry.Transaction = sqlTransaction;
                    cmdNewEntry.CommandText = @"
INSERT INTO TransactionEntries (TransactionId, AccountId, CategoryId, Amount, EntryType)
VALUES (@TxId, @AccountId, @CategoryId, @Amount, @EntryType)";
                    cmdNewEntry.Parameters.AddWithValue("@TxId", txId);
                    cmdNewEntry.Parameters.AddWithValue("@AccountId", accountId);
                    cmdNewEntry.Parameters.AddWithValue("@CategoryId", categoryId);
                    cmdNewEntry.Parameters.AddWithValue("@Amount", amount);
                    cmdNewEntry.Parameters.AddWithValue("@EntryType", type);
                    cmdNewEntry.ExecuteNonQuery();
                }

                sqlTransaction.Commit();
            }
            catch
            {
                sqlTransaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Mirrors UpdateIncomeOrExpenseTransaction for transfers: the header type is set to
        /// Transfer, all old Transfers rows for the id are deleted and one new row is inserted,
        /// while TransactionEntries and ReferenceNo are left untouched.
        /// </summary>
        public void UpdateTransferTransaction(int txId, int fromAccountId, int toAccountId, decimal fromAmount, decimal toAmount, decimal? exchangeRate, string? description, DateTime date)
        {
            using var conn = GetConnection();
            using var sqlTransaction = conn.BeginTransaction();
            try
            {
                using (var cmdHead = conn.CreateCommand())
                {
                    cmdHead.Transaction = sqlTransaction;
                    cmdHead.CommandText = @"
UPDATE Transactions 
SET TransactionDate = @Date, TransactionType = 'Transfer', Description = @Desc
WHERE TransactionId = @TxId";
                    cmdHead.Parameters.AddWithValue("@TxId", txId);
                    cmdHead.Parameters.AddWithValue("@Date", date.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdHead.Parameters.AddWithValue("@Desc", string.IsNullOrWhiteSpace(description) ? DBNull.Value : (object)description.Trim());
                    cmdHead.ExecuteNonQuery();
                }

                using (var cmdOldTr = conn.CreateCommand())
                {
                    cmdOldTr.Transaction = sqlTransaction;
                    cmdOldTr.CommandText = "DELETE FROM Transfers WHERE TransactionId = @TxId";
                    cmdOldTr.Parameters.AddWithValue("@TxId", txId);
                    cmdOldTr.ExecuteNonQuery();
                }

                using (var cmdNewTr = conn.CreateCommand())
                {
                    cmdNewTr.Transaction = sqlTransaction;
                    cmdNewTr.CommandText = @"
INSERT INTO Transfers (TransactionId, FromAccountId, ToAccountId, FromAmount, ToAmount, ExchangeRate)
VALUES (@TxId, @FromAcc, @ToAcc, @FromAmt, @ToAmt, @Rate)";
                    cmdNewTr.Parameters.AddWithValue("@TxId", txId);
                    cmdNewTr.Parameters.AddWithValue("@FromAcc", fromAccountId);
                    cmdNewTr.Parameters.AddWithValue("@ToAcc", toAccountId);
                    cmdNewTr.Parameters.AddWithValue("@FromAmt", fromAmount);
                    cmdNewTr.Parameters.AddWithValue("@ToAmt", toAmount);
                    cmdNewTr.Parameters.AddWithValue("@Rate", exchangeRate.HasValue ? (object)exchangeRate.Value : DBNull.Value);
                    cmdNewTr.ExecuteNonQuery();
                }

                sqlTransaction.Commit();
            }
            catch
            {
                sqlTransaction.Rollback();
                throw;
            }
        }

        public (string Type, int? AcctId, int? CatId, decimal Amt, string? Desc, string? Ref, DateTime Date, int? FromAcctId, int? ToAcctId, decimal? FromAmt, decimal? ToAmt, decimal? Rate) GetTransactionDetailsForEdit(int txId)
        {
            // Returns one flat tuple for both kinds of transaction: the entry fields are filled
            // for income and expense, the From/To fields for transfers, and the other group stays
            // null. Only the first joined row is read.
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT 
    t.TransactionType,
    t.TransactionDate,
    t.Description,
    t.ReferenceNo,
    te.AccountId,
    te.CategoryId,
    te.Amount,
    tr.FromAccountId,
    tr.ToAccountId,
    tr.FromAmount,
    tr.ToAmount,
    tr.ExchangeRate
FROM Transactions t
LEFT JOIN TransactionEntries te ON t.TransactionId = te.TransactionId
LEFT JOIN Transfers tr ON t.TransactionId = tr.TransactionId
WHERE t.TransactionId = @TxId";
            cmd.Parameters.AddWithValue("@TxId", txId);

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                string type = reader.GetString(0);
                // A stored date that cannot be parsed falls back to the current time rather than
                // failing the edit.
                DateTime dt = DateTime.TryParse(reader.GetString(1), out var parsedDt) ? parsedDt : DateTime.Now;
                // NULL description and reference come back as empty strings, not null, despite the
                // nullable tuple types.
                string? desc = reader.IsDBNull(2) ? "" : reader.GetString(2);
                string? refNo = reader.IsDBNull(3) ? "" : reader.GetString(3);
                int? accId = reader.IsDBNull(4) ? null : reader.GetInt32(4);
                int? catId = reader.IsDBNull(5) ? null : reader.GetInt32(5);
                decimal amt = reader.IsDBNull(6) ? 0 : reader.GetDecimal(6);

                int? fromAccId = reader.IsDBNull(7) ? null : reader.GetInt32(7);
                int? toAccId = reader.IsDBNull(8) ? null : reader.GetInt32(8);
                decimal? fromAmt = reader.IsDBNull(9) ? null : reader.GetDecimal(9);
                decimal? toAmt = reader.IsDBNull(10) ? null : reader.GetDecimal(10);
                decimal? rate = reader.IsDBNull(11) ? null : reader.GetDecimal(11);

                return (type, accId, catId, amt, desc, refNo, dt, fromAccId, toAccId, fromAmt, toAmt, rate);
            }
            // An unknown id yields a blank Expense tuple dated now instead of throwing.
            return ("Expense", null, null, 0m, "", "", DateTime.Now, null, null, null, null, null);
        }

        public List<Models.TransactionRecordItem> GetRecentTransactions(int limit = 500, int? accountId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var list = new List<Models.TransactionRecordItem>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();

            // The account filter matches the entry account or either side of a transfer and is
            // skipped for a null or non-positive id; each date filter is appended only when its
            // bound was given.
            string accountFilter = accountId.HasValue && accountId.Value > 0 
                ? "AND (te.AccountId = @AccountId OR tr.FromAccountId = @AccountId OR tr.ToAccountId = @AccountId)" 
                : "";

            string dateFilters = "";
            if (fromDate.HasValue) dateFilters += " AND t.TransactionDate >= @FromDate";
            if (toDate.HasValue) dateFilters += " AND t.TransactionDate <= @ToDate";

            // Each transaction is shown from one side: amount, currency and account come from the
            // entry when present, otherwise from the sender of a transfer, so a cross-currency
            // transfer is listed in the sender's amount and currency. Transfers get a fixed
            // category label and icon and a from/to text built from both account names. DATE()
            // reduces TransactionDate to the day, while ordering still uses the full timestamp,
            // newest first.
            cmd.CommandText = $@"
SELECT 
    t.TransactionId,
    DATE(t.TransactionDate) AS TransactionDate,
    t.TransactionType,
    COALESCE(t.Description, '') AS Description,
    COALESCE(t.ReferenceNo, '') AS ReferenceNo,
    COALESCE(te.Amount, tr.FromAmount, 0) AS Amount,
    COALESCE(c_entry.Code, c_from.Code, '') AS CurrencyCode,
    COALESCE(c_entry.Symbol, c_from.Symbol, '') AS CurrencySymbol,
    COALESCE(a_entry.AccountName, a_from.AccountName, '') AS AccountName,
    COALESCE(cat.CategoryName, 'تحويل بين حسابين') AS CategoryName,
    COALESCE(cat.Icon, '🔄') AS CategoryIcon,
    CASE 
        WHEN t.TransactionType = 'Transfer' THEN 'من ' || a_from.AccountName || ' إلى ' || a_to.AccountName
        ELSE COALESCE(t.Description, cat.CategoryName)
    END AS DetailsText
FROM Transactions t
LEFT JOIN TransactionEntries te ON t.TransactionId = te.TransactionId
LEFT JOIN FinancialAccounts a_entry ON te.AccountId = a_entry.AccountId
LEFT JOIN Currencies c_entry ON a_entry.CurrencyId = c_entry.CurrencyId
LEFT JOIN Categories cat ON te.CategoryId = cat.CategoryId
LEFT JOIN Transfers tr ON t.TransactionId = tr.TransactionId
LEFT JOIN FinancialAccounts a_from ON tr.FromAccountId = a_from.AccountId
LEFT JOIN Currencies c_from ON a_from.CurrencyId = c_from.CurrencyId
LEFT JOIN FinancialAccounts a_to ON tr.ToAccountId = a_to.AccountId
WHERE 1=1
  {accountFilter}
  {dateFilters}
ORDER BY t.TransactionDate DESC, t.TransactionId DESC
LIMIT @Limit";

            // LIMIT is bound as a parameter; with the default of 500 only the 500 newest matching
            // rows come back.
            cmd.Parameters.AddWithValue("@Limit", limit);
            if (accountId.HasValue && accountId.Value > 0) cmd.Parameters.AddWithValue("@AccountId", accountId.Value);
            // The bounds use the same whole-day text form as the reports, so both boundary days
            // are inclusive.
            if (fromDate.HasValue) cmd.Parameters.AddWithValue("@FromDate", fromDate.Value.ToString("yyyy-MM-dd 00:00:00"));
            if (toDate.HasValue) cmd.Parameters.AddWithValue("@ToDate", toDate.Value.ToString("yyyy-MM-dd 23:59:59"));

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.TransactionRecordItem
                {
                    TransactionId = reader.GetInt32(0),
                    TransactionDate = reader.GetString(1),
                    TransactionType = reader.GetString(2),
                    Description = reader.GetString(3),
                    ReferenceNo = reader.GetString(4),
                    Amount = reader.GetDecimal(5),
                    CurrencyCode = reader.GetString(6),
                    CurrencySymbol = reader.GetString(7),
                    AccountName = reader.GetString(8),
                    CategoryName = reader.GetString(9),
                    CategoryIcon = reader.GetString(10),
                    DetailsText = reader.GetString(11)
                });
            }
            return list;
        }

        public void DeleteTransaction(int transactionId)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Deletes the header row by id; an unknown id deletes nothing and raises no error.
            cmd.CommandText = "DELETE FROM Transactions WHERE TransactionId = @TxId";
            cmd.Parameters.AddWithValue("@TxId", transactionId);
            cmd.ExecuteNonQuery();
        }

        // ==========================================================
        // 7. BUDGETS
        // ==========================================================
        public List<Models.Budget> GetBudgets()
        {
            var list = new List<Models.Budget>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // SpentAmount sums expense entries whose category is linked to the budget and whose
            // transaction day lies between FromDate and ToDate inclusive, compared with DATE() on
            // both sides. It counts entries from every account whatever their currency, and
            // entries without a category, such as debt and gold postings, never match. Example:
            // linked categories A and B with expenses of 120 in A and 80 in B inside the range and
            // 50 in A after it give 200.
            cmd.CommandText = @"
SELECT 
    b.BudgetId, b.BudgetName, b.FromDate, b.ToDate, b.Amount, b.CurrencyId, b.IsActive, b.Notes, b.CreatedAt,
    c.Code, c.Symbol,
    COALESCE((
        SELECT SUM(te.Amount) 
        FROM TransactionEntries te
        INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
        WHERE te.CategoryId IN (SELECT CategoryId FROM BudgetCategories bc WHERE bc.BudgetId = b.BudgetId)
          AND te.EntryType = 'Expense'
          AND DATE(t.TransactionDate) >= DATE(b.FromDate)
          AND DATE(t.TransactionDate) <= DATE(b.ToDate)
    ), 0) AS SpentAmount
FROM Budgets b
INNER JOIN Currencies c ON b.CurrencyId = c.CurrencyId
WHERE b.IsActive = 1
ORDER BY b.FromDate DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Budget
                {
                    BudgetId = reader.GetInt32(0),
                    BudgetName = reader.GetString(1),
                    FromDate = reader.GetString(2),
                    ToDate = reader.GetString(3),
                    Amount = reader.GetDecimal(4),
                    CurrencyId = reader.GetInt32(5),
                    IsActive = reader.GetInt32(6) == 1,
                    Notes = reader.IsDBNull(7) ? null : reader.GetString(7),
                    CreatedAt = reader.GetString(8),
                    CurrencyCode = reader.GetString(9),
                    CurrencySymbol = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    SpentAmount = reader.GetDecimal(11)
                });
            }
            return list;
        }

        public void AddBudget(string name, DateTime fromDate, DateTime toDate, decimal amount, int currencyId, List<int> categoryIds, string? notes)
        {
            // The budget and one BudgetCategories link per id are inserted in a single
            // transaction; an empty list creates a budget whose SpentAmount stays 0 because no
            // category is linked to it.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                long budgetId;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
INSERT INTO Budgets (BudgetName, FromDate, ToDate, Amount, CurrencyId, Notes)
VALUES (@Name, @FromDate, @ToDate, @Amount, @CurrencyId, @Notes);
SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@Name", name.Trim());
                    // Budget dates are stored without a time part, which is why GetBudgets
                    // compares both sides through DATE().
                    cmd.Parameters.AddWithValue("@FromDate", fromDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@ToDate", toDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@Amount", amount);
                    cmd.Parameters.AddWithValue("@CurrencyId", currencyId);
                    cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    budgetId = (long)cmd.ExecuteScalar()!;
                }

                // Each category id gets its own insert on the shared transaction, so a failing
                // insert for any id rolls back the budget row as well.
                foreach (var catId in categoryIds)
                {
                    using var cmdCat = conn.CreateCommand();
                    cmdCat.Transaction = transaction;
                    cmdCat.CommandText = "INSERT INTO BudgetCategories (BudgetId, CategoryId) VALUES (@BudgetId, @CatId)";
                    cmdCat.Parameters.AddWithValue("@BudgetId", budgetId);
                    cmdCat.Parameters.AddWithValue("@CatId", catId);
                    cmdCat.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void DeleteBudget(int budgetId)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Only the Budgets row is addressed; an unknown id deletes nothing and raises no
            // error.
            cmd.CommandText = "DELETE FROM Budgets WHERE BudgetId = @BudgetId";
            cmd.Parameters.AddWithValue("@BudgetId", budgetId);
            cmd.ExecuteNonQuery();
        }

        // ==========================================================
        // 8. RECURRING TRANSACTIONS
        // ==========================================================
        public List<Models.RecurringTransaction> GetRecurringTransactions()
        {
            var list = new List<Models.RecurringTransaction>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Inactive items are included, the INNER JOIN drops any item whose account row no
            // longer exists, and a missing category yields an empty name. Rows come in order of
            // NextDate, soonest first.
            cmd.CommandText = @"
SELECT 
    r.RecurringId, r.Description, r.TransactionType, r.AccountId, r.CategoryId, r.Amount, r.Frequency, r.StartDate, r.EndDate, r.NextDate, r.IsActive, r.Notes, r.CreatedAt,
    a.AccountName,
    COALESCE(c.CategoryName, '') AS CategoryName
FROM RecurringTransactions r
INNER JOIN FinancialAccounts a ON r.AccountId = a.AccountId
LEFT JOIN Categories c ON r.CategoryId = c.CategoryId
ORDER BY r.NextDate ASC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new RecurringTransaction
                {
                    RecurringId = reader.GetInt32(0),
                    Description = reader.GetString(1),
                    TransactionType = reader.GetString(2),
                    AccountId = reader.GetInt32(3),
                    CategoryId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    Amount = reader.GetDecimal(5),
                    Frequency = reader.GetString(6),
                    StartDate = reader.GetString(7),
                    EndDate = reader.IsDBNull(8) ? null : reader.GetString(8),
                    NextDate = reader.GetString(9),
                    IsActive = reader.GetInt32(10) == 1,
                    Notes = reader.IsDBNull(11) ? null : reader.GetString(11),
                    CreatedAt = reader.GetString(12),
                    AccountName = reader.GetString(13),
                    CategoryName = reader.GetString(14)
                });
            }
            return list;
        }

        public void AddRecurringTransaction(string description, string type, int accountId, int? categoryId, decimal amount, string frequency, DateTime startDate, string? notes)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO RecurringTransactions (Description, TransactionType, AccountId, CategoryId, Amount, Frequency, StartDate, NextDate, Notes)
VALUES (@Desc, @Type, @AccId, @CatId, @Amount, @Freq, @StartDate, @NextDate, @Notes)";
            cmd.Parameters.AddWithValue("@Desc", description.Trim());
            cmd.Parameters.AddWithValue("@Type", type);
            cmd.Parameters.AddWithValue("@AccId", accountId);
            cmd.Parameters.AddWithValue("@CatId", categoryId.HasValue ? (object)categoryId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Amount", amount);
            cmd.Parameters.AddWithValue("@Freq", frequency);
            // NextDate starts equal to StartDate, so the first occurrence is due on the start day
            // itself; a start date of today or earlier is picked up by the next
            // ProcessDueRecurringTransactions call.
            cmd.Parameters.AddWithValue("@StartDate", startDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@NextDate", startDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
            cmd.ExecuteNonQuery();
        }

        public void ProcessDueRecurringTransactions()
        {
            // Due items are collected first and that connection is closed before posting, because
            // AddIncomeOrExpenseTransaction and the NextDate update each open their own
            // connection.
            var due = new List<Models.RecurringTransaction>();
            // NextDate is stored as yyyy-MM-dd text, so comparing it with today's date text
            // selects every active item due today or earlier.
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            using (var conn = GetConnection())
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT RecurringId, Description, TransactionType, AccountId, CategoryId, Amount, Frequency, NextDate FROM RecurringTransactions WHERE IsActive = 1 AND NextDate <= @Today";
                cmd.Parameters.AddWithValue("@Today", today);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    due.Add(new Models.RecurringTransaction
                    {
                        RecurringId = reader.GetInt32(0),
                        Description = reader.GetString(1),
                        TransactionType = reader.GetString(2),
                        AccountId = reader.GetInt32(3),
                        CategoryId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                        Amount = reader.GetDecimal(5),
                        Frequency = reader.GetString(6),
                        NextDate = reader.GetString(7)
                    });
                }
            }

            // Each due item posts at most one occurrence per call and moves NextDate forward one
            // period; an item overdue by three periods needs three calls to catch up.
            foreach (var rec in due)
            {
                // Items without a category are not posted, yet their NextDate still advances
                // below.
                if (rec.CategoryId.HasValue)
                {
                    // The posting is dated now rather than on the scheduled NextDate, and its
                    // description gets a fixed Arabic prefix marking it as automatic.
                    AddIncomeOrExpenseTransaction(rec.TransactionType, rec.AccountId, rec.CategoryId.Value, rec.Amount, "[عملية متكررة تلقائية] " + rec.Description, null, DateTime.Now);
                }

                DateTime nextDt = DateTime.Parse(rec.NextDate);
                DateTime updatedNext;
                // Unknown frequencies advance monthly. AddMonths clamps to the last day of a
                // shorter month, so a NextDate on the 31st moves to an earlier day and stays on
                // that day in later months.
                switch (rec.Frequency)
                {
                    case "Daily": updatedNext = nextDt.AddDays(1); break;
                    case "Weekly": updatedNext = nextDt.AddDays(7); break;
                    case "Monthly": updatedNext = nextDt.AddMonths(1); break;
                    case "Yearly": updatedNext = nextDt.AddYears(1); break;
                    default: updatedNext = nextDt.AddMonths(1); break;
                }

                // The update uses a separate connection and is not part of the posting's
                // transaction, so the two steps commit independently of each other.
                using (var connUpd = GetConnection())
                using (var cmdUpd = connUpd.CreateCommand())
                {
                    cmdUpd.CommandText = "UPDATE RecurringTransactions SET NextDate = @NextDate WHERE RecurringId = @RecId";
                    cmdUpd.Parameters.AddWithValue("@NextDate", updatedNext.ToString("yyyy-MM-dd"));
                    cmdUpd.Parameters.AddWithValue("@RecId", rec.RecurringId);
                    cmdUpd.ExecuteNonQuery();
                }
            }
        }

        // ==========================================================
        // 9. EXCHANGE RATES
        // ==========================================================
        public List<Models.ExchangeRate> GetExchangeRates()
        {
            var list = new List<Models.ExchangeRate>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Both currencies are joined, so a rate whose currency row is missing is omitted,
            // while rates in inactive currencies are still listed; the newest RateDate comes
            // first.
            cmd.CommandText = @"
SELECT er.ExchangeRateId, er.FromCurrencyId, er.ToCurrencyId, er.Rate, er.RateDate, er.Source, er.Notes, er.CreatedAt, c1.Code, c2.Code
FROM ExchangeRates er
INNER JOIN Currencies c1 ON er.FromCurrencyId = c1.CurrencyId
INNER JOIN Currencies c2 ON er.ToCurrencyId = c2.CurrencyId
ORDER BY er.RateDate DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.ExchangeRate
                {
                    ExchangeRateId = reader.GetInt32(0),
                    FromCurrencyId = reader.GetInt32(1),
                    ToCurrencyId = reader.GetInt32(2),
                    Rate = reader.GetDecimal(3),
                    RateDate = reader.GetString(4),
                    Source = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Notes = reader.IsDBNull(6) ? null : reader.GetString(6),
                    CreatedAt = reader.GetString(7),
                    FromCode = reader.GetString(8),
                    ToCode = reader.GetString(9)
                });
            }
            return list;
        }

        public void AddExchangeRate(int fromCurrencyId, int toCurrencyId, decimal rate, string? source)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO ExchangeRates (FromCurrencyId, ToCurrencyId, Rate, RateDate, Source)
VALUES (@From, @To, @Rate, @RateDate, @Source)";
            cmd.Parameters.AddWithValue("@From", fromCurrencyId);
            cmd.Parameters.AddWithValue("@To", toCurrencyId);
            cmd.Parameters.AddWithValue("@Rate", rate);
            // RateDate is today's local date; this method has no way to record a rate for another
            // day.
            cmd.Parameters.AddWithValue("@RateDate", DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Source", string.IsNullOrWhiteSpace(source) ? DBNull.Value : (object)source.Trim());
            cmd.ExecuteNonQuery();
        }

        // ==========================================================
        // 10. DASHBOARD METRICS
        // ==========================================================
        public (decimal Income, decimal Expense) GetMonthlyCashFlow()
        {
            // The format writes 01 as a literal day, giving the first instant of the current
            // month; there is no upper bound, so entries dated later than now are counted too.
            string monthStart = DateTime.Now.ToString("yyyy-MM-01 00:00:00");
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Only TransactionEntries are summed, so transfers never count as income or expense
            // while debt and gold postings do; amounts from all accounts are added together
            // whatever their currency.
            cmd.CommandText = @"
SELECT 
    COALESCE(SUM(CASE WHEN EntryType = 'Income' THEN Amount ELSE 0 END), 0) AS Income,
    COALESCE(SUM(CASE WHEN EntryType = 'Expense' THEN Amount ELSE 0 END), 0) AS Expense
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
WHERE t.TransactionDate >= @StartOfMonth";
            cmd.Parameters.AddWithValue("@StartOfMonth", monthStart);
            using var reader = cmd.ExecuteReader();
            // An aggregate query without GROUP BY returns exactly one row, and COALESCE makes both
            // values 0 rather than NULL when there are no entries.
            if (reader.Read())
            {
                return (reader.GetDecimal(0), reader.GetDecimal(1));
            }
            return (0m, 0m);
        }

        public Models.CategoryStatsReport GetCategoryStatisticsReport(DateTime? fromDate = null, DateTime? toDate = null, int? accountId = null, string typeFilter = "All", int? categoryId = null)
        {
            // These are the same widened, whole-day text bounds used by the statement report.
            string from = (fromDate ?? DateTime.MinValue).ToString("yyyy-MM-dd 00:00:00");
            string to = (toDate ?? DateTime.MaxValue).ToString("yyyy-MM-dd 23:59:59");

            var list = new List<Models.CategoryStatItem>();
            using var conn = GetConnection();

            string accountClause = accountId.HasValue && accountId.Value > 0 ? "AND te.AccountId = @AccountId" : "";
            string catClause = categoryId.HasValue && categoryId.Value > 0 ? "AND cat.CategoryId = @CategoryId" : "";
            // The type filter applies to the category's type, not the entry's EntryType; any value
            // other than Income or Expense applies no type filter at all.
            string typeClause = typeFilter switch
            {
                "Income" => "AND cat.CategoryType = 'Income'",
                "Expense" => "AND cat.CategoryType = 'Expense'",
                _ => ""
            };

            using (var cmd = conn.CreateCommand())
            {
                // The INNER JOIN to Categories drops entries without a category, so debt, gold and
                // other uncategorized postings never appear, and transfers have no entries at all.
                // Amounts are summed across accounts and currencies, and groups are ordered by
                // total, largest first.
                cmd.CommandText = $@"
SELECT 
    cat.CategoryId,
    cat.CategoryName,
    COALESCE(cat.Icon, '📦') AS Icon,
    cat.CategoryType,
    COUNT(te.EntryId) AS TxCount,
    SUM(te.Amount) AS TotalAmt
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
INNER JOIN Categories cat ON te.CategoryId = cat.CategoryId
WHERE t.TransactionDate >= @FromDate AND t.TransactionDate <= @ToDate
  {accountClause}
  {catClause}
  {typeClause}
GROUP BY cat.CategoryId, cat.CategoryName, cat.Icon, cat.CategoryType
ORDER BY TotalAmt DESC";

                cmd.Parameters.AddWithValue("@FromDate", from);
                cmd.Parameters.AddWithValue("@ToDate", to);
                if (accountId.HasValue && accountId.Value > 0) cmd.Parameters.AddWithValue("@AccountId", accountId.Value);
                if (categoryId.HasValue && categoryId.Value > 0) cmd.Parameters.AddWithValue("@CategoryId", categoryId.Value);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new Models.CategoryStatItem
                    {
                        CategoryId = reader.GetInt32(0),
                        CategoryName = reader.GetString(1),
                        Icon = reader.GetString(2),
                        CategoryType = reader.GetString(3),
                        TransactionCount = reader.GetInt32(4),
                        TotalAmount = reader.GetDecimal(5)
                    });
                }
            }

            // The totals are taken over the filtered rows only, so with a type filter set, the
            // other type's total is 0.
            decimal sumIncomes = list.Where(x => x.CategoryType == "Income").Sum(x => x.TotalAmount);
            decimal sumExpenses = list.Where(x => x.CategoryType == "Expense").Sum(x => x.TotalAmount);
            // The count covers entries in every returned category, so with no type filter it mixes
            // incomes and expenses.
            int totalTx = list.Sum(x => x.TransactionCount);

            foreach (var item in list)
            {
                // Each category's share is measured against the total of its own type. Example:
                // incomes of 600 and 400 give 60% and 40%, and an expense category of 250 out of
                // 1000 in expenses gives 25%. When that base is 0, the combined total of both
                // types is used instead, and a zero combined total gives 0%.
                decimal baseSum = item.CategoryType == "Income" ? sumIncomes : sumExpenses;
                if (baseSum == 0) baseSum = sumIncomes + sumExpenses;
                item.Percentage = baseSum > 0 ? (double)(item.TotalAmount / baseSum * 100m) : 0.0;
            }

            string accountName = "جميع الحسابات";
            if (accountId.HasValue && accountId.Value > 0)
            {
                // The labels come from GetAccounts and GetCategories, which open their own
                // connections and list only active rows, so an inactive account or category keeps
                // the generic label.
                var acc = GetAccounts().FirstOrDefault(a => a.AccountId == accountId.Value);
                if (acc != null) accountName = acc.AccountName;
            }

            string typeName = typeFilter switch
            {
                "Income" => "إيرادات فقط",
                "Expense" => "مصروفات فقط",
                _ => "الكل (إيرادات ومصروفات)"
            };

            string catNameFilter = "";
            if (categoryId.HasValue && categoryId.Value > 0)
            {
                var cat = GetCategories().FirstOrDefault(c => c.CategoryId == categoryId.Value);
                if (cat != null) catNameFilter = $" - فئة [{cat.CategoryName}]";
            }

            return new Models.CategoryStatsReport
            {
                FromDate = fromDate?.ToString("yyyy-MM-dd") ?? "البداية",
                ToDate = toDate?.ToString("yyyy-MM-dd") ?? "اليوم",
                FilterAccountName = accountName,
                FilterTypeName = typeName + catNameFilter,
                TotalIncome = sumIncomes,
                TotalExpense = sumExpenses,
                TotalTransactions = totalTx,
                Lines = list
            };
        }

        public Models.AccountStatementSummaryReport GetAccountSummaryReport(DateTime? fromDate = null, DateTime? toDate = null, int? accountId = null, string reportMode = "FinalBalances", int? currencyId = null)
        {
            // Works per account rather than per line: for each active account left after the
            // account and currency filters it computes the balance before the range, the inflow
            // and outflow inside it, and the closing balance. Each account issues up to six
            // queries on the one shared connection.
            var accounts = GetAccounts();
            if (accountId.HasValue && accountId.Value > 0)
            {
                accounts = accounts.Where(a => a.AccountId == accountId.Value).ToList();
            }
            if (currencyId.HasValue && currencyId.Value > 0)
            {
                accounts = accounts.Where(a => a.CurrencyId == currencyId.Value).ToList();
            }

            string from = (fromDate ?? DateTime.MinValue).ToString("yyyy-MM-dd 00:00:00");
            string to = (toDate ?? DateTime.MaxValue).ToString("yyyy-MM-dd 23:59:59");

            using var conn = GetConnection();

            // If the chosen account was filtered out, for example by a currencyId it does not use,
            // the list is empty and the generic selected-account label is shown.
            var report = new Models.AccountStatementSummaryReport
            {
                FromDate = fromDate?.ToString("yyyy-MM-dd") ?? "البداية",
                ToDate = toDate?.ToString("yyyy-MM-dd") ?? "اليوم",
                SelectedAccountName = accountId.HasValue && accountId.Value > 0 
                    ? (accounts.FirstOrDefault()?.AccountName ?? "حساب محدد") 
                    : "جميع الحسابات",
                ReportMode = reportMode
            };

            foreach (var a in accounts)
            {
                decimal initialBalance = a.OpeningBalance;

                // Prior balance
                if (fromDate.HasValue)
                {
                    // These are the same three before-range queries used by GetAccountStatement,
                    // so both reports agree on an account's starting balance for the same
                    // fromDate.
                    using var cmdPriorEntries = conn.CreateCommand();
                    cmdPriorEntries.CommandText = @"
SELECT 
    COALESCE(SUM(CASE WHEN te.EntryType = 'Income' THEN te.Amount ELSE 0 END), 0) -
    COALESCE(SUM(CASE WHEN te.EntryType = 'Expense' THEN te.Amount ELSE 0 END), 0)
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
WHERE te.AccountId = @AccountId AND t.TransactionDate < @FromDate";
                    cmdPriorEntries.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdPriorEntries.Parameters.AddWithValue("@FromDate", from);
                    decimal priorEntries = Convert.ToDecimal(cmdPriorEntries.ExecuteScalar());

                    using var cmdTrIn = conn.CreateCommand();
                    cmdTrIn.CommandText = @"
SELECT COALESCE(SUM(tr.ToAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.ToAccountId = @AccountId AND t.TransactionDate < @FromDate";
                    cmdTrIn.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdTrIn.Parameters.AddWithValue("@FromDate", from);
                    decimal priorTransfersIn = Convert.ToDecimal(cmdTrIn.ExecuteScalar());

                    using var cmdTrOut = conn.CreateCommand();
                    cmdTrOut.CommandText = @"
SELECT COALESCE(SUM(tr.FromAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.FromAccountId = @AccountId AND t.TransactionDate < @FromDate";
                    cmdTrOut.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdTrOut.Parameters.AddWithValue("@FromDate", from);
                    decimal priorTransfersOut = Convert.ToDecimal(cmdTrOut.ExecuteScalar());

                    initialBalance += priorEntries + priorTransfersIn - priorTransfersOut;
                }

                // Current range
                decimal mIn = 0m, mOut = 0m;
                // Range inflow is income entries plus transfers received at ToAmount; outflow is
                // expense entries plus transfers sent at FromAmount.
                using (var cmdIE = conn.CreateCommand())
                {
                    cmdIE.CommandText = @"
SELECT 
    COALESCE(SUM(CASE WHEN te.EntryType = 'Income' THEN te.Amount ELSE 0 END), 0) AS Inflow,
    COALESCE(SUM(CASE WHEN te.EntryType = 'Expense' THEN te.Amount ELSE 0 END), 0) AS Outflow
FROM TransactionEntries te
INNER JOIN Transactions t ON te.TransactionId = t.TransactionId
WHERE te.AccountId = @AccountId AND t.TransactionDate >= @FromDate AND t.TransactionDate <= @ToDate";
                    cmdIE.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdIE.Parameters.AddWithValue("@FromDate", from);
                    cmdIE.Parameters.AddWithValue("@ToDate", to);
                    using var r = cmdIE.ExecuteReader();
                    if (r.Read())
                    {
                        mIn += r.GetDecimal(0);
                        mOut += r.GetDecimal(1);
                    }
                }

                using (var cmdTRI = conn.CreateCommand())
                {
                    cmdTRI.CommandText = @"
SELECT COALESCE(SUM(tr.ToAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.ToAccountId = @AccountId AND t.TransactionDate >= @FromDate AND t.TransactionDate <= @ToDate";
                    cmdTRI.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdTRI.Parameters.AddWithValue("@FromDate", from);
                    cmdTRI.Parameters.AddWithValue("@ToDate", to);
                    mIn += Convert.ToDecimal(cmdTRI.ExecuteScalar());
                }

                using (var cmdTRO = conn.CreateCommand())
                {
                    cmdTRO.CommandText = @"
SELECT COALESCE(SUM(tr.FromAmount), 0)
FROM Transfers tr
INNER JOIN Transactions t ON tr.TransactionId = t.TransactionId
WHERE tr.FromAccountId = @AccountId AND t.TransactionDate >= @FromDate AND t.TransactionDate <= @ToDate";
                    cmdTRO.Parameters.AddWithValue("@AccountId", a.AccountId);
                    cmdTRO.Parameters.AddWithValue("@FromDate", from);
                    cmdTRO.Parameters.AddWithValue("@ToDate", to);
                    mOut += Convert.ToDecimal(cmdTRO.ExecuteScalar());
                }

                // Example: a starting balance of 1000, inflow of 500 and outflow of 300 give 1200.
                decimal finalBal = initialBalance + mIn - mOut;
                // Accounts with no starting balance and no movement in the range are skipped and
                // appear in neither list; an account whose movement nets to zero but had activity
                // stays.
                if (initialBalance == 0m && mIn == 0m && mOut == 0m && finalBal == 0m)
                    continue;

                // Any mode other than FinalBalances fills MovementLines, so only one of the two
                // lists is populated per report.
                if (reportMode == "FinalBalances")
                {
                    report.FinalBalanceLines.Add(new Models.AccountBalanceSummaryItem
                    {
                        AccountId = a.AccountId,
                        AccountName = a.AccountName,
                        CurrencyCode = a.CurrencyCode,
                        CurrencySymbol = a.CurrencySymbol,
                        NetBalance = finalBal
                    });
                }
                else
                {
                    report.MovementLines.Add(new Models.AccountMovementSummaryItem
                    {
                        AccountId = a.AccountId,
                        AccountName = a.AccountName,
                        CurrencyCode = a.CurrencyCode,
                        CurrencySymbol = a.CurrencySymbol,
                        InitialBalance = initialBalance,
                        MovementInflow = mIn,
                        MovementOutflow = mOut,
                        FinalBalance = finalBal
                    });
                }
            }

            return report;
        }

        public void BackupDatabase(string destinationFilePath)
        {
            // Copies the raw database file byte for byte rather than going through SQL; only the
            // source path is checked, and the destination file is created or truncated.
            string sourceDbPath = DatabaseInitializer.DbPath;
            if (!System.IO.File.Exists(sourceDbPath))
            {
                throw new System.IO.FileNotFoundException("ملف قاعدة البيانات غير موجود.");
            }

            // نغلق جميع الاتصالات مؤقتاً لكي يتم عمل نسخة آمنة سليمة بالكامل بدون تعارض القراءة/الكتابة
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // نسخ الملف بطريقة مشتركة تضمن الرؤية والقراءة حتى لو كان البرنامج يستخدم قاعدة البيانات
            using (var sourceStream = new System.IO.FileStream(sourceDbPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var destStream = new System.IO.FileStream(destinationFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // FileShare.None on the destination keeps other handles from opening it until the
                // copy completes.
                sourceStream.CopyTo(destStream);
            }
        }

        public void RestoreDatabase(string sourceFilePath)
        {
            // Overwrites the live database file in place with the chosen file; only the source
            // path is checked for existence.
            string destDbPath = DatabaseInitializer.DbPath;
            if (!System.IO.File.Exists(sourceFilePath))
            {
                throw new System.IO.FileNotFoundException("ملف النسخة الاحتياطية المحددة غير موجود.");
            }

            // 1. قطع جميع مجموعات الاتصال المجدولة المحجوزة بالقفل لإعادة تهيئة الملفات
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            
            // تنظيف المؤشرات والملفات العالقة
            System.GC.Collect();
            // WaitForPendingFinalizers lets connections that were dropped without Dispose release
            // their file handles before the file is opened for writing.
            System.GC.WaitForPendingFinalizers();

            // 2. نسخ النسخة الاحتياطية والكتابة فوق قاعدة البيانات الحالية
            using (var sourceStream = new System.IO.FileStream(sourceFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var destStream = new System.IO.FileStream(destDbPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                // The destination stream truncates the live file before copying starts, so no
                // connection should use the database until this method returns.
                sourceStream.CopyTo(destStream);
            }

            // 3. تسوية الاتصالات لتعيد الاتصال بقاعدة البيانات المستوردة
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }

        // ==========================================================
        // 12. DEBTS & RECEIVABLES / PAYABLES MODULE
        // ==========================================================
        public List<Models.DebtItem> GetDebts(string typeFilter = "All", string statusFilter = "All")
        {
            var list = new List<Models.DebtItem>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            
            // Filters apply only for the exact values Receivable or Payable and Active or Settled;
            // any other value, including the default All, returns every debt. The INNER JOINs drop
            // debts whose account or currency row is missing, the currency shown is the account's,
            // and the newest DebtId comes first.
            string query = @"
SELECT 
    d.DebtId,
    d.PersonName,
    d.DebtType,
    d.AccountId,
    d.OriginalAmount,
    d.RemainingAmount,
    COALESCE(d.DueDate, '') AS DueDate,
    d.Status,
    COALESCE(d.Notes, '') AS Notes,
    d.CreatedAt,
    a.AccountName,
    c.Code AS CurrencyCode,
    COALESCE(c.Symbol, '') AS CurrencySymbol
FROM Debts d
INNER JOIN FinancialAccounts a ON d.AccountId = a.AccountId
INNER JOIN Currencies c ON a.CurrencyId = c.CurrencyId
WHERE 1=1";

            if (typeFilter == "Receivable" || typeFilter == "Payable")
            {
                query += " AND d.DebtType = @TypeFilter";
            }
            if (statusFilter == "Active" || statusFilter == "Settled")
            {
                query += " AND d.Status = @StatusFilter";
            }
            query += " ORDER BY d.DebtId DESC";

            cmd.CommandText = query;
            // Parameters are added under the same conditions that appended their placeholders,
            // keeping SQL and parameters in step.
            if (typeFilter == "Receivable" || typeFilter == "Payable")
                cmd.Parameters.AddWithValue("@TypeFilter", typeFilter);
            if (statusFilter == "Active" || statusFilter == "Settled")
                cmd.Parameters.AddWithValue("@StatusFilter", statusFilter);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.DebtItem
                {
                    DebtId = reader.GetInt32(0),
                    PersonName = reader.GetString(1),
                    DebtType = reader.GetString(2),
                    AccountId = reader.GetInt32(3),
                    OriginalAmount = reader.GetDecimal(4),
                    RemainingAmount = reader.GetDecimal(5),
                    DueDate = reader.GetString(6),
                    Status = reader.GetString(7),
                    Notes = reader.GetString(8),
                    CreatedAt = reader.GetString(9),
                    AccountName = reader.GetString(10),
                    CurrencyCode = reader.GetString(11),
                    CurrencySymbol = reader.GetString(12)
                });
            }
            return list;
        }

        public void AddDebt(string personName, string debtType, int accountId, decimal originalAmount, string? dueDate, string? notes)
        {
            // The debt row and its matching cash movement are written in one transaction, so the
            // debt and its effect on the account balance are saved together or not at all.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                using (var cmdDebt = conn.CreateCommand())
                {
                    cmdDebt.Transaction = transaction;
                    cmdDebt.CommandText = @"
INSERT INTO Debts (PersonName, DebtType, AccountId, OriginalAmount, RemainingAmount, DueDate, Status, Notes)
VALUES (@PersonName, @DebtType, @AccountId, @OriginalAmount, @RemainingAmount, @DueDate, 'Active', @Notes);
SELECT last_insert_rowid();";
                    cmdDebt.Parameters.AddWithValue("@PersonName", personName.Trim());
                    cmdDebt.Parameters.AddWithValue("@DebtType", debtType);
                    cmdDebt.Parameters.AddWithValue("@AccountId", accountId);
                    cmdDebt.Parameters.AddWithValue("@OriginalAmount", originalAmount);
                    // A new debt starts with RemainingAmount equal to OriginalAmount and status
                    // Active.
                    cmdDebt.Parameters.AddWithValue("@RemainingAmount", originalAmount);
                    cmdDebt.Parameters.AddWithValue("@DueDate", string.IsNullOrWhiteSpace(dueDate) ? DBNull.Value : (object)dueDate.Trim());
                    cmdDebt.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdDebt.ExecuteScalar();
                }

                // تسجيل حركة مالية تلقائية في كشف الحساب 
                string entryType = debtType == "Receivable" ? "Expense" : "Income";
                // A Receivable is posted as an Expense, lowering the account's balance, and any
                // other type as an Income, raising it. The description embeds the person's name as
                // passed in, without trimming.
                string txDesc = debtType == "Receivable" ? $"سلفة صادرة للغير - [{personName}]" : $"اقتراض / دين وارد - [{personName}]";

                long txId = 0;
                using (var cmdTx = conn.CreateCommand())
                {
                    cmdTx.Transaction = transaction;
                    cmdTx.CommandText = @"
INSERT INTO Transactions (TransactionDate, TransactionType, Description, Notes)
VALUES (@Date, @Type, @Desc, @Notes);
SELECT last_insert_rowid();";
                    cmdTx.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdTx.Parameters.AddWithValue("@Type", entryType);
                    cmdTx.Parameters.AddWithValue("@Desc", txDesc);
                    cmdTx.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    txId = System.Convert.ToInt64(cmdTx.ExecuteScalar());
                }

                using (var cmdEntry = conn.CreateCommand())
                {
                    cmdEntry.Transaction = transaction;
                    // CategoryId is NULL, so these postings count in balances and monthly cash
                    // flow but not in category statistics or budget spending.
                    cmdEntry.CommandText = @"
INSERT INTO TransactionEntries (TransactionId, AccountId, CategoryId, Amount, EntryType)
VALUES (@TxId, @AccountId, NULL, @Amount, @EntryType)";
                    cmdEntry.Parameters.AddWithValue("@TxId", txId);
                    cmdEntry.Parameters.AddWithValue("@AccountId", accountId);
                    cmdEntry.Parameters.AddWithValue("@Amount", originalAmount);
                    cmdEntry.Parameters.AddWithValue("@EntryType", entryType);
                    cmdEntry.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void AddDebtPayment(int debtId, int accountId, decimal paymentAmount, string? notes)
        {
            // Lowers the debt's remaining amount, records the payment in DebtPayments, and posts a
            // cash movement opposite to the one AddDebt made, all in one transaction. The paying
            // account may differ from the debt's own account.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                string personName = "";
                string debtType = "Receivable";
                decimal currentRemaining = 0m;

                using (var cmdCheck = conn.CreateCommand())
                {
                    cmdCheck.Transaction = transaction;
                    cmdCheck.CommandText = "SELECT PersonName, DebtType, RemainingAmount FROM Debts WHERE DebtId = @DebtId";
                    cmdCheck.Parameters.AddWithValue("@DebtId", debtId);
                    using var reader = cmdCheck.ExecuteReader();
                    // If no debt has this id, the defaults stay in force: an empty name, type
                    // Receivable and a remaining amount of 0.
                    if (reader.Read())
                    {
                        personName = reader.GetString(0);
                        debtType = reader.GetString(1);
                        currentRemaining = reader.GetDecimal(2);
                    }
                }

                // The remainder is clamped at 0. Example: remaining 1000 and a payment of 400 give
                // 600; remaining 300 and a payment of 500 give 0, while the full 500 is still
                // recorded in DebtPayments and posted to the account.
                decimal newRemaining = System.Math.Max(0, currentRemaining - paymentAmount);
                // The status becomes Settled exactly when the clamped remainder reaches 0, and
                // Active otherwise.
                string newStatus = newRemaining <= 0 ? "Settled" : "Active";

                // تحديث الرصيد المتبقي في جدول الديون
                using (var cmdUpdateDebt = conn.CreateCommand())
                {
                    cmdUpdateDebt.Transaction = transaction;
                    cmdUpdateDebt.CommandText = @"
UPDATE Debts 
SET RemainingAmount = @NewRemaining, Status = @NewStatus 
WHERE DebtId = @DebtId";
                    cmdUpdateDebt.Parameters.AddWithValue("@NewRemaining", newRemaining);
                    cmdUpdateDebt.Parameters.AddWithValue("@NewStatus", newStatus);
                    cmdUpdateDebt.Parameters.AddWithValue("@DebtId", debtId);
                    cmdUpdateDebt.ExecuteNonQuery();
                }

                // إدراج في جدول سداد الديون التاريخي
                using (var cmdPayment = conn.CreateCommand())
                {
                    cmdPayment.Transaction = transaction;
                    cmdPayment.CommandText = @"
INSERT INTO DebtPayments (DebtId, AccountId, Amount, PaymentDate, Notes)
VALUES (@DebtId, @AccountId, @Amount, @Date, @Notes)";
                    cmdPayment.Parameters.AddWithValue("@DebtId", debtId);
                    cmdPayment.Parameters.AddWithValue("@AccountId", accountId);
                    cmdPayment.Parameters.AddWithValue("@Amount", paymentAmount);
                    cmdPayment.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdPayment.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdPayment.ExecuteNonQuery();
                }

                // إنشاء عملية مالية مزدوجة في كشف الحساب كتحصيل/سداد 
                string entryType = debtType == "Receivable" ? "Income" : "Expense";
                // The direction is reversed from AddDebt: a payment on a Receivable is posted as
                // Income and one on any other type as Expense.
                string txDesc = debtType == "Receivable" ? $"استلام سداد سلفة من - [{personName}]" : $"تسديد دفعة دين إلى - [{personName}]";

                long txId = 0;
                using (var cmdTx = conn.CreateCommand())
                {
                    cmdTx.Transaction = transaction;
                    cmdTx.CommandText = @"
INSERT INTO Transactions (TransactionDate, TransactionType, Description, Notes)
VALUES (@Date, @Type, @Desc, @Notes);
SELECT last_insert_rowid();";
                    cmdTx.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdTx.Parameters.AddWithValue("@Type", entryType);
                    cmdTx.Parameters.AddWithValue("@Desc", txDesc);
                    cmdTx.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    txId = System.Convert.ToInt64(cmdTx.ExecuteScalar());
                }

                using (var cmdEntry = conn.CreateCommand())
                {
                    cmdEntry.Transaction = transaction;
                    cmdEntry.CommandText = @"
INSERT INTO TransactionEntries (TransactionId, AccountId, CategoryId, Amount, EntryType)
VALUES (@TxId, @AccountId, NULL, @Amount, @EntryType)";
                    cmdEntry.Parameters.AddWithValue("@TxId", txId);
                    cmdEntry.Parameters.AddWithValue("@AccountId", accountId);
                    cmdEntry.Parameters.AddWithValue("@Amount", paymentAmount);
                    cmdEntry.Parameters.AddWithValue("@EntryType", entryType);
                    cmdEntry.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void DeleteDebt(int debtId)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Only the Debts row is addressed; the transactions posted by AddDebt and
            // AddDebtPayment carry no debt id, so they remain and keep affecting account balances.
            cmd.CommandText = "DELETE FROM Debts WHERE DebtId = @DebtId";
            cmd.Parameters.AddWithValue("@DebtId", debtId);
            cmd.ExecuteNonQuery();
        }

        public void UpdateDebt(int debtId, string personName, string debtType, int accountId, decimal originalAmount, string? dueDate, string? notes)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // RemainingAmount and Status are not touched and no posting is adjusted, so changing
            // OriginalAmount or the account here alters neither the remaining balance nor the cash
            // movements already recorded.
            cmd.CommandText = @"
UPDATE Debts 
SET PersonName = @PersonName,
    DebtType = @DebtType,
    AccountId = @AccountId,
    OriginalAmount = @OriginalAmount,
    DueDate = @DueDate,
    Notes = @Notes
WHERE DebtId = @DebtId";
            cmd.Parameters.AddWithValue("@DebtId", debtId);
            cmd.Parameters.AddWithValue("@PersonName", personName.Trim());
            cmd.Parameters.AddWithValue("@DebtType", debtType);
            cmd.Parameters.AddWithValue("@AccountId", accountId);
            cmd.Parameters.AddWithValue("@OriginalAmount", originalAmount);
            cmd.Parameters.AddWithValue("@DueDate", string.IsNullOrWhiteSpace(dueDate) ? DBNull.Value : (object)dueDate.Trim());
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
            cmd.ExecuteNonQuery();
        }

        // ==========================================================
        // 13. GOLD ASSETS & PORTFOLIO LIQUIDITY MODULE
        // ==========================================================
        public List<Models.GoldAssetItem> GetGoldAssets()
        {
            var list = new List<Models.GoldAssetItem>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Only gold rows whose general asset is active are listed, newest first; Weight is the
            // stored total maintained by AddGoldTransaction.
            cmd.CommandText = @"
SELECT 
    g.GoldAssetId,
    g.AssetId,
    a.AssetName,
    a.AssetType,
    g.Purity,
    g.Weight,
    g.CurrencyId,
    COALESCE(g.Notes, '') AS Notes,
    g.CreatedAt,
    c.Code AS CurrencyCode,
    COALESCE(c.Symbol, '') AS CurrencySymbol
FROM GoldAssets g
INNER JOIN Assets a ON g.AssetId = a.AssetId
INNER JOIN Currencies c ON g.CurrencyId = c.CurrencyId
WHERE a.IsActive = 1
ORDER BY g.GoldAssetId DESC";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.GoldAssetItem
                {
                    GoldAssetId = reader.GetInt32(0),
                    AssetId = reader.GetInt32(1),
                    AssetName = reader.GetString(2),
                    AssetType = reader.GetString(3),
                    Purity = reader.GetInt32(4),
                    Weight = reader.GetDecimal(5),
                    CurrencyId = reader.GetInt32(6),
                    Notes = reader.GetString(7),
                    CreatedAt = reader.GetString(8),
                    CurrencyCode = reader.GetString(9),
                    CurrencySymbol = reader.GetString(10)
                });
            }
            return list;
        }

        public void AddGoldAsset(string assetName, string assetType, int purity, int currencyId, string? notes)
        {
            // The general Assets row is inserted first because the gold detail row needs its id;
            // both rows commit together or neither does.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                // 1. أدرج في النظام الداخلي للأصول العامة
                long assetId = 0;
                using (var cmdAsset = conn.CreateCommand())
                {
                    cmdAsset.Transaction = transaction;
                    cmdAsset.CommandText = @"
INSERT INTO Assets (AssetName, AssetType, Description, IsActive)
VALUES (@AssetName, @AssetType, @Notes, 1);
SELECT last_insert_rowid();";
                    cmdAsset.Parameters.AddWithValue("@AssetName", assetName.Trim());
                    cmdAsset.Parameters.AddWithValue("@AssetType", assetType);
                    // The notes are written both as the asset's Description and as the gold row's
                    // Notes.
                    cmdAsset.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    assetId = System.Convert.ToInt64(cmdAsset.ExecuteScalar());
                }

                // 2. أدرج في جدول تفاصيل الذهب بوزن مبدئي صفري لتقوم الحركات بالتحديث لاحقاً
                using (var cmdGold = conn.CreateCommand())
                {
                    cmdGold.Transaction = transaction;
                    cmdGold.CommandText = @"
INSERT INTO GoldAssets (AssetId, Purity, Weight, CurrencyId, Notes)
VALUES (@AssetId, @Purity, 0, @CurrencyId, @Notes)";
                    cmdGold.Parameters.AddWithValue("@AssetId", assetId);
                    cmdGold.Parameters.AddWithValue("@Purity", purity);
                    cmdGold.Parameters.AddWithValue("@CurrencyId", currencyId);
                    cmdGold.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdGold.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void DeleteGoldAsset(int goldAssetId)
        {
            // Looks up the linked asset id, then removes the gold movements and the general asset
            // row in one transaction. Cash postings made by AddGoldTransaction stay in
            // Transactions, since they carry no gold id.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                long assetId = 0;
                using (var cmdGet = conn.CreateCommand())
                {
                    cmdGet.Transaction = transaction;
                    cmdGet.CommandText = "SELECT AssetId FROM GoldAssets WHERE GoldAssetId = @GoldAssetId";
                    cmdGet.Parameters.AddWithValue("@GoldAssetId", goldAssetId);
                    var idVal = cmdGet.ExecuteScalar();
                    // ExecuteScalar returns null when no gold row has this id; assetId then stays
                    // 0, nothing is deleted, and the empty transaction still commits.
                    if (idVal != null)
                    {
                        assetId = System.Convert.ToInt64(idVal);
                    }
                }

                if (assetId > 0)
                {
                    // حذف حركات الذهب المرتبطة به
                    using (var cmdTx = conn.CreateCommand())
                    {
                        cmdTx.Transaction = transaction;
                        // Gold movements are removed before the asset row at the top of the chain
                        // they hang from.
                        cmdTx.CommandText = "DELETE FROM GoldTransactions WHERE GoldAssetId = @GoldAssetId";
                        cmdTx.Parameters.AddWithValue("@GoldAssetId", goldAssetId);
                        cmdTx.ExecuteNonQuery();
                    }

                    // حذف السجل الأصلي من الأصول العامة
                    using (var cmdDelAsset = conn.CreateCommand())
                    {
                        cmdDelAsset.Transaction = transaction;
                        cmdDelAsset.CommandText = "DELETE FROM Assets WHERE AssetId = @AssetId";
                        cmdDelAsset.Parameters.AddWithValue("@AssetId", assetId);
                        cmdDelAsset.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public void UpdateGoldAsset(int goldAssetId, string assetName, string assetType, int purity, int currencyId, string? notes)
        {
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                long assetId = 0;
                using (var cmdGet = conn.CreateCommand())
                {
                    cmdGet.Transaction = transaction;
                    cmdGet.CommandText = "SELECT AssetId FROM GoldAssets WHERE GoldAssetId = @GoldAssetId";
                    cmdGet.Parameters.AddWithValue("@GoldAssetId", goldAssetId);
                    // Convert.ToInt64 turns a null scalar into 0, so an unknown goldAssetId makes
                    // both updates below match no row instead of throwing.
                    assetId = System.Convert.ToInt64(cmdGet.ExecuteScalar());
                }

                // تحديث الجدول العام للأصول
                using (var cmdAsset = conn.CreateCommand())
                {
                    cmdAsset.Transaction = transaction;
                    cmdAsset.CommandText = @"
UPDATE Assets 
SET AssetName = @AssetName,
    AssetType = @AssetType,
    Description = @Notes
WHERE AssetId = @AssetId";
                    cmdAsset.Parameters.AddWithValue("@AssetId", assetId);
                    cmdAsset.Parameters.AddWithValue("@AssetName", assetName.Trim());
                    cmdAsset.Parameters.AddWithValue("@AssetType", assetType);
                    cmdAsset.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdAsset.ExecuteNonQuery();
                }

                // تحديث الجدول الخاص بالذهب
                using (var cmdGold = conn.CreateCommand())
                {
                    cmdGold.Transaction = transaction;
                    cmdGold.CommandText = @"
UPDATE GoldAssets
SET Purity = @Purity,
    CurrencyId = @CurrencyId,
    Notes = @Notes
WHERE GoldAssetId = @GoldAssetId";
                    // Weight is not part of this update; it changes only through
                    // AddGoldTransaction and ClearAllTransactionsAndOperations.
                    cmdGold.Parameters.AddWithValue("@GoldAssetId", goldAssetId);
                    cmdGold.Parameters.AddWithValue("@Purity", purity);
                    cmdGold.Parameters.AddWithValue("@CurrencyId", currencyId);
                    cmdGold.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdGold.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public List<Models.GoldTransactionItem> GetGoldTransactions(int? goldAssetId = null)
        {
            var list = new List<Models.GoldTransactionItem>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            
            // The INNER JOINs keep only movements whose gold row, asset, account and account
            // currency all exist, and CurrencyCode is the paying account's currency, not the gold
            // row's. A null or non-positive id lists every movement, newest first.
            string query = @"
SELECT 
    t.GoldTransactionId,
    t.GoldAssetId,
    t.TransactionDate,
    t.TransactionType,
    t.Weight,
    t.GoldPricePerGram,
    t.GoldCost,
    t.MakingCost,
    t.Fees,
    t.Tax,
    t.TotalAmount,
    t.AccountId,
    COALESCE(t.Notes, '') AS Notes,
    t.CreatedAt,
    a.AssetName,
    g.Purity,
    fa.AccountName,
    c.Code AS CurrencyCode
FROM GoldTransactions t
INNER JOIN GoldAssets g ON t.GoldAssetId = g.GoldAssetId
INNER JOIN Assets a ON g.AssetId = a.AssetId
INNER JOIN FinancialAccounts fa ON t.AccountId = fa.AccountId
INNER JOIN Currencies c ON fa.CurrencyId = c.CurrencyId
WHERE 1=1";

            if (goldAssetId.HasValue && goldAssetId.Value > 0)
            {
                query += " AND t.GoldAssetId = @GoldAssetId";
            }

            query += " ORDER BY t.GoldTransactionId DESC";
            cmd.CommandText = query;
            if (goldAssetId.HasValue && goldAssetId.Value > 0)
                cmd.Parameters.AddWithValue("@GoldAssetId", goldAssetId.Value);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.GoldTransactionItem
                {
                    GoldTransactionId = reader.GetInt32(0),
                    GoldAssetId = reader.GetInt32(1),
                    TransactionDate = reader.GetString(2),
                    TransactionType = reader.GetString(3),
                    Weight = reader.GetDecimal(4),
                    GoldPricePerGram = reader.GetDecimal(5),
                    GoldCost = reader.GetDecimal(6),
                    MakingCost = reader.GetDecimal(7),
                    Fees = reader.GetDecimal(8),
                    Tax = reader.GetDecimal(9),
                    TotalAmount = reader.GetDecimal(10),
                    AccountId = reader.GetInt32(11),
                    Notes = reader.GetString(12),
                    CreatedAt = reader.GetString(13),
                    AssetName = reader.GetString(14),
                    Purity = reader.GetInt32(15),
                    AccountName = reader.GetString(16),
                    CurrencyCode = reader.GetString(17)
                });
            }
            return list;
        }

        public void AddGoldTransaction(int goldAssetId, string transactionType, decimal weight, decimal pricePerGram, decimal makingCost, decimal fees, decimal tax, int accountId, string? notes)
        {
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                // Example: 10 g at 250 per gram gives a gold cost of 2500; with a making cost of
                // 100, fees of 20 and tax of 30 the total is 2650, which is the amount posted to
                // the account.
                decimal goldCost = weight * pricePerGram;
                decimal totalAmount = goldCost + makingCost + fees + tax;

                // 1. سجل الحركة في الذهب
                using (var cmdGoldTx = conn.CreateCommand())
                {
                    cmdGoldTx.Transaction = transaction;
                    cmdGoldTx.CommandText = @"
INSERT INTO GoldTransactions (GoldAssetId, TransactionDate, TransactionType, Weight, GoldPricePerGram, GoldCost, MakingCost, Fees, Tax, TotalAmount, AccountId, Notes)
VALUES (@GoldAssetId, @Date, @Type, @Weight, @Price, @GoldCost, @MakingCost, @Fees, @Tax, @Total, @AccountId, @Notes);
SELECT last_insert_rowid();";
                    cmdGoldTx.Parameters.AddWithValue("@GoldAssetId", goldAssetId);
                    cmdGoldTx.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdGoldTx.Parameters.AddWithValue("@Type", transactionType);
                    cmdGoldTx.Parameters.AddWithValue("@Weight", weight);
                    cmdGoldTx.Parameters.AddWithValue("@Price", pricePerGram);
                    cmdGoldTx.Parameters.AddWithValue("@GoldCost", goldCost);
                    cmdGoldTx.Parameters.AddWithValue("@MakingCost", makingCost);
                    cmdGoldTx.Parameters.AddWithValue("@Fees", fees);
                    cmdGoldTx.Parameters.AddWithValue("@Tax", tax);
                    cmdGoldTx.Parameters.AddWithValue("@Total", totalAmount);
                    cmdGoldTx.Parameters.AddWithValue("@AccountId", accountId);
                    cmdGoldTx.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    cmdGoldTx.ExecuteScalar();
                }

                // 2. تحديث وزن الأصل في جدول GoldAssets
                string assetName = "";
                using (var cmdGetName = conn.CreateCommand())
                {
                    cmdGetName.Transaction = transaction;
                    cmdGetName.CommandText = "SELECT a.AssetName FROM GoldAssets ga INNER JOIN Assets a ON ga.AssetId = a.AssetId WHERE ga.GoldAssetId = @Id";
                    cmdGetName.Parameters.AddWithValue("@Id", goldAssetId);
                    // The asset name is read only to build the posting description below.
                    assetName = System.Convert.ToString(cmdGetName.ExecuteScalar()) ?? "ذهب";
                }

                using (var cmdUpdWeight = conn.CreateCommand())
                {
                    cmdUpdWeight.Transaction = transaction;
                    // Weight is recomputed from all of the asset's movements rather than adjusted
                    // by this one, so it always matches GoldTransactions after the insert above.
                    // Purchase adds and every other type subtracts. Example: purchases of 10 g and
                    // 5 g and a sale of 3 g give 12 g.
                    cmdUpdWeight.CommandText = @"
UPDATE GoldAssets 
SET Weight = (
    SELECT COALESCE(SUM(CASE WHEN TransactionType = 'Purchase' THEN Weight ELSE -Weight END), 0)
    FROM GoldTransactions 
    WHERE GoldAssetId = @Id
)
WHERE GoldAssetId = @Id";
                    cmdUpdWeight.Parameters.AddWithValue("@Id", goldAssetId);
                    cmdUpdWeight.ExecuteNonQuery();
                }

                // 3. تسجيل عملية مالية في النظام لتغطية السحب أو الإضافة من الحساب المحدد
                string entryType = transactionType == "Purchase" ? "Expense" : "Income";
                // A Purchase posts the full total as an Expense and any other type posts it as an
                // Income, so the amount credited for a sale also includes the making cost, fees
                // and tax passed in.
                string txDesc = transactionType == "Purchase" ? $"شراء أصول ذهب - [{assetName}] ({weight} جم)" : $"بيع أصول ذهب - [{assetName}] ({weight} جم)";

                long mainTxId = 0;
                using (var cmdMainTx = conn.CreateCommand())
                {
                    cmdMainTx.Transaction = transaction;
                    cmdMainTx.CommandText = @"
INSERT INTO Transactions (TransactionDate, TransactionType, Description, Notes)
VALUES (@Date, @Type, @Desc, @Notes);
SELECT last_insert_rowid();";
                    cmdMainTx.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmdMainTx.Parameters.AddWithValue("@Type", entryType);
                    cmdMainTx.Parameters.AddWithValue("@Desc", txDesc);
                    cmdMainTx.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
                    mainTxId = System.Convert.ToInt64(cmdMainTx.ExecuteScalar());
                }

                using (var cmdMainEntry = conn.CreateCommand())
                {
                    cmdMainEntry.Transaction = transaction;
                    cmdMainEntry.CommandText = @"
INSERT INTO TransactionEntries (TransactionId, AccountId, CategoryId, Amount, EntryType)
VALUES (@TxId, @AccountId, NULL, @Amount, @EntryType)";
                    cmdMainEntry.Parameters.AddWithValue("@TxId", mainTxId);
                    cmdMainEntry.Parameters.AddWithValue("@AccountId", accountId);
                    // CategoryId is NULL, so gold postings move account balances but not category
                    // statistics or budget spending.
                    cmdMainEntry.Parameters.AddWithValue("@Amount", totalAmount);
                    cmdMainEntry.Parameters.AddWithValue("@EntryType", entryType);
                    cmdMainEntry.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        // ==========================================================
        // 14. GOLD MARKET PRICES CRUD & ANALYTICS
        // ==========================================================
        public List<Models.GoldPriceItem> GetGoldPrices()
        {
            var list = new List<Models.GoldPriceItem>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Sorted newest first by date and then by id; GetGoldPortfolioSummary relies on this
            // order to pick the latest price for each purity with FirstOrDefault.
            cmd.CommandText = @"
SELECT 
    g.GoldPriceId,
    g.Purity,
    g.CurrencyId,
    g.PricePerGram,
    g.PriceDate,
    COALESCE(g.PriceType, 'Market') AS PriceType,
    COALESCE(g.Source, '') AS Source,
    COALESCE(g.Notes, '') AS Notes,
    c.Code AS CurrencyCode,
    COALESCE(c.Symbol, '') AS CurrencySymbol
FROM GoldPrices g
INNER JOIN Currencies c ON g.CurrencyId = c.CurrencyId
ORDER BY g.PriceDate DESC, g.GoldPriceId DESC";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.GoldPriceItem
                {
                    GoldPriceId = reader.GetInt32(0),
                    Purity = reader.GetInt32(1),
                    CurrencyId = reader.GetInt32(2),
                    PricePerGram = reader.GetDecimal(3),
                    PriceDate = reader.GetString(4),
                    PriceType = reader.GetString(5),
                    Source = reader.GetString(6),
                    Notes = reader.GetString(7),
                    CurrencyCode = reader.GetString(8),
                    CurrencySymbol = reader.GetString(9)
                });
            }
            return list;
        }

        public void AddGoldPrice(int purity, int currencyId, decimal pricePerGram, string priceType, string? source, string? notes)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO GoldPrices (Purity, CurrencyId, PricePerGram, PriceDate, PriceType, Source, Notes)
VALUES (@Purity, @CurrencyId, @Price, @Date, @PriceType, @Source, @Notes)";
            cmd.Parameters.AddWithValue("@Purity", purity);
            cmd.Parameters.AddWithValue("@CurrencyId", currencyId);
            cmd.Parameters.AddWithValue("@Price", pricePerGram);
            // PriceDate is today's local date, and a blank price type is stored as Market.
            cmd.Parameters.AddWithValue("@Date", System.DateTime.Now.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@PriceType", string.IsNullOrWhiteSpace(priceType) ? "Market" : priceType.Trim());
            cmd.Parameters.AddWithValue("@Source", string.IsNullOrWhiteSpace(source) ? DBNull.Value : (object)source.Trim());
            cmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(notes) ? DBNull.Value : (object)notes.Trim());
            cmd.ExecuteNonQuery();
        }

        public Models.GoldPortfolioSummary GetGoldPortfolioSummary()
        {
            // Combines three full lists, each loaded on its own connection; no currency filtering
            // is applied, so weights, costs and prices are combined whatever currency they were
            // entered in.
            var assets = GetGoldAssets();
            var transactions = GetGoldTransactions();
            var prices = GetGoldPrices();

            decimal totalWeight = assets.Sum(a => a.Weight);
            // Net cost is purchase totals minus Sale totals, floored at 0. Example: purchases of
            // 5000 and sales of 1200 give 3800, while sales of 6000 against purchases of 5000 give
            // 0. Only the exact type Sale is subtracted here.
            decimal netPurchaseCost = transactions.Where(t => t.TransactionType == "Purchase").Sum(t => t.TotalAmount) 
                                      - transactions.Where(t => t.TransactionType == "Sale").Sum(t => t.TotalAmount);
            if (netPurchaseCost < 0) netPurchaseCost = 0;

            decimal estimatedMarketValue = 0m;
            // حساب القيمة السوقية الحالية الاسترشادية بناءً على أحدث أسعار العيار المسجل
            foreach (var asset in assets)
            {
                // Assets with no positive weight add nothing to the market value.
                if (asset.Weight <= 0) continue;

                // Takes the newest price row with the same purity, in whatever currency it was
                // recorded.
                var marketPrice = prices.FirstOrDefault(p => p.Purity == asset.Purity);
                if (marketPrice != null)
                {
                    estimatedMarketValue += (asset.Weight * marketPrice.PricePerGram);
                }
                else
                {
                    // إن لم يتم إدخال سعر سوقي محدد لهذا العيار مسبقاً، يتم استخدام متوسط سعر الشراء كتقدير أولي
                    var buyTxs = transactions.Where(t => t.GoldAssetId == asset.GoldAssetId && t.TransactionType == "Purchase").ToList();
                    // The fallback is a plain average of per-gram purchase prices, not weighted by
                    // grams. Example: purchases at 240 and 260 give 250, so 12 g is valued at
                    // 3000; with no purchases the asset adds 0.
                    decimal avgPrice = buyTxs.Count > 0 ? buyTxs.Average(t => t.GoldPricePerGram) : 0;
                    estimatedMarketValue += (asset.Weight * avgPrice);
                }
            }

            return new Models.GoldPortfolioSummary
            {
                TotalWeightGrams = totalWeight,
                TotalPurchaseCost = netPurchaseCost,
                EstimatedCurrentMarketValue = estimatedMarketValue,
                TotalAssetItemsCount = assets.Count
            };
        }

        public List<Models.BankBrand> GetBankBrands()
        {
            var list = new List<Models.BankBrand>();
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // Lists every brand, system ones included, ordered by name.
            cmd.CommandText = @"
SELECT BrandId, BrandName, AccountType, ColorHex, LogoPath, IsSystem, CreatedAt
FROM BankBrands
ORDER BY BrandName";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new Models.BankBrand
                {
                    BrandId = reader.GetInt32(0),
                    BrandName = reader.GetString(1),
                    AccountType = reader.GetString(2),
                    ColorHex = reader.GetString(3),
                    LogoPath = reader.IsDBNull(4) ? null : reader.GetString(4),
                    IsSystem = reader.GetInt32(5) == 1,
                    CreatedAt = reader.GetString(6)
                });
            }
            return list;
        }

        public void AddBankBrand(string name, string accountType, string colorHex, string? logoPath)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO BankBrands (BrandName, AccountType, ColorHex, LogoPath, IsSystem)
VALUES (@Name, @Type, @ColorHex, @LogoPath, 0)";
            // Brands added here are marked IsSystem = 0, which is what allows DeleteBankBrand to
            // remove them later.
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", accountType);
            cmd.Parameters.AddWithValue("@ColorHex", colorHex.Trim());
            cmd.Parameters.AddWithValue("@LogoPath", string.IsNullOrWhiteSpace(logoPath) ? System.DBNull.Value : (object)logoPath.Trim());
            cmd.ExecuteNonQuery();
        }

        public void UpdateBankBrand(int brandId, string name, string accountType, string colorHex, string? logoPath)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // IsSystem is left unchanged, and the statement is not limited to non-system brands
            // the way DeleteBankBrand is.
            cmd.CommandText = @"
UPDATE BankBrands
SET BrandName = @Name,
    AccountType = @Type,
    ColorHex = @ColorHex,
    LogoPath = @LogoPath
WHERE BrandId = @BrandId";
            cmd.Parameters.AddWithValue("@BrandId", brandId);
            cmd.Parameters.AddWithValue("@Name", name.Trim());
            cmd.Parameters.AddWithValue("@Type", accountType);
            cmd.Parameters.AddWithValue("@ColorHex", colorHex.Trim());
            cmd.Parameters.AddWithValue("@LogoPath", string.IsNullOrWhiteSpace(logoPath) ? System.DBNull.Value : (object)logoPath.Trim());
            cmd.ExecuteNonQuery();
        }

        public void DeleteBankBrand(int brandId)
        {
            using var conn = GetConnection();
            using var cmd = conn.CreateCommand();
            // The IsSystem = 0 condition makes deleting a built-in brand a silent no-op, the same
            // as for an unknown id.
            cmd.CommandText = "DELETE FROM BankBrands WHERE BrandId = @BrandId AND IsSystem = 0";
            cmd.Parameters.AddWithValue("@BrandId", brandId);
            cmd.ExecuteNonQuery();
        }
        public void ClearAllTransactionsAndOperations()
        {
            // Empties the activity tables in one transaction while keeping accounts, currencies,
            // categories, gold asset definitions, exchange rates, brands and settings.
            using var conn = GetConnection();
            using var transaction = conn.BeginTransaction();
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    // One command is reused by changing CommandText between executions; every
                    // statement runs in the same transaction, so a failure anywhere rolls all of
                    // them back.
                    cmd.Transaction = transaction;

                    // 1. مسح بنود العمليات المالية وسجلات الحركات
                    cmd.CommandText = "DELETE FROM TransactionEntries;";
                    // Entries are removed before their headers and payments before their debts, so
                    // child rows are gone before the parent rows they point to.
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM Transactions;";
                    cmd.ExecuteNonQuery();

                    // 2. مسح نقل الذهب وتسعيرته السوقية
                    cmd.CommandText = "DELETE FROM GoldTransactions;";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM GoldPrices;";
                    cmd.ExecuteNonQuery();

                    // 3. مسح نقل الديون وتاريخ سداداتها
                    cmd.CommandText = "DELETE FROM DebtPayments;";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "DELETE FROM Debts;";
                    cmd.ExecuteNonQuery();

                    // 4. مسح العمليات المتكررة
                    cmd.CommandText = "DELETE FROM RecurringTransactions;";
                    cmd.ExecuteNonQuery();

                    // 5. مسح الميزانيات
                    cmd.CommandText = "DELETE FROM Budgets;";
                    cmd.ExecuteNonQuery();

                    // تصفير وزن الذهب
                    cmd.CommandText = "UPDATE GoldAssets SET Weight = 0;";
                    // Weights are reset because the gold movements they are computed from were
                    // deleted above.
                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }
}
