namespace PersonalFinanceManager.Models
{
    public class DebtItem
    {
        public int DebtId { get; set; }
        public string PersonName { get; set; } = string.Empty;
        public string DebtType { get; set; } = string.Empty;
        public int AccountId { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal RemainingAmount { get; set; }
        public string DueDate { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string AccountName { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
    }
}
