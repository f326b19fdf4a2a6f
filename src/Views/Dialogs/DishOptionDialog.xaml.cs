/*
 * Turns clicks on option items into commands on a `DishOptionDialogVM`, passing the clicked
 * element's `Tag` as a `RestoOptionGroupItem`. If the `DataContext` is not that view model, or the
 * `Tag` is not an item, nothing happens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.Models;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class DishOptionDialog : UserControl
{
    /// <summary>
    /// Null whenever the `DataContext` is not a `DishOptionDialogVM`, which turns the handlers
    /// below into no-ops.
    /// </summary>
    private DishOptionDialogVM? ViewModel => DataContext as DishOptionDialogVM;

    public DishOptionDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Toggle leaves the mouse event unhandled, so it keeps routing upward.
    /// </summary>
    private void OptionItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is RestoOptionGroupItem item)
            ViewModel?.ToggleOptionItemCommand.Execute(item);
    }

    private void IncreaseOptionQty_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not RestoOptionGroupItem item)
            return;
        ViewModel?.IncreaseOptionItemQtyCommand.Execute(item);
        // Marked handled so the routed Click stops bubbling to ancestor elements.
        e.Handled = true;
    }

    private void DecreaseOptionQty_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not RestoOptionGroupItem item)
            return;
        ViewModel?.DecreaseOptionItemQtyCommand.Execute(item);
        e.Handled = true;
    }

    private void EditToppingPrice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not RestoOptionGroupItem item)
            return;
        // Marked handled for the same reason as the quantity buttons.
        ViewModel?.OpenEditToppingPriceCommand.Execute(item);
        e.Handled = true;
    }
}
