/*
 * Provides the screen for listing, filtering, adding, editing and deleting income and expense
 * categories, all through one FinanceRepository instance. LoadCategoriesData reads the type filter
 * combo, fetches the matching categories and fills the grid and the count; it runs on Loaded, on
 * filter changes and after each successful save or delete. One modal panel serves both add and
 * edit, and _editingCategoryId decides which repository call the save button makes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PersonalFinanceManager.Data;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Views
{
    /// <summary>
    /// Interaction logic for CategoriesView.xaml
    /// </summary>
    public partial class CategoriesView : UserControl
    {
        private readonly FinanceRepository _repo = new FinanceRepository();
        /// <summary>
        /// Null means the modal is adding a new category; a value is the id of the category being
        /// edited. It is set each time the modal opens and read by BtnSaveCategory_Click.
        /// </summary>
        private int? _editingCategoryId = null;

        public CategoriesView()
        {
            InitializeComponent();
            Loaded += (s, e) => LoadCategoriesData();
        }

        /// <summary>
        /// تحميل قائمة فئات النظام المالي بناءً على تصفية النوع (مصروف / دخل)
        /// </summary>
        public void LoadCategoriesData()
        {
            try
            {
                // The filter stays null when nothing is selected or the item text contains neither
                // word; the stats view passes the same null to fill its all-categories list.
                string? categoryTypeFilter = null;
                if (CmbFilterCategoryType.SelectedItem is ComboBoxItem catFilterType && catFilterType.Content != null)
                {
                    string content = catFilterType.Content.ToString() ?? "";
                    // The match is on the displayed Content text, not on a Tag, so item text
                    // containing "Expense" selects expense categories, then "Income" is tried.
                    if (content.Contains("Expense")) categoryTypeFilter = "Expense";
                    else if (content.Contains("Income")) categoryTypeFilter = "Income";
                }

                var cats = _repo.GetCategories(categoryTypeFilter);
                DgCategories.ItemsSource = cats;
                // The count reflects only the filtered list, so it changes with the type filter.
                TxtCategoryCountInfo.Text = $"إجمالي الفئات المعروضة: {cats.Count}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء تحميل الفئات: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbFilterCategoryType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML applies the initial selection, before the
            // view is loaded; the Loaded handler does the first load, so this guard skips that
            // early call.
            if (IsLoaded)
            {
                LoadCategoriesData();
            }
        }

        // -------------------------------------------------------------------------
        // نافذة الإضافة / التعديل للفئات
        // -------------------------------------------------------------------------

        private void BtnOpenAddCategoryModal_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the id sends the next save down the AddCategory path.
            _editingCategoryId = null;
            TxtCategoryModalTitle.Text = "إضافة فئة مالية جديدة 📁";
            TxtCategoryName.Clear();
            TxtCategoryIcon.Text = "📦";
            // Index 0 is the default type for a new category.
            CmbCategoryType.SelectedIndex = 0;
            AddCategoryModal.Visibility = Visibility.Visible;
        }

        private void BtnEditCategory_Click(object sender, RoutedEventArgs e)
        {
            // Each grid row button carries its Category as DataContext, which is how the row being
            // edited is identified.
            if (sender is Button btn && btn.DataContext is Category cat)
            {
                _editingCategoryId = cat.CategoryId;
                TxtCategoryModalTitle.Text = "تعديل بيانات فئة: " + cat.CategoryName + " ✏\uFE0F";
                TxtCategoryName.Text = cat.CategoryName;
                TxtCategoryIcon.Text = string.IsNullOrWhiteSpace(cat.Icon) ? "📦" : cat.Icon;

                // تحديد نوع الفئة في الـ ComboBox
                foreach (ComboBoxItem item in CmbCategoryType.Items)
                {
                    // Items are matched on their Tag against the stored CategoryType; if no Tag
                    // matches, the combo keeps whatever selection it already had.
                    if (item.Tag is string tag && tag == cat.CategoryType)
                    {
                        item.IsSelected = true;
                        break;
                    }
                }

                AddCategoryModal.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseAddCategoryModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the panel; fields and _editingCategoryId are reset when the modal
            // is next opened.
            AddCategoryModal.Visibility = Visibility.Collapsed;
        }

        private void PresetEmoji_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content != null)
            {
                // The clicked preset button's own content becomes the icon text.
                TxtCategoryIcon.Text = btn.Content.ToString();
            }
        }

        private void BtnSaveCategory_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtCategoryName.Text.Trim();
            // Trimming first means a name of only spaces is rejected here too.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("يرجى إدخال اسم الفئة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // تحديد نوع الفئة (مصروف / دخل)
            ComboBoxItem? selectedType = CmbCategoryType.SelectedItem as ComboBoxItem;
            // The Tag of the selected item is the stored type; with no selection or a non-string
            // Tag it falls back to "Expense".
            string catType = selectedType?.Tag as string ?? "Expense";

            string icon = TxtCategoryIcon.Text.Trim();
            // A blank icon is stored as the same default shown when the modal opens.
            if (string.IsNullOrWhiteSpace(icon)) icon = "📦";

            try
            {
                if (_editingCategoryId.HasValue)
                {
                    // تحديث فئة قائمة
                    _repo.UpdateCategory(_editingCategoryId.Value, name, catType, icon, 0);
                    MessageBox.Show($"تم تحديث بيانات الفئة ({name}) بنجاح", "تم التعديل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // إضافة فئة جديدة
                    _repo.AddCategory(name, catType, icon, 0);
                    MessageBox.Show($"تم إضافة الفئة المالية ({name}) بنجاح", "تم الحفظ", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // The modal closes and the list reloads only after the repository call succeeds;
                // on an exception the panel stays open with the user's input intact.
                AddCategoryModal.Visibility = Visibility.Collapsed;
                LoadCategoriesData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ أثناء حفظ الفئة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Category cat)
            {
                var result = MessageBox.Show($"هل أنت تأكد من حذف فئة ({cat.CategoryName})؟", "تأكيد حذف الفئة", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // DeleteCategory reports refusal through its return value and message rather
                    // than an exception, and that message is shown as a warning.
                    if (_repo.DeleteCategory(cat.CategoryId, out string resultMessage))
                    {
                        // The grid reloads before the confirmation so the deleted row is already
                        // gone when the message appears.
                        LoadCategoriesData();
                        MessageBox.Show($"تم حذف فئة ({cat.CategoryName}) بنجاح من قاعدة البيانات.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(resultMessage, "تعذر حذف الفئة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
    }
}
