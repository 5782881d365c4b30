using System.Collections.Generic;
using System.Linq;

namespace PersonalFinanceManager.Models
{
    public class AccountStatementReport
    {
        public FinancialAccount Account { get; set; } = new();
        public string FromDate { get; set; } = string.Empty;
        public string ToDate { get; set; } = string.Empty;
        public decimal InitialBalanceAtStart { get; set; }
        public decimal TotalInflows { get; set; }
        public decimal TotalOutflows { get; set; }
        public decimal FinalClosingBalance { get; set; }
        public List<StatementLineItem> Lines { get; set; } = new();
        public List<CurrencyTotalSummary> CurrencySummaries { get; set; } = new();

        // Same sign convention as the summary cards: positive is debit, negative is credit.
        public string FormattedInitialBalance => FormatBalance(InitialBalanceAtStart);
        public string FormattedClosingBalance => FormatBalance(FinalClosingBalance);

        private static string FormatBalance(decimal v) =>
            v > 0 ? $"+{v:N2} (مدين)" : v < 0 ? $"{v:N2} (دائن)" : "0.00";
    }

    public class StatementLineItem
    {
        public int TransactionId { get; set; }
        public string Date { get; set; } = string.Empty;
        public string TypeArabic { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public decimal Inflow { get; set; }
        public decimal Outflow { get; set; }
        public decimal RunningBalance { get; set; }
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
    }

    public class CurrencyTotalSummary
    {
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public decimal InitialBalance { get; set; }
        public decimal TotalInflows { get; set; }
        public decimal TotalOutflows { get; set; }
        public decimal FinalClosingBalance { get; set; }
    }

    /// <summary>
    /// Only one of the two lists is filled, according to ReportMode. Debit totals add up the
    /// positive balances and credit totals the magnitudes of the negative ones.
    /// </summary>
    public class AccountStatementSummaryReport
    {
        public string FromDate { get; set; } = string.Empty;
        public string ToDate { get; set; } = string.Empty;
        public string SelectedAccountName { get; set; } = string.Empty;
        public string ReportMode { get; set; } = string.Empty;
        public List<AccountBalanceSummaryItem> FinalBalanceLines { get; set; } = new();
        public List<AccountMovementSummaryItem> MovementLines { get; set; } = new();

        private IEnumerable<decimal> ClosingBalances =>
            FinalBalanceLines.Select(l => l.NetBalance).Concat(MovementLines.Select(l => l.FinalBalance));

        public decimal TotalClosingDebit => ClosingBalances.Where(v => v > 0).Sum();
        public decimal TotalClosingCredit => -ClosingBalances.Where(v => v < 0).Sum();
        public decimal TotalOpeningDebit => MovementLines.Where(l => l.InitialBalance > 0).Sum(l => l.InitialBalance);
        public decimal TotalOpeningCredit => -MovementLines.Where(l => l.InitialBalance < 0).Sum(l => l.InitialBalance);
        public decimal TotalMovementInflow => MovementLines.Sum(l => l.MovementInflow);
        public decimal TotalMovementOutflow => MovementLines.Sum(l => l.MovementOutflow);
    }

    public class AccountBalanceSummaryItem
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public string? CurrencySymbol { get; set; }
        public decimal NetBalance { get; set; }
    }

    public class AccountMovementSummaryItem
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public string? CurrencySymbol { get; set; }
        public decimal InitialBalance { get; set; }
        public decimal MovementInflow { get; set; }
        public decimal MovementOutflow { get; set; }
        public decimal FinalBalance { get; set; }
    }
}
