/*
 * Drives an accounts screen that lists financial accounts and edits them in two overlay panels.
 * One panel adds or edits an account, the other manages a catalogue of bank and wallet "brands."
 * All data goes through one FinanceRepository, and every add, edit or delete is followed by a
 * reload so the grids and combos show stored state. Each panel keeps its own mode in a nullable
 * id: null means the save creates a record, and a value means it updates that record. Logo images
 * are copied into an AccountLogos folder under the application base directory, and only the copied
 * path is kept and saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Views
{
    public partial class AccountsView : UserControl
    {
        /// <summary>
        /// One repository instance serves every load, save and delete made from this view.
        /// </summary>
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Null puts the account panel in add mode, and a value is the id that BtnSaveAccount_Click
        /// updates. Only BtnOpenAddAccountModal_Click and BtnEditAccount_Click set it.
        /// </summary>
        private int? _editingAccountId = null;
        /// <summary>
        /// Logo for the account being edited, shared by the brand combo, the file picker, the
        /// remove button and the save. It is only written to storage when the account is saved.
        /// </summary>
        private string _selectedLogoPath = null;

        /// <summary>
        /// Same add/edit switch as _editingAccountId, but for the brand form. ResetBrandForm clears
        /// it after every successful brand save.
        /// </summary>
        private int? _editingBrandId = null;
        private string _selectedBrandLogoPath = null;

        public AccountsView()
        {
            InitializeComponent();
            // Data loads on Loaded rather than in the constructor. Loaded can fire again when the
            // control is re-attached to the visual tree, and each time it reloads the lists.
            this.Loaded += (s, e) => LoadAccountsData();
        }

        /// <summary>
        /// Public so other screens can refresh this view. The repository calls fill the accounts
        /// grid, the currency list and the brand combo, and any failure in the first two is shown
        /// in an error box instead of being thrown.
        /// </summary>
        public void LoadAccountsData()
        {
            try
            {
                var accounts = _repo.GetAccounts();
                IcAccountsGrid.ItemsSource = accounts;

                var currencies = _repo.GetCurrencies();
                CmbCurrencies.ItemsSource = currencies;
                // The first currency is picked only when nothing is selected yet. A reload after
                // saving therefore keeps the user's current currency choice.
                if (currencies.Count > 0 && CmbCurrencies.SelectedIndex < 0)
                {
                    CmbCurrencies.SelectedIndex = 0;
                }

                LoadBankBrandsCombo();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل الحسابات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the brand picker in the account panel. Errors are swallowed, so the combo keeps
        /// whatever items it had before.
        /// </summary>
        private void LoadBankBrandsCombo()
        {
            try
            {
                // The placeholder with BrandId 0 always sits first. CmbBankBrands_SelectionChanged
                // ignores ids of 0 or less, so resetting to index 0 never alters the form.
                var brands = new List<BankBrand>
                {
                    new BankBrand { BrandId = 0, BrandName = "-- اختيار بنك / محفظة مجهزة (تلقائي) --", ColorHex = "#64748B" }
                };
                brands.AddRange(_repo.GetBankBrands());
                CmbBankBrands.ItemsSource = brands;
                CmbBankBrands.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Prefills the account form from a chosen brand. Example: picking a brand with ColorHex
        /// "#0F766E" on a form named "Savings" keeps the name "Savings", replaces the color with
        /// "#0F766E" and selects the type whose Tag matches.
        /// </summary>
        private void CmbBankBrands_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbBankBrands.SelectedItem is BankBrand selectedBrand && selectedBrand.BrandId > 0)
            {
                // The brand name only fills an empty name box, so a name the user typed is kept.
                if (string.IsNullOrWhiteSpace(TxtAccountName.Text))
                {
                    TxtAccountName.Text = selectedBrand.BrandName;
                }

                TxtColorHex.Text = selectedBrand.ColorHex;

                // If no item's Tag equals the brand's AccountType, the previous type selection
                // stays.
                foreach (ComboBoxItem item in CmbAccountType.Items)
                {
                    if (item.Tag is string tag && tag == selectedBrand.AccountType)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }

                // A brand logo whose file is gone from disk leaves the current logo unchanged
                // instead of clearing it.
                if (!string.IsNullOrWhiteSpace(selectedBrand.LogoPath) && System.IO.File.Exists(selectedBrand.LogoPath))
                {
                    _selectedLogoPath = selectedBrand.LogoPath;
                    UpdateLogoPreview(_selectedLogoPath);
                }
            }
        }

        /// <summary>
        /// Puts the panel in add mode and clears every field, including any logo left from an
        /// earlier edit. Otherwise a new account could inherit another account's logo.
        /// </summary>
        private void BtnOpenAddAccountModal_Click(object sender, RoutedEventArgs e)
        {
            _editingAccountId = null;
            _selectedLogoPath = null;
            TxtAccountModalTitle.Text = "إضافة حساب مالـي جديد 🏦";
            TxtAccountName.Clear();
            // Starts the balance at "0.00"; the save also treats unparsable text as 0.
            TxtOpeningBalance.Text = "0.00";
            TxtNotes.Clear();
            TxtColorHex.Clear();
            UpdateLogoPreview(null);

            if (CmbCurrencies.Items.Count > 0) CmbCurrencies.SelectedIndex = 0;
            CmbAccountType.SelectedIndex = 0;
            if (CmbBankBrands.Items.Count > 0) CmbBankBrands.SelectedIndex = 0;

            AddAccountModal.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The button's DataContext is the FinancialAccount of the grid row clicked. Its fields are
        /// copied into the form and its id makes the next save an update.
        /// </summary>
        private void BtnEditAccount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is FinancialAccount acc)
            {
                _editingAccountId = acc.AccountId;
                // Keeps the stored logo, so saving without touching the logo controls writes the
                // same path back.
                _selectedLogoPath = acc.LogoPath;
                TxtAccountModalTitle.Text = "تعديل بيانات: " + acc.AccountName + " ✏️";

                TxtAccountName.Text = acc.AccountName;
                TxtOpeningBalance.Text = acc.OpeningBalance.ToString("F2");
                TxtNotes.Text = acc.Notes ?? "";
                TxtColorHex.Text = acc.ColorHex ?? "";
                UpdateLogoPreview(acc.LogoPath);

                // Selects the currency through the combo's SelectedValue, matched against
                // acc.CurrencyId. If nothing matches, the save stops with the "choose currency"
                // warning.
                CmbCurrencies.SelectedValue = acc.CurrencyId;

                foreach (ComboBoxItem item in CmbAccountType.Items)
                {
                    if (item.Tag is string tag && tag == acc.AccountType)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }

                // Resetting the brand picker to the placeholder selects an item with BrandId 0, so
                // its handler leaves the loaded account values untouched.
                if (CmbBankBrands.Items.Count > 0) CmbBankBrands.SelectedIndex = 0;

                AddAccountModal.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only hides the panel. Field values and the editing id stay until the next open resets or
        /// overwrites them.
        /// </summary>
        private void BtnCloseAddAccountModal_Click(object sender, RoutedEventArgs e)
        {
            AddAccountModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Preset color buttons carry their hex in Tag. Writing it into the text box fires
        /// TxtColorHex_TextChanged, which updates the preview.
        /// </summary>
        private void BtnPresetColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string hex)
            {
                TxtColorHex.Text = hex;
            }
        }

        /// <summary>
        /// Live color preview. Empty text shows RGB(59,130,246), the same blue as the "#3B82F6"
        /// brand default, and text that fails to parse shows gray. Example: "ff0000" becomes
        /// "#ff0000" and previews red.
        /// </summary>
        private void TxtColorHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            string hex = TxtColorHex.Text.Trim();
            if (string.IsNullOrWhiteSpace(hex))
            {
                ColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
                return;
            }

            try
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                Color c = (Color)ColorConverter.ConvertFromString(hex);
                ColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(c);
            }
            catch
            {
                ColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
        }

        /// <summary>
        /// Lets the user pick an image and copies it into the application's AccountLogos folder.
        /// The account then refers to its own copy rather than the original file.
        /// </summary>
        private void BtnSelectLogo_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "اختر صورة شعار الحساب",
                Filter = "صور الشعار (*.png;*.jpg;*.jpeg;*.svg;*.ico;*.webp)|*.png;*.jpg;*.jpeg;*.svg;*.ico;*.webp|كافة الملفات (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    string sourcePath = openFileDialog.FileName;
                    // The folder is created on first use.
                    string appFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccountLogos");
                    if (!System.IO.Directory.Exists(appFolder))
                    {
                        System.IO.Directory.CreateDirectory(appFolder);
                    }

                    string ext = System.IO.Path.GetExtension(sourcePath);
                    // A new GUID in "N" format (32 hex digits) names each copy while keeping the
                    // source extension. Picking the same image twice gives two separate files.
                    string uniqueName = $"logo_{Guid.NewGuid():N}{ext}";
                    string targetPath = System.IO.Path.Combine(appFolder, uniqueName);

                    System.IO.File.Copy(sourcePath, targetPath, true);
                    // Only the field and preview change here; the account row gets this path when
                    // BtnSaveAccount_Click runs.
                    _selectedLogoPath = targetPath;
                    UpdateLogoPreview(targetPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذر حفظ صورة الشعار: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Clears the logo for this form. The copied file stays on disk and the stored account
        /// changes only when saved.
        /// </summary>
        private void BtnRemoveLogo_Click(object sender, RoutedEventArgs e)
        {
            _selectedLogoPath = null;
            UpdateLogoPreview(null);
        }

        /// <summary>
        /// Shows a file name label and the image, or the emoji placeholder. A path whose file is
        /// missing still shows its file name in the label, but falls back to the placeholder.
        /// </summary>
        private void UpdateLogoPreview(string path)
        {
            TxtLogoPath.Text = string.IsNullOrWhiteSpace(path) ? "افتراضي (بدون شعار)" : System.IO.Path.GetFileName(path);

            if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
            {
                try
                {
                    var uri = new Uri(path, UriKind.Absolute);
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = uri;
                    // OnLoad reads the whole image during EndInit, so WPF does not keep the file
                    // open after the preview is built.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    ImgLogoPreview.Source = bitmap;
                    ImgLogoPreview.Visibility = Visibility.Visible;
                    TxtLogoPreviewEmoji.Visibility = Visibility.Collapsed;
                    // Returning here skips the fallback below. That fallback runs for a null path,
                    // a missing file, or an image that fails to load.
                    return;
                }
                catch { }
            }

            ImgLogoPreview.Source = null;
            ImgLogoPreview.Visibility = Visibility.Collapsed;
            TxtLogoPreviewEmoji.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Checks the form and then adds or updates depending on _editingAccountId. A failure in
        /// the repository shows an error and leaves the panel open with the user's input intact.
        /// </summary>
        private void BtnSaveAccount_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtAccountName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("يرجى إدخال اسم الحساب", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedType = CmbAccountType.SelectedItem as ComboBoxItem;
            // Falls back to "Cash" when no type is selected or the item has no string Tag.
            string typeKey = selectedType?.Tag as string ?? "Cash";

            // The pattern also rejects a non-int SelectedValue, not only a missing selection.
            if (CmbCurrencies.SelectedValue is not int currencyId)
            {
                MessageBox.Show("يرجى اختيار العملة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses the current culture, and any text that does not parse is saved as 0
            // without a warning.
            if (!decimal.TryParse(TxtOpeningBalance.Text, out decimal openingBalance))
                openingBalance = 0;

            // Unlike brands, an empty account color is saved as null instead of a default. A value
            // without "#" gets one added, so "22C55E" is stored as "#22C55E".
            string colorHex = TxtColorHex.Text.Trim();
            if (string.IsNullOrWhiteSpace(colorHex)) colorHex = null;
            else if (!colorHex.StartsWith("#")) colorHex = "#" + colorHex;

            try
            {
                if (_editingAccountId.HasValue)
                {
                    _repo.UpdateAccount(_editingAccountId.Value, name, typeKey, currencyId, openingBalance, TxtNotes.Text, colorHex, _selectedLogoPath);
                    MessageBox.Show("تم تحديث بيانات الحساب بنجاح", "تم التعديل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _repo.AddAccount(name, typeKey, currencyId, openingBalance, TxtNotes.Text, colorHex, _selectedLogoPath);
                    MessageBox.Show("تم إضافة الحساب المالي بنجاح", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The panel closes and the data reloads only after a successful save, so the grid
                // shows the stored record.
                AddAccountModal.Visibility = Visibility.Collapsed;
                LoadAccountsData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء حفظ الحساب: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for Yes/No confirmation, then calls DeleteAccountCascade, which by its name also
        /// removes the account's transactions and transfers. The grid reloads before the success
        /// message is shown.
        /// </summary>
        private void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is FinancialAccount acc)
            {
                var result = MessageBox.Show(
                    "⚠️ تحذير هام جداً:\n\nهل أنت تأكد من حذف حساب (" + acc.AccountName + ") وكافة العمليات والتحويلات المالية المسجلة عليه بالكامل من الجذور؟\n\nلن تتمكن من التراجع عن هذه العملية!",
                    "تأكيد الحذف الجذري للحساب",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        _repo.DeleteAccountCascade(acc.AccountId);
                        LoadAccountsData();
                        MessageBox.Show("تم حذف حساب (" + acc.AccountName + ") وجميع معملاته المسجلة من الجذور بنجاح.", "تم الحذف الجذري", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("حدث خطأ أثناء الحذف الجذري: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Always opens the catalogue panel in add mode with a freshly loaded list.
        /// </summary>
        private void BtnOpenManageBrandsModal_Click(object sender, RoutedEventArgs e)
        {
            ResetBrandForm();
            LoadManageBrandsList();
            ManageBrandsModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseManageBrandsModal_Click(object sender, RoutedEventArgs e)
        {
            ManageBrandsModal.Visibility = Visibility.Collapsed;
            // Rebuilds the account panel's brand picker so brands added, edited or deleted in the
            // catalogue show up there. This also resets its selection to the placeholder.
            LoadBankBrandsCombo();
        }

        /// <summary>
        /// Load errors leave the list as it was.
        /// </summary>
        private void LoadManageBrandsList()
        {
            try
            {
                var brands = _repo.GetBankBrands();
                IcBankBrandsList.ItemsSource = brands;
            }
            catch { }
        }

        /// <summary>
        /// Returns the brand form to add mode. Setting the color text fires
        /// TxtBrandColorHex_TextChanged, so the preview shows the default blue.
        /// </summary>
        private void ResetBrandForm()
        {
            _editingBrandId = null;
            _selectedBrandLogoPath = null;
            TxtBrandFormTitle.Text = "إضافة هويّة بنك / محفظة جديدة ➕";
            TxtBrandName.Clear();
            TxtBrandColorHex.Text = "#3B82F6";
            CmbBrandAccountType.SelectedIndex = 0;
            BtnSaveBrand.Content = "حفظ في الدليل";
        }

        /// <summary>
        /// Same preview rules as TxtColorHex_TextChanged, applied to the brand form.
        /// </summary>
        private void TxtBrandColorHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            string hex = TxtBrandColorHex.Text.Trim();
            if (string.IsNullOrWhiteSpace(hex))
            {
                BrandColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
                return;
            }

            try
            {
                if (!hex.StartsWith("#")) hex = "#" + hex;
                Color c = (Color)ColorConverter.ConvertFromString(hex);
                BrandColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(c);
            }
            catch
            {
                BrandColorPreviewBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
        }

        /// <summary>
        /// Copies the picked image as in BtnSelectLogo_Click, but with a "brand_" prefix. The form
        /// has no image preview, so a message box confirms the choice.
        /// </summary>
        private void BtnSelectBrandLogo_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "اختر صورة شعار البنك أو المحفظة",
                Filter = "صور الشعار (*.png;*.jpg;*.jpeg;*.svg;*.ico;*.webp)|*.png;*.jpg;*.jpeg;*.svg;*.ico;*.webp|كافة الملفات (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    string sourcePath = openFileDialog.FileName;
                    string appFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccountLogos");
                    if (!System.IO.Directory.Exists(appFolder))
                    {
                        System.IO.Directory.CreateDirectory(appFolder);
                    }

                    string ext = System.IO.Path.GetExtension(sourcePath);
                    string uniqueName = $"brand_{Guid.NewGuid():N}{ext}";
                    string targetPath = System.IO.Path.Combine(appFolder, uniqueName);

                    System.IO.File.Copy(sourcePath, targetPath, true);
                    _selectedBrandLogoPath = targetPath;

                    MessageBox.Show("تم تعيين شعار البنك بنجاح!", "تم الاختيار", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("تعذر حفظ صورة الشعار: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Loads a catalogue row into the brand form and switches it to update mode. The logo path
        /// is kept, so saving without picking a new image keeps it.
        /// </summary>
        private void BtnEditBrand_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BankBrand brand)
            {
                _editingBrandId = brand.BrandId;
                _selectedBrandLogoPath = brand.LogoPath;
                TxtBrandFormTitle.Text = "تعديل هويّة: " + brand.BrandName + " ✏️";
                TxtBrandName.Text = brand.BrandName;
                TxtBrandColorHex.Text = brand.ColorHex;
                BtnSaveBrand.Content = "تحديث بيانات الهويّة";

                foreach (ComboBoxItem item in CmbBrandAccountType.Items)
                {
                    // If no item's Tag matches the brand's type, the type selection stays as it
                    // was.
                    if (item.Tag is string tag && tag == brand.AccountType)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void BtnDeleteBrand_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BankBrand brand)
            {
                // Brands flagged IsSystem are refused before any confirmation is shown.
                if (brand.IsSystem)
                {
                    MessageBox.Show("لا يمكن حذف هويات البنوك الأساسية الخاصة بالنظام.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = MessageBox.Show("هل أنت تأكد من حذف هويّة (" + brand.BrandName + ") من الدليل؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Only the catalogue list reloads here. The account panel's picker picks up
                    // the change when this panel closes.
                    _repo.DeleteBankBrand(brand.BrandId);
                    LoadManageBrandsList();
                }
            }
        }

        /// <summary>
        /// Adds or updates a brand depending on _editingBrandId, then resets the form. A failed
        /// save leaves the form as entered.
        /// </summary>
        private void BtnSaveBrand_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtBrandName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("يرجى إدخال اسم البنك أو المحفظة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedType = CmbBrandAccountType.SelectedItem as ComboBoxItem;
            // Falls back to "Bank" when no type item or Tag exists; the Tag is converted with
            // ToString.
            string typeKey = (selectedType != null && selectedType.Tag != null) ? selectedType.Tag.ToString() : "Bank";

            string colorHex = TxtBrandColorHex.Text.Trim();
            // An empty brand color becomes "#3B82F6", the same blue the preview shows for empty
            // text, and a missing "#" is added.
            if (string.IsNullOrWhiteSpace(colorHex)) colorHex = "#3B82F6";
            else if (!colorHex.StartsWith("#")) colorHex = "#" + colorHex;

            try
            {
                if (_editingBrandId.HasValue)
                {
                    _repo.UpdateBankBrand(_editingBrandId.Value, name, typeKey, colorHex, _selectedBrandLogoPath);
                    MessageBox.Show("تم تحديث بيانات هويّة البنك بنجاح!", "تم التحديث", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _repo.AddBankBrand(name, typeKey, colorHex, _selectedBrandLogoPath);
                    MessageBox.Show("تم إضافة هويّة البنك في الدليل بنجاح!", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                ResetBrandForm();
                LoadManageBrandsList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء حفظ الهويّة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
