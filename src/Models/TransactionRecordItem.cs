namespace PersonalFinanceManager.Models
{
    public class TransactionRecordItem
    {
        public int TransactionId { get; set; }
        public string TransactionDate { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ReferenceNo { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public string CategoryIcon { get; set; } = string.Empty;
        public string DetailsText { get; set; } = string.Empty;
    }

    public class RecurringTransaction
    {
        public int RecurringId { get; set; }
        public string Description { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public int AccountId { get; set; }
        public int? CategoryId { get; set; }
        public decimal Amount { get; set; }
        public string Frequency { get; set; } = string.Empty;
        public string StartDate { get; set; } = string.Empty;
        public string? EndDate { get; set; }
        public string NextDate { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string? Notes { get; set; }
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string AccountName { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
    }
}
