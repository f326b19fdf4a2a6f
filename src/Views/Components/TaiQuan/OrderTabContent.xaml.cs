/*
 * Runs the order tab: a searchable service combo box, quantity input checks, and the promo banner.
 * A text box named ServiceSearchBox lives in the combo's template. Opening the dropdown clears it
 * and the filter and focuses it shortly after. While open, letters, digits and typed text are
 * pushed into it. Each text change rebuilds a filter on the combo's default collection view, and
 * closing removes the filter. Quantity text is checked per keystroke and committed to the view
 * model when the box loses focus.
 */
using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ralvelia.Views.Components.TaiQuan;

/// <summary>
/// PromoBanner và ServiceSelectorComboBox.
/// </summary>
public partial class OrderTabContent : UserControl
{
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public OrderTabContent()
    {
        InitializeComponent();

        ServiceSelectorComboBox.DropDownOpened += (s, e) =>
        {
            var searchBox = GetServiceSearchBox();
            if (searchBox is not null)
            {
                searchBox.Text = string.Empty;
            }

            // The explicit reset also clears the view when the template box cannot be found.
            ApplyServiceFilter(string.Empty);

            // A one-shot timer moves focus 80 ms later instead of inside the open event itself.
            var focusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            focusTimer.Tick += (t, _) =>
            {
                ((DispatcherTimer)t!).Stop();
                FocusSearchBox();
            };
            focusTimer.Start();
        };

        ServiceSelectorComboBox.DropDownClosed += (s, e) =>
        {
            ApplyServiceFilter(string.Empty);
        };

        ServiceSelectorComboBox.PreviewKeyDown += (s, e) =>
        {
            // When the dropdown is closed, keys keep the combo box's normal behaviour.
            if (!ServiceSelectorComboBox.IsDropDownOpen)
            {
                return;
            }

            var searchBox = GetServiceSearchBox();
            if (searchBox is null)
            {
                return;
            }

            // Once the box has focus, keys reach it directly.
            if (ReferenceEquals(Keyboard.FocusedElement, searchBox))
            {
                return;
            }

            // Tự đẩy focus vào ô tìm khi user bấm phím chữ/số.
            if ((e.Key >= Key.A && e.Key <= Key.Z) ||
                (e.Key >= Key.D0 && e.Key <= Key.D9) ||
                e.Key == Key.Back ||
                e.Key == Key.Space)
            {
                FocusSearchBox();
            }
        };

        // The typed text is inserted at the caret by hand and the event is marked handled, so the
        // first character is kept. Example: text "ab", caret 2, typing "c" gives "abc" with the
        // caret at 3.
        ServiceSelectorComboBox.PreviewTextInput += (s, e) =>
        {
            if (!ServiceSelectorComboBox.IsDropDownOpen)
            {
                return;
            }

            var searchBox = GetServiceSearchBox();
            if (searchBox is null || ReferenceEquals(Keyboard.FocusedElement, searchBox))
            {
                return;
            }

            FocusSearchBox();
            var caret = searchBox.CaretIndex;
            searchBox.Text = searchBox.Text.Insert(caret, e.Text);
            searchBox.CaretIndex = caret + e.Text.Length;
            e.Handled = true;
        };
    }

    private void FocusSearchBox()
    {
        var searchBox = GetServiceSearchBox();
        if (searchBox is null)
        {
            return;
        }

        searchBox.Focus();
        Keyboard.Focus(searchBox);
    }

    private TextBox? GetServiceSearchBox()
    {
        // Returns null until the combo box's template has been applied.
        return ServiceSelectorComboBox.Template?.FindName("ServiceSearchBox", ServiceSelectorComboBox) as TextBox;
    }

    private void ApplyServiceFilter(string keyword)
    {
        // The default view is shared by every binding to the same collection, so the filter
        // affects them too.
        var view = CollectionViewSource.GetDefaultView(ServiceSelectorComboBox.ItemsSource);
        if (view is null)
        {
            return;
        }

        // Empty or whitespace-only keywords remove filtering.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            view.Filter = null;
            return;
        }

        // The selection is captured now, so the currently selected item is never filtered out.
        var selected = ServiceSelectorComboBox.SelectedItem;
        view.Filter = item =>
        {
            if (ReferenceEquals(item, selected))
            {
                return true;
            }

            // Reads a property literally named "name" by reflection. Items without it get an empty
            // name, so they are hidden unless selected.
            var name = item?.GetType().GetProperty("name")?.GetValue(item)?.ToString() ?? string.Empty;
            return name.Contains(keyword, StringComparison.OrdinalIgnoreCase);
        };
    }

    private void ServiceSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var keyword = (sender as TextBox)?.Text ?? string.Empty;
        ApplyServiceFilter(keyword);
    }

    private void ServiceSearchClear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var searchBox = GetServiceSearchBox();
        if (searchBox is not null)
        {
            searchBox.Text = string.Empty;
        }
    }

    private void QuantityInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var textBox = sender as TextBox;

        // This builds the text as it would be after input replaces the selection. Example: "12"
        // with "2" selected, typing "5" gives "15".
        var selectedText = textBox?.SelectedText ?? string.Empty;
        var currentText = textBox?.Text ?? string.Empty;
        var selectionStart = textBox?.SelectionStart ?? 0;
        var newText = currentText
            .Remove(selectionStart, selectedText.Length)
            .Insert(selectionStart, e.Text);

        // This accepts digits with at most one dot, including "", "." and "5.". Anything else is
        // rejected.
        if (!Regex.IsMatch(newText, @"^\d*\.?\d*$"))
        {
            e.Handled = true;
            return;
        }

        // Values above 9999999999 are blocked.
        if (double.TryParse(newText, out var numericValue) && numericValue > 9999999999d)
        {
            e.Handled = true;
        }
    }

    private void QuantityInput_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // The row's RestoOrderDish comes from the text box's DataContext and is passed as the
        // command argument.
        if (sender is TextBox textBox && textBox.DataContext is RestoOrderDish dish)
        {
            ViewModel?.ChangeCartItemQuantityCommand.Execute(dish);
        }
    }

    private void PromoBanner_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.ShowPromoDialogCommand.Execute(null);
    }
}
