/*
 * Forwards a table card click to TableMapClickCommand with the TableMapItem held in the clicked
 * element's Tag. Nothing happens when the Tag holds another type or DataContext is not
 * TaiQuanPageVM.
 */
using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralvelia.Views.Components.TaiQuan;

/// <summary>
/// List Tables của TaiQuanPage. DataContext = TaiQuanPageVM tự thừa kế
/// từ parent UserControl.
/// </summary>
public partial class SoDoBanContent : UserControl
{
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public SoDoBanContent()
    {
        InitializeComponent();
    }

    private void TableMapCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.Tag is not TableMapItem tableMap) return;
        ViewModel?.TableMapClickCommand.Execute(tableMap);
    }
}
