/*
 * Code-behind for the discount tab: two click handlers pass a mode string, "fixed" or
 * "percentage", to the page view model's SetDiscountModeCommand.
 */
using Ralvelia.ViewModels.PageViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class DiscountTabContent : UserControl
{
    /// <summary>
    /// Null when the DataContext is not a TaiQuanPageVM, in which case the clicks do nothing.
    /// </summary>
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public DiscountTabContent()
    {
        InitializeComponent();
    }

    private void DiscountMode_Fixed_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.SetDiscountModeCommand.Execute("fixed");
    }

    private void DiscountMode_Percentage_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.SetDiscountModeCommand.Execute("percentage");
    }
}
