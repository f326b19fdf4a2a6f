/*
 * Disposes the TaiQuanPaymentDialogVM in DataContext when this control unloads, tying the view
 * model's lifetime to the dialog's.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class TaiQuanPaymentDialog : UserControl
{
    public TaiQuanPaymentDialog()
    {
        InitializeComponent();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TaiQuanPaymentDialogVM vm)
        {
            vm.Dispose();
        }
    }
}
