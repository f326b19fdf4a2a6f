/*
 * Toggles a promo dish by passing the PromoDishItem from the clicked element's Tag to
 * ToggleDishCommand. The click does nothing when the Tag holds something else or the DataContext
 * isn't a SelectPromoDialogVM.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class SelectPromoDialog : UserControl
{
    private SelectPromoDialogVM ViewModel => DataContext as SelectPromoDialogVM;

    public SelectPromoDialog()
    {
        InitializeComponent();
    }

    private void PromoDish_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is PromoDishItem item)
        {
            ViewModel?.ToggleDishCommand.Execute(item);
        }
    }
}
