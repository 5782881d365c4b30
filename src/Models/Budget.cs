namespace PersonalFinanceManager.Models
{
    public class Budget
    {
        public int BudgetId { get; set; }
        public string BudgetName { get; set; } = string.Empty;
        public string FromDate { get; set; } = string.Empty;
        public string ToDate { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int CurrencyId { get; set; }
        public bool IsActive { get; set; }
        public string? Notes { get; set; }
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public decimal SpentAmount { get; set; }
    }
}
