/*
 * Turns mouse clicks in the dialog into commands on its GopDonDialogVM. Clicking an order row
 * toggles that order's selection, and clicking a service filter entry toggles that filter.
 * Clicking the overlay applies the service filter. Each handler reads the item from the clicked
 * element's DataContext and ignores the click when the types don't match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class GopDonDialog : UserControl
{
    public GopDonDialog()
    {
        InitializeComponent();
    }

    private void OrderItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is GopDonOrderItem item &&
            DataContext is GopDonDialogVM vm)
        {
            vm.ToggleOrderSelectionCommand.Execute(item);
        }
    }

    private void FilterOverlay_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is GopDonDialogVM vm)
            vm.ApplyServiceFilterCommand.Execute(null);
    }

    private void FilterContent_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from routing further up, so a click inside the filter
        // content isn't also treated as a click on an outer element.
        e.Handled = true;
    }

    private void FilterItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is ServiceFilterItem item &&
            DataContext is GopDonDialogVM vm)
        {
            vm.ToggleServiceFilterCommand.Execute(item);
        }
    }
}
