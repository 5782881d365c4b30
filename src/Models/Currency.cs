namespace PersonalFinanceManager.Models
{
    public class Currency
    {
        public int CurrencyId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Symbol { get; set; }
        public int DecimalPlaces { get; set; }
        public bool IsActive { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
    }

    public class ExchangeRate
    {
        public int ExchangeRateId { get; set; }
        public int FromCurrencyId { get; set; }
        public int ToCurrencyId { get; set; }
        public decimal Rate { get; set; }
        public string RateDate { get; set; } = string.Empty;
        public string? Source { get; set; }
        public string? Notes { get; set; }
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string FromCode { get; set; } = string.Empty;
        public string ToCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Built in memory by the dashboard, one per currency code.
    /// </summary>
    public class CurrencyBalanceSummary
    {
        public string CurrencyCode { get; set; } = string.Empty;
        public string? CurrencySymbol { get; set; }
        public decimal TotalBalance { get; set; }
        public int AccountsCount { get; set; }
        public decimal MonthlyIncome { get; set; }
        public decimal MonthlyExpense { get; set; }
    }
}
