/*
 * Adds an opt-in search box to WPF ComboBoxes through an attached IsSearchable property. Turning
 * the property on hooks the box's Loaded, drop-down and mouse events. Loaded and each drop-down
 * opening look up a TextBox named PART_SearchTextBox in the control template and wire its typing
 * and key handlers. Typing hides item containers whose text lacks the search string, and opening
 * or closing the drop-down makes them visible again. Clicks on items are handled here directly, so
 * selection is done by this class rather than by the default item click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PersonalFinanceManager.Helpers
{
    public static class ComboBoxSearchHelper
    {
        /// <summary>
        /// Defaults to false. Changes go to OnIsSearchableChanged, which acts only when the target
        /// is a ComboBox and ignores other elements.
        /// </summary>
        public static readonly DependencyProperty IsSearchableProperty =
            DependencyProperty.RegisterAttached("IsSearchable", typeof(bool), typeof(ComboBoxSearchHelper),
                new PropertyMetadata(false, OnIsSearchableChanged));

        public static bool GetIsSearchable(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSearchableProperty);
        }

        public static void SetIsSearchable(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSearchableProperty, value);
        }

        /// <summary>
        /// Subscribes the four handlers when the new value is true and removes the same four when
        /// it is false, so setting the property back to false detaches the behaviour.
        /// </summary>
        private static void OnIsSearchableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ComboBox comboBox)
            {
                if ((bool)e.NewValue)
                {
                    comboBox.Loaded += ComboBox_Loaded;
                    comboBox.DropDownOpened += ComboBox_DropDownOpened;
                    comboBox.DropDownClosed += ComboBox_DropDownClosed;
                    comboBox.PreviewMouseLeftButtonDown += ComboBox_PreviewMouseLeftButtonDown; 
                }
                else
                {
                    comboBox.Loaded -= ComboBox_Loaded;
                    comboBox.DropDownOpened -= ComboBox_DropDownOpened;
                    comboBox.DropDownClosed -= ComboBox_DropDownClosed;
                    comboBox.PreviewMouseLeftButtonDown -= ComboBox_PreviewMouseLeftButtonDown; 
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element, stopping at the ComboBox itself, to
        /// find the enclosing ComboBoxItem. Clicks on anything else in the open drop-down, such as
        /// the search box, are left to normal handling.
        /// </summary>
        private static void ComboBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.IsDropDownOpen)
            {
                var current = e.OriginalSource as DependencyObject;
                while (current != null && current != comboBox)
                {
                    if (current is ComboBoxItem item)
                    {
                        // Maps the container back to its bound data object. When the generator
                        // returns UnsetValue or null, the item's Content, or the container itself,
                        // becomes the selection instead.
                        var itemData = comboBox.ItemContainerGenerator.ItemFromContainer(item);
                        if (itemData != DependencyProperty.UnsetValue && itemData != null)
                        {
                            comboBox.SelectedItem = itemData;
                        }
                        else
                        {
                            comboBox.SelectedItem = item.Content ?? item;
                        }
                        comboBox.IsDropDownOpen = false;
                        // Marking the event handled stops the default ComboBoxItem click
                        // processing from running after this selection.
                        e.Handled = true;
                        break;
                    }
                    current = VisualTreeHelper.GetParent(current);
                }
            }
        }

        private static void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Forces the template to be built so that FindName can locate the search box even
                // before the control has rendered its parts.
                comboBox.ApplyTemplate();
                AttachSearchBox(comboBox);
            }
        }

        private static void AttachSearchBox(ComboBox comboBox)
        {
            // Nothing happens when the template has no TextBox with this name. Each handler is
            // removed before it is added, so calling this on Loaded and again on every opening
            // leaves one subscription per event.
            if (comboBox.Template.FindName("PART_SearchTextBox", comboBox) is TextBox searchTextBox)
            {
                searchTextBox.TextChanged -= SearchTextBox_TextChanged;
                searchTextBox.TextChanged += SearchTextBox_TextChanged;

                searchTextBox.PreviewKeyDown -= SearchTextBox_PreviewKeyDown;
                searchTextBox.PreviewKeyDown += SearchTextBox_PreviewKeyDown;
            }
        }

        private static void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                AttachSearchBox(comboBox);
                if (comboBox.Template.FindName("PART_SearchTextBox", comboBox) is TextBox searchTextBox)
                {
                    // Starts each opening with an empty search and every generated item visible.
                    searchTextBox.Text = "";
                    ResetFilter(comboBox);

                    // Focus is queued on the dispatcher at Input priority instead of being set at
                    // once, so it runs after the current opening work has finished.
                    comboBox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        searchTextBox.Focus();
                        System.Windows.Input.Keyboard.Focus(searchTextBox);
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Restores all items on close so that items hidden by a search do not stay collapsed.
        /// </summary>
        private static void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                ResetFilter(comboBox);
            }
        }

        /// <summary>
        /// Up and Down move focus from the search box back to the ComboBox so the arrow keys move
        /// through the list, and Enter closes the drop-down. Both are marked handled so the TextBox
        /// does not also process them. This needs the TextBox's TemplatedParent to be the ComboBox.
        /// </summary>
        private static void SearchTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is TextBox tb && tb.TemplatedParent is ComboBox combo)
            {
                if (e.Key == System.Windows.Input.Key.Down || e.Key == System.Windows.Input.Key.Up)
                {
                    combo.Focus();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter)
                {
                    combo.IsDropDownOpen = false;
                    e.Handled = true;
                }
            }
        }

        private static void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox searchTextBox && searchTextBox.TemplatedParent is ComboBox comboBox)
            {
                string searchText = searchTextBox.Text?.Trim() ?? "";
                FilterComboBoxItems(comboBox, searchText);
            }
        }

        /// <summary>
        /// Only items whose containers already exist are changed; items without a generated
        /// container are skipped. Matching is a case-insensitive substring test on GetItemText, so
        /// "cash" matches "Petty Cash" but not "Bank". An empty or all-whitespace search makes
        /// every generated container visible.
        /// </summary>
        private static void FilterComboBoxItems(ComboBox comboBox, string searchText)
        {
            searchText = searchText?.Trim() ?? "";
            foreach (var item in comboBox.Items)
            {
                if (comboBox.ItemContainerGenerator.ContainerFromItem(item) is UIElement container)
                {
                    if (string.IsNullOrEmpty(searchText))
                    {
                        container.Visibility = Visibility.Visible;
                        continue;
                    }

                    string itemText = GetItemText(item, comboBox.DisplayMemberPath);
                    bool matches = itemText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                    container.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        private static void ResetFilter(ComboBox comboBox)
        {
            foreach (var item in comboBox.Items)
            {
                if (comboBox.ItemContainerGenerator.ContainerFromItem(item) is UIElement container)
                {
                    container.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Picks display text in a fixed order: an empty string for null, a ComboBoxItem's Content,
        /// the property named by DisplayMemberPath, the first existing property among the candidate
        /// names below, and finally ToString. DisplayMemberPath is looked up as a single public
        /// property name.
        /// </summary>
        public static string GetItemText(object item, string displayMemberPath)
        {
            if (item == null) return "";

            if (item is ComboBoxItem comboBoxItem)
            {
                return comboBoxItem.Content?.ToString() ?? "";
            }

            if (!string.IsNullOrEmpty(displayMemberPath))
            {
                var prop = item.GetType().GetProperty(displayMemberPath);
                if (prop != null)
                {
                    object? val = prop.GetValue(item, null);
                    if (val != null) return val.ToString() ?? "";
                }
            }

            Type type = item.GetType();
            // The first candidate that exists wins even if its value is null, and in that case the
            // method falls through to ToString rather than trying the next name. For a BankBrand
            // with no DisplayMemberPath, Name and DisplayTitle are absent, so DisplayText supplies
            // BrandName.
            var nameProp = type.GetProperty("Name") ?? type.GetProperty("DisplayTitle") ?? type.GetProperty("DisplayText") ??
                           type.GetProperty("AccountName") ?? type.GetProperty("CategoryName") ?? type.GetProperty("Code");

            if (nameProp != null)
            {
                object? val = nameProp.GetValue(item, null);
                if (val != null) return val.ToString() ?? "";
            }

            return item.ToString() ?? "";
        }
    }
}
