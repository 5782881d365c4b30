using System.Collections.Generic;

namespace PersonalFinanceManager.Models
{
    public class Category
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public string CategoryType { get; set; } = string.Empty;
        public int? ParentCategoryId { get; set; }
        public string Icon { get; set; } = string.Empty;
        public bool IsSystem { get; set; }
        public bool IsActive { get; set; }
        public int SortOrder { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
    }

    public class CategoryStatsReport
    {
        public string FromDate { get; set; } = string.Empty;
        public string ToDate { get; set; } = string.Empty;
        public string FilterAccountName { get; set; } = string.Empty;
        public string FilterTypeName { get; set; } = string.Empty;
        public decimal TotalIncome { get; set; }
        public decimal TotalExpense { get; set; }
        public int TotalTransactions { get; set; }
        public List<CategoryStatItem> Lines { get; set; } = new();
    }

    public class CategoryStatItem
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string CategoryType { get; set; } = string.Empty;
        public int TransactionCount { get; set; }
        public decimal TotalAmount { get; set; }
        public double Percentage { get; set; }
    }
}
