namespace PersonalFinanceManager.Models
{
    public class FinancialAccount
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public int CurrencyId { get; set; }
        public decimal OpeningBalance { get; set; }
        public string? OpeningDate { get; set; }
        public bool IsActive { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Stays null when unset, so the view's TargetNullValue supplies the default colour.
        /// </summary>
        public string? ColorHex { get; set; }
        public string? LogoPath { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string? UpdatedAt { get; set; }

        // Display properties
        public string CurrencyCode { get; set; } = string.Empty;
        public string? CurrencySymbol { get; set; }
        public decimal LiveBalance { get; set; }
    }
}
