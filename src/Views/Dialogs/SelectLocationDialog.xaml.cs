/*
 * Forwards clicks to SelectLocationDialogVM. The manual-address option runs
 * UseManualAddressCommand. A suggested address runs SelectSuggestedAddressCommand with the
 * AddressPoi stored in the clicked element's Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Models;

namespace Ralvelia.Views.Dialogs;

public partial class SelectLocationDialog : UserControl
{
    private SelectLocationDialogVM ViewModel => DataContext as SelectLocationDialogVM;

    public SelectLocationDialog()
    {
        InitializeComponent();
    }

    private void ManualAddress_Click(object sender, MouseButtonEventArgs e)
    {
        // Nothing runs if DataContext isn't a SelectLocationDialogVM.
        ViewModel?.UseManualAddressCommand.Execute(null);
    }

    private void SuggestedAddress_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is AddressPoi address)
        {
            ViewModel?.SelectSuggestedAddressCommand.Execute(address);
        }
    }
}
