/*
 * Data classes for gold holdings, purchases and sales, per-gram prices and a portfolio total.
 * Apart from a few computed labels and the profit figure, they carry no logic.
 */
using System;

namespace PersonalFinanceManager.Models
{
    public class GoldTransactionItem
    {
        public int GoldTransactionId { get; set; }
        public int GoldAssetId { get; set; }
        /// <summary>
        /// Defaults to the local date as a yyyy-MM-dd string, taken when the object is created.
        /// </summary>
        public string TransactionDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        public string TransactionType { get; set; } = "Purchase"; // Purchase or Sale
        public decimal Weight { get; set; }
        public decimal GoldPricePerGram { get; set; }
        public decimal GoldCost { get; set; }
        public decimal MakingCost { get; set; }
        public decimal Fees { get; set; }
        public decimal Tax { get; set; }
        /// <summary>
        /// TotalAmount is stored as it is given and is not computed here from the weight, price,
        /// making cost, fees or tax.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public int AccountId { get; set; }
        public string? Notes { get; set; }
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string AssetName { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;
        public int Purity { get; set; }

        /// <summary>
        /// Only the exact string "Purchase" gets the purchase label. Every other value, including a
        /// misspelled or differently cased type, is shown with the sale label.
        /// </summary>
        public string TypeArabic => TransactionType == "Purchase" ? "شراء ذهب 👑🛒" : "بيع ذهب 💎💰";
        /// <summary>
        /// Puts the numeric purity after a fixed prefix with no range check, so a Purity of 0 is
        /// shown as it is.
        /// </summary>
        public string PurityArabic => $"عيار {Purity}";
    }

    public class GoldPriceItem
    {
        public int GoldPriceId { get; set; }
        public string PriceDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// A new price defaults to purity 21 and the "Market" price type until these are set.
        /// </summary>
        public int Purity { get; set; } = 21;
        public string PriceType { get; set; } = "Market";
        public int CurrencyId { get; set; }
        public decimal PricePerGram { get; set; }
        public string? Source { get; set; }
        public string? Notes { get; set; }

        // Display properties
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
        public string PurityArabic => $"عيار {Purity}";
    }

    public class GoldPortfolioSummary
    {
        public decimal TotalWeightGrams { get; set; }
        public decimal TotalPurchaseCost { get; set; }
        public decimal EstimatedCurrentMarketValue { get; set; }
        /// <summary>
        /// Computed on each read rather than stored: a market value of 5000 against a purchase cost
        /// of 4200 gives 800, and a market value below cost gives a negative result.
        /// </summary>
        public decimal UnrealizedProfitLoss => EstimatedCurrentMarketValue - TotalPurchaseCost;
        public int TotalAssetItemsCount { get; set; }
    }

    public class GoldAssetItem
    {
        public int GoldAssetId { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; } = string.Empty;
        public string AssetType { get; set; } = string.Empty;
        public int Purity { get; set; }
        public decimal Weight { get; set; }
        public int CurrencyId { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;

        // Display properties
        public string CurrencyCode { get; set; } = string.Empty;
        public string CurrencySymbol { get; set; } = string.Empty;
    }
}
