/*
 * Code-behind for a gold and jewelry screen that shows holdings, trades and market prices in three
 * grids, with overlay panels for adding or editing each kind of record. LoadGoldData pulls
 * everything from one repository instance, rebinds the grids and combo boxes and fills the
 * portfolio totals. Every successful save or delete calls it again, so the screen always reflects
 * stored data. The asset panel switches between add and edit mode through _editingGoldAssetId. The
 * transaction panel keeps a live total in step with its input boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;
using PersonalFinanceManager.Services;

namespace PersonalFinanceManager.Views
{
    public partial class GoldView : UserControl
    {
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Null means the asset panel adds a new record; a value means it updates that asset. It is
        /// cleared on close and after a successful save but kept after a failed one, so a retry
        /// still targets the same asset.
        /// </summary>
        private int? _editingGoldAssetId = null;

        public GoldView()
        {
            InitializeComponent();
            // Loading runs on Loaded rather than in the constructor, so data is fetched each time
            // the control enters the visual tree.
            this.Loaded += (s, e) => LoadGoldData();
        }

        /// <summary>
        /// Rebinding replaces every ItemsSource and resets the combo selections to the first entry,
        /// so any earlier choice is lost on each reload. A failure at any step shows an error and
        /// leaves the controls filled so far as they are.
        /// </summary>
        public void LoadGoldData()
        {
            try
            {
                // 1. Load dropdown sources
                var currencies = _repo.GetCurrencies();
                var accounts = _repo.GetAccounts();

                CmbAssetCurrency.ItemsSource = currencies;
                CmbPriceCurrency.ItemsSource = currencies;
                CmbTxAccount.ItemsSource = accounts;

                if (currencies.Count > 0)
                {
                    CmbAssetCurrency.SelectedIndex = 0;
                    CmbPriceCurrency.SelectedIndex = 0;
                }

                if (accounts.Count > 0)
                {
                    CmbTxAccount.SelectedIndex = 0;
                }

                // 2. Load gold assets
                var goldAssets = _repo.GetGoldAssets();
                DgGoldAssets.ItemsSource = goldAssets;
                // The transaction picker shares the same list object as the assets grid, which
                // lets OpenTxModalWithAsset look up an asset's row index by its id.
                CmbTxGoldAsset.ItemsSource = goldAssets;

                if (goldAssets.Count > 0)
                    CmbTxGoldAsset.SelectedIndex = 0;

                // 3. Load gold transactions
                var goldTxs = _repo.GetGoldTransactions();
                DgGoldTransactions.ItemsSource = goldTxs;

                // 4. Load market prices
                var goldPrices = _repo.GetGoldPrices();
                DgGoldPrices.ItemsSource = goldPrices;

                // 5. Portfolio summary
                var summary = _repo.GetGoldPortfolioSummary();
                TxtTotalWeightGrams.Text = $"{summary.TotalWeightGrams:N2} جم";
                TxtTotalPurchaseCost.Text = $"{summary.TotalPurchaseCost:N2}";
                TxtEstimatedMarketValue.Text = $"{summary.EstimatedCurrentMarketValue:N2}";

                decimal profit = summary.UnrealizedProfitLoss;
                // Zero counts as a gain. For example, 0 shows "+0.00", while -12.5 shows "-12.50"
                // because the number format supplies the minus sign.
                string profitSign = profit >= 0 ? "+" : "";
                TxtUnrealizedProfitLoss.Text = $"{profitSign}{profit:N2}";
                // The brushes come from application-wide resources keyed IncomeBrush and
                // ExpenseBrush.
                TxtUnrealizedProfitLoss.Foreground = profit >= 0 
                    ? (System.Windows.Media.Brush)Application.Current.Resources["IncomeBrush"]
                    : (System.Windows.Media.Brush)Application.Current.Resources["ExpenseBrush"];
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء تحميل بيانات الذهب والأصول: " + ex.Message, "خطأ في النظام");
            }
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before the grids exist, so the
            // handler waits until all three are created.
            if (DgGoldAssets == null || DgGoldTransactions == null || DgGoldPrices == null) return;

            // Hiding all three grids first and then showing one means exactly one grid is visible
            // when a tab is checked.
            DgGoldAssets.Visibility = Visibility.Collapsed;
            DgGoldTransactions.Visibility = Visibility.Collapsed;
            DgGoldPrices.Visibility = Visibility.Collapsed;

            if (RbTabAssets.IsChecked == true)
            {
                DgGoldAssets.Visibility = Visibility.Visible;
            }
            else if (RbTabTransactions.IsChecked == true)
            {
                DgGoldTransactions.Visibility = Visibility.Visible;
            }
            else if (RbTabPrices.IsChecked == true)
            {
                DgGoldPrices.Visibility = Visibility.Visible;
            }
        }

        private void BtnOpenAddAssetModal_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id puts the shared panel into add mode even if an earlier edit was left
            // unfinished.
            _editingGoldAssetId = null;
            TxtAddAssetModalTitle.Text = "إضافة صنف ذهب / مجوهرات جديد 👑💎";
            BtnSaveAssetModal.Content = "حفظ صنف الذهب والمجوهرات";
            TxtAssetName.Clear();
            TxtAssetNotes.Clear();
            CmbAssetType.SelectedIndex = 0;
            CmbPurity.SelectedIndex = 0;

            // The cast depends on ItemsSource holding a List<Currency>. If it doesn't, the
            // currency selection is left as it was.
            var currencies = CmbAssetCurrency.ItemsSource as List<Currency>;
            if (currencies != null && currencies.Count > 0)
            {
                CmbAssetCurrency.SelectedIndex = 0;
            }

            AddAssetModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddAssetModal_Click(object sender, RoutedEventArgs e)
        {
            AddAssetModal.Visibility = Visibility.Collapsed;
            _editingGoldAssetId = null;
        }

        private void BtnEditAsset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is GoldAssetItem asset)
            {
                _editingGoldAssetId = asset.GoldAssetId;
                TxtAddAssetModalTitle.Text = "تعديل بيانات صنف الذهب ✏️";
                BtnSaveAssetModal.Content = "تحديث بيانات الصنف";

                TxtAssetName.Text = asset.AssetName;
                TxtAssetNotes.Text = asset.Notes;

                // Set asset type
                CmbAssetType.SelectedIndex = asset.AssetType == "Jewelry" ? 1 : 0;

                // Set purity
                string puritySearch = asset.Purity.ToString();
                for (int i = 0; i < CmbPurity.Items.Count; i++)
                {
                    if (CmbPurity.Items[i] is ComboBoxItem cbi && cbi.Tag?.ToString() == puritySearch)
                    {
                        CmbPurity.SelectedIndex = i;
                        break;
                    }
                }

                // Set currency
                var currencies = CmbAssetCurrency.ItemsSource as List<Currency>;
                if (currencies != null)
                {
                    // The currency is located by id in the bound list. If it is missing, the combo
                    // keeps whatever it showed before.
                    int cIndex = currencies.FindIndex(c => c.CurrencyId == asset.CurrencyId);
                    if (cIndex >= 0)
                        CmbAssetCurrency.SelectedIndex = cIndex;
                }

                AddAssetModal.Visibility = Visibility.Visible;
            }
        }

        private void BtnSaveAsset_Click(object sender, RoutedEventArgs e)
        {
            string assetName = TxtAssetName.Text.Trim();
            if (string.IsNullOrWhiteSpace(assetName))
            {
                ModernDialog.ShowWarning("يرجى إدخال اسم صنف الذهب أو القطعة", "تنبيه");
                return;
            }

            // A null or non-integer SelectedValue fails the pattern and is treated the same as an
            // id of zero or less.
            if (CmbAssetCurrency.SelectedValue is not int currencyId || currencyId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار العملة المرتبطة بالأصل", "تنبيه");
                return;
            }

            var typeItem = CmbAssetType.SelectedItem as ComboBoxItem;
            string assetType = typeItem?.Tag != null ? typeItem.Tag.ToString()! : "Gold";

            // 21 is used only when no tagged item is selected. If a Tag is present but not
            // numeric, TryParse overwrites purity with 0.
            int purity = 21;
            var purityItem = CmbPurity.SelectedItem as ComboBoxItem;
            if (purityItem != null && purityItem.Tag != null)
            {
                int.TryParse(purityItem.Tag.ToString(), out purity);
            }

            try
            {
                if (_editingGoldAssetId.HasValue)
                {
                    _repo.UpdateGoldAsset(_editingGoldAssetId.Value, assetName, assetType, purity, currencyId, TxtAssetNotes.Text);
                    ModernDialog.ShowSuccess("تم تحديث بيانات صنف الذهب بنجاح!", "تم التعديل ✏️");
                }
                else
                {
                    _repo.AddGoldAsset(assetName, assetType, purity, currencyId, TxtAssetNotes.Text);
                    ModernDialog.ShowSuccess("تم إضافة صنف الذهب والمجوهرات بنجاح!", "تم الحفظ 👑💎");
                }

                // The panel closes and edit mode ends only after the repository call succeeds. The
                // reload then puts the new or updated asset into both the grid and the transaction
                // picker.
                AddAssetModal.Visibility = Visibility.Collapsed;
                _editingGoldAssetId = null;
                LoadGoldData();
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء حفظ صنف الذهب: " + ex.Message, "خطأ في النظام");
            }
        }

        private void BtnDeleteAsset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is GoldAssetItem asset)
            {
                // Nothing is deleted unless the user confirms. The prompt warns that the asset's
                // transactions go with it.
                bool confirm = ModernDialog.ShowConfirm($"هل أنت تأكد من حذف صنف الذهب ({asset.AssetName}) وكافة العمليات التابعة له؟", "تأكيد الحذف النهائي");
                if (confirm)
                {
                    try
                    {
                        _repo.DeleteGoldAsset(asset.GoldAssetId);
                        // Reloading before the success message means the grid no longer shows the
                        // asset while the dialog is open.
                        LoadGoldData();
                        ModernDialog.ShowSuccess("تم حذف صنف الذهب وكافة عملياته بنجاح", "تم الحذف");
                    }
                    catch (Exception ex)
                    {
                        ModernDialog.ShowError("خطأ أثناء حذف صنف الذهب: " + ex.Message, "خطأ في النظام");
                    }
                }
            }
        }

        // ==== Transactions Methods ====

        private void BtnOpenAddTransactionModal_Click(object sender, RoutedEventArgs e)
        {
            OpenTxModalWithAsset(null);
        }

        private void BtnAssetTransaction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is GoldAssetItem asset)
            {
                OpenTxModalWithAsset(asset.GoldAssetId);
            }
        }

        /// <summary>
        /// Null selects the first asset; an id selects that asset's row. An unknown id leaves the
        /// current selection. With no assets at all, a warning is shown and the panel stays closed.
        /// </summary>
        private void OpenTxModalWithAsset(int? goldAssetId)
        {
            var assets = CmbTxGoldAsset.ItemsSource as List<GoldAssetItem>;
            if (assets != null && assets.Count > 0)
            {
                if (goldAssetId.HasValue)
                {
                    int idx = assets.FindIndex(a => a.GoldAssetId == goldAssetId.Value);
                    if (idx >= 0)
                        CmbTxGoldAsset.SelectedIndex = idx;
                }
                else
                {
                    CmbTxGoldAsset.SelectedIndex = 0;
                }
            }
            else
            {
                ModernDialog.ShowWarning("لا يوجد أصناف ذهب سابقة. يرجى إضافة صنف ذهب أولاً.", "تنبيه");
                return;
            }

            TxtTxWeight.Clear();
            TxtTxPricePerGram.Clear();
            // Making cost and tax start at "0" rather than empty. Recalculating right after the
            // reset shows 0.00 before any typing.
            TxtTxMakingCost.Text = "0";
            TxtTxTaxFees.Text = "0";
            TxtTxNotes.Clear();
            RecalculateTxTotal();
            AddTransactionModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddTransactionModal_Click(object sender, RoutedEventArgs e)
        {
            AddTransactionModal.Visibility = Visibility.Collapsed;
        }

        private void TxCalc_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateTxTotal();
        }

        private void RecalculateTxTotal()
        {
            // TextChanged can fire while the XAML is still loading, before the total box exists.
            if (TxtTxCalculatedTotal == null) return;

            decimal weight, pricePerGram, makingCost, taxFees;
            // Each failed or empty parse leaves its value at 0, so a partly filled form still
            // shows a total. Parsing follows the current culture.
            decimal.TryParse(TxtTxWeight?.Text, out weight);
            decimal.TryParse(TxtTxPricePerGram?.Text, out pricePerGram);
            decimal.TryParse(TxtTxMakingCost?.Text, out makingCost);
            decimal.TryParse(TxtTxTaxFees?.Text, out taxFees);

            // For example, 10 grams at 250 per gram, with 100 making cost and 15 tax, gives 2500 +
            // 100 + 15 = 2615.00.
            decimal baseTotalAmount = (weight * pricePerGram) + makingCost + taxFees;
            TxtTxCalculatedTotal.Text = $"{baseTotalAmount:N2}";
        }

        private void BtnSaveTransaction_Click(object sender, RoutedEventArgs e)
        {
            if (CmbTxGoldAsset.SelectedValue is not int goldAssetId || goldAssetId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار صنف الذهب المراد تداوله", "تنبيه");
                return;
            }

            if (CmbTxAccount.SelectedValue is not int accountId || accountId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار الحساب المالي المرتبط بالعملية", "تنبيه");
                return;
            }

            // Weight and price per gram must parse and be above zero; these are the only amounts
            // checked against a range.
            if (!decimal.TryParse(TxtTxWeight.Text, out decimal weight) || weight <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال وزن صحيح أكبر من الصفر", "تنبيه");
                return;
            }

            if (!decimal.TryParse(TxtTxPricePerGram.Text, out decimal pricePerGram) || pricePerGram <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال سعر جرام خام صحيح", "تنبيه");
                return;
            }

            // Making cost and tax are not required. Blank or unparsable text becomes 0, and the
            // value is otherwise passed on as entered.
            decimal.TryParse(TxtTxMakingCost.Text, out decimal makingCost);
            decimal.TryParse(TxtTxTaxFees.Text, out decimal taxFees);

            var typeItem = CmbTxType.SelectedItem as ComboBoxItem;
            // With no tagged type selected, the trade is recorded as "Purchase".
            string txType = typeItem?.Tag != null ? typeItem.Tag.ToString()! : "Purchase";

            try
            {
                // A fixed 0m is passed between making cost and tax.
                _repo.AddGoldTransaction(goldAssetId, txType, weight, pricePerGram, makingCost, 0m, taxFees, accountId, TxtTxNotes.Text);
                
                AddTransactionModal.Visibility = Visibility.Collapsed;
                LoadGoldData();
                ModernDialog.ShowSuccess("تم تسجيل عملية الذهب وتغذية الحساب المالي المرتبط بنجاح!", "تم التداول 🛒💰");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء تسجيل عملية الذهب: " + ex.Message, "خطأ في النظام");
            }
        }

        // ==== Prices Methods ====

        private void BtnOpenAddPriceModal_Click(object sender, RoutedEventArgs e)
        {
            // Only the two text boxes are reset here. Currency and purity keep their last
            // selections, which the previous reload set to the first currency.
            TxtPricePerGram.Clear();
            TxtPriceSource.Clear();
            AddPriceModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddPriceModal_Click(object sender, RoutedEventArgs e)
        {
            AddPriceModal.Visibility = Visibility.Collapsed;
        }

        private void BtnSavePrice_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPriceCurrency.SelectedValue is not int currencyId || currencyId <= 0)
            {
                ModernDialog.ShowWarning("يرجى اختيار عملة التسعير", "تنبيه");
                return;
            }

            if (!decimal.TryParse(TxtPricePerGram.Text, out decimal pricePerGram) || pricePerGram <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال سعر جرام سوقي صحيح أكبر من الصفر", "تنبيه");
                return;
            }

            // This uses the same default and parsing as the asset form: 21 when nothing tagged is
            // selected, 0 when the Tag isn't numeric.
            int purity = 21;
            var purityItem = CmbPricePurity.SelectedItem as ComboBoxItem;
            if (purityItem != null && purityItem.Tag != null)
            {
                int.TryParse(purityItem.Tag.ToString(), out purity);
            }

            try
            {
                // Each saved price is tagged "Market" and passes null as the last argument. The
                // reload afterwards refreshes both the prices grid and the portfolio totals.
                _repo.AddGoldPrice(purity, currencyId, pricePerGram, "Market", TxtPriceSource.Text, null);
                AddPriceModal.Visibility = Visibility.Collapsed;
                LoadGoldData();
                ModernDialog.ShowSuccess("تم تسجيل تحديث سعر الذهب في السوق بنجاح!", "تم التحديث 📈");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء إضافة سعر الذهب: " + ex.Message, "خطأ في النظام");
            }
        }
    }
}
