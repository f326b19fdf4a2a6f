/*
 * Code-behind for the order list: clicking an order card reads the MerchantOrder from the card's
 * Tag and passes it to the page view model's NavigateToDetailCommand.
 */
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class DonTaiQuanListContent : UserControl
{
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public DonTaiQuanListContent()
    {
        InitializeComponent();
    }

    private void OrderCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on elements whose Tag is not a MerchantOrder, or with no TaiQuanPageVM as
        // DataContext, are ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not MerchantOrder order) return;
        ViewModel?.NavigateToDetailCommand.Execute(order);
    }
}
