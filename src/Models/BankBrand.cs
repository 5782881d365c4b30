/*
 * Holds one bank, wallet or other account brand and derives the brush, logo visibility and type
 * icon that a view binds to.
 */
namespace PersonalFinanceManager.Models
{
    public class BankBrand
    {
        public int BrandId { get; set; }
        public string BrandName { get; set; } = string.Empty;
        public string AccountType { get; set; } = "Bank";
        public string ColorHex { get; set; } = "#3B82F6";
        public string? LogoPath { get; set; } 
        public bool IsSystem { get; set; } 
        public string CreatedAt { get; set; } = string.Empty;

        /// <summary>
        /// Parses ColorHex into a new brush on every read. Any conversion failure, such as a
        /// malformed hex string, yields gray instead of throwing.
        /// </summary>
        public System.Windows.Media.Brush BrandBrush
        {
            get
            {
                try
                {
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorHex);
                    return new System.Windows.Media.SolidColorBrush(color);
                }
                catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray); }
            }
        }

        /// <summary>
        /// Checks the file system on each read, so a logo path whose file is missing counts as no
        /// logo.
        /// </summary>
        public bool HasCustomLogo => !string.IsNullOrWhiteSpace(LogoPath) && System.IO.File.Exists(LogoPath);

        /// <summary>
        /// These two values are always opposites, so a view shows either the custom logo or the
        /// type icon, never both.
        /// </summary>
        public System.Windows.Visibility CustomLogoVisibility => HasCustomLogo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility IconFallbackVisibility => HasCustomLogo ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        // أيقونة حسب نوع الحساب
        public string TypeIcon
        {
            get
            {
                // Matching is exact and case-sensitive: any other value, including "bank", gets
                // the default glyph.
                return AccountType switch
                {
                    "Bank" => "🏦",
                    "Wallet" => "👛",
                    "Cash" => "💵",
                    "Card" => "💳",
                    "Savings" => "🐖",
                    "Gold" => "👑",
                    _ => "📦"
                };
            }
        }

        public string DisplayText => BrandName;
    }
}
