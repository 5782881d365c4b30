/*
 * WPF code-behind for a view that lists currencies and exchange rates from a repository. It lets
 * the user add, edit and delete currencies and add rates through two in-page panels that are shown
 * and hidden by Visibility. LoadCurrenciesData runs on Loaded and after every successful save or
 * delete, rebinding both grids and the two rate combo boxes to fresh data. One currency panel
 * serves both add and edit: the nullable _editingCurrencyId decides which repository call the save
 * handler makes. Repository exceptions are caught and shown as dialogs rather than propagated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Services;

namespace PersonalFinanceManager.Views
{
    public partial class CurrenciesView : UserControl
    {
        /// <summary>
        /// Created with the view; this single repository instance serves every handler.
        /// </summary>
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Null means the currency panel is in add mode, and a value is the id of the currency
        /// being edited. It is reset on close and after a successful save so a later add cannot
        /// update the old record.
        /// </summary>
        private int? _editingCurrencyId = null;

        public CurrenciesView()
        {
            InitializeComponent();
            // Loaded can fire again when the control re-enters the visual tree, so the data is
            // reread each time.
            this.Loaded += (s, e) => LoadCurrenciesData();
        }

        public void LoadCurrenciesData()
        {
            try
            {
                var currencies = _repo.GetCurrencies();
                DgCurrencies.ItemsSource = currencies;
                CmbRateFrom.ItemsSource = currencies;
                CmbRateTo.ItemsSource = currencies;

                // With no currencies both combos stay unselected and saving a rate only warns.
                // With one currency only From is set. With two or more, From gets the first and To
                // the second, so the defaults never name the same currency.
                if (currencies.Count > 0)
                {
                    CmbRateFrom.SelectedIndex = 0;
                    if (currencies.Count > 1)
                    {
                        CmbRateTo.SelectedIndex = 1;
                    }
                }

                var rates = _repo.GetExchangeRates();
                DgRates.ItemsSource = rates;
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء تحميل العملات: " + ex.Message, "خطأ في النظام");
            }
        }

        #region Currency CRUD Modal

        private void BtnOpenAddCurrencyModal_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id before showing the shared panel switches it to add mode.
            _editingCurrencyId = null;
            TxtCurrModalTitle.Text = "إضافة عملة جديدة 💰";
            BtnSaveCurr.Content = "حفظ العملة";
            TxtCurrCode.Clear();
            TxtCurrName.Clear();
            TxtCurrSymbol.Clear();
            AddCurrencyModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddCurrencyModal_Click(object sender, RoutedEventArgs e)
        {
            AddCurrencyModal.Visibility = Visibility.Collapsed;
            _editingCurrencyId = null;
        }

        private void BtnEditCurrency_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext must be a Currency, as in a row bound to one; any
            // other sender is ignored.
            if (sender is Button btn && btn.DataContext is PersonalFinanceManager.Models.Currency cur)
            {
                _editingCurrencyId = cur.CurrencyId;
                TxtCurrModalTitle.Text = "تعديل بيانات العملة ✏️";
                BtnSaveCurr.Content = "تحديث العملة";
                TxtCurrCode.Text = cur.Code;
                TxtCurrName.Text = cur.Name;
                TxtCurrSymbol.Text = cur.Symbol;
                AddCurrencyModal.Visibility = Visibility.Visible;
            }
        }

        private void BtnSaveCurrency_Click(object sender, RoutedEventArgs e)
        {
            var code = TxtCurrCode.Text.Trim();
            var name = TxtCurrName.Text.Trim();
            var symbol = TxtCurrSymbol.Text.Trim();

            // Symbol is optional; only code and name must be non-blank after trimming.
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                ModernDialog.ShowWarning("يرجى إدخال رمز واسم العملة", "تنبيه");
                return;
            }

            try
            {
                if (_editingCurrencyId.HasValue)
                {
                    _repo.UpdateCurrency(_editingCurrencyId.Value, code, name, symbol);
                    ModernDialog.ShowSuccess("تم تحديث بيانات العملة بنجاح", "تم التعديل ✏️");
                }
                else
                {
                    _repo.AddCurrency(code, name, symbol);
                    ModernDialog.ShowSuccess("تم إضافة العملة الجديدة بنجاح", "تم الحفظ 💰");
                }

                // The panel closes and the edit id resets only after the repository call succeeds.
                // On an exception both stay as they were, so the user can correct the input and
                // retry.
                AddCurrencyModal.Visibility = Visibility.Collapsed;
                _editingCurrencyId = null;
                LoadCurrenciesData();
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء حفظ العملة: " + ex.Message, "خطأ في النظام");
            }
        }

        private void BtnDeleteCurrency_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is PersonalFinanceManager.Models.Currency cur)
                {
                    bool deleteConfirm = ModernDialog.ShowConfirm($"هل أنت تأكد من حذف عملة ({cur.Code} - {cur.Name})؟", "تأكيد الحذف");
                    if (deleteConfirm)
                    {
                        // Failure arrives two ways: a false return shows errorMsg as a warning,
                        // while a thrown exception falls to the catch as an error.
                        if (_repo.DeleteCurrency(cur.CurrencyId, out string errorMsg))
                        {
                            LoadCurrenciesData();
                            ModernDialog.ShowSuccess($"تم حذف عملة ({cur.Code}) بنجاح", "تم الحذف");
                        }
                        else
                        {
                            ModernDialog.ShowWarning(errorMsg, "تعذر حذف العملة");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("حدث خطأ أثناء عملية الحذف: " + ex.Message, "خطأ في النظام");
            }
        }

        #endregion

        #region Exchange Rate Modal

        private void BtnOpenAddRateModal_Click(object sender, RoutedEventArgs e)
        {
            // Only the value and source are reset; the currency selections keep whatever the last
            // load or the user set.
            TxtRateValue.Text = "1.0000";
            TxtRateSource.Clear();
            AddRateModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddRateModal_Click(object sender, RoutedEventArgs e)
        {
            AddRateModal.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveRate_Click(object sender, RoutedEventArgs e)
        {
            // Each pattern match rejects both a null selection and a non-int SelectedValue.
            if (!(CmbRateFrom.SelectedValue is int fromCurrId) || !(CmbRateTo.SelectedValue is int toCurrId))
            {
                ModernDialog.ShowWarning("يرجى تحديد العملتين", "تنبيه");
                return;
            }

            if (fromCurrId == toCurrId)
            {
                ModernDialog.ShowWarning("لا يمكن تعيين سعر صرف لنفس العملة!", "تنبيه");
                return;
            }

            // Parsing uses the current culture; for example "0" or "-2" is rejected, and "1.25"
            // gives 1.25 where '.' is the decimal separator.
            if (!decimal.TryParse(TxtRateValue.Text, out decimal rateVal) || rateVal <= 0)
            {
                ModernDialog.ShowWarning("يرجى إدخال معامل سعر صرف صحيح", "تنبيه");
                return;
            }

            try
            {
                // The source text is passed untrimmed and may be empty.
                _repo.AddExchangeRate(fromCurrId, toCurrId, rateVal, TxtRateSource.Text);
                AddRateModal.Visibility = Visibility.Collapsed;
                LoadCurrenciesData();
                ModernDialog.ShowSuccess("تم حفظ سعر الصرف بنجاح", "تم الحفظ 💱");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError("خطأ أثناء حفظ سعر الصرف: " + ex.Message, "خطأ في النظام");
            }
        }

        #endregion
    }
}
