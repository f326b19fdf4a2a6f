/*
 * Shows a TaiQuanPageVM list inside the TaiQuan host, with a header toolbar built by
 * TaiQuanHeaderContentFactory. Data loads when the control raises Loaded. Navigating here with a
 * parameter of true also runs LoadDineInOrdersCommand.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using Ralvelia.Animations;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

/// <summary>
/// TaiQuanSubAccountListPage - Đơn Bếp Sub-account (list) …
/// </summary>
public partial class TaiQuanSubAccountListPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Tại Quán";
    public UIElement? CustomHeaderContent { get; private set; }
    public bool ShowBackButton => false;
    public bool CanGoBack => false;
    public bool ShowBottomTab => true;

    /// <summary>
    /// Null until InitializeWithViewModel sets DataContext, so both load paths do nothing before
    /// that call.
    /// </summary>
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public TaiQuanSubAccountListPage()
    {
        InitializeComponent();
        Loaded += TaiQuanSubAccountListPage_Loaded;
    }

    public void InitializeWithViewModel(TaiQuanPageVM viewModel)
    {
        DataContext = viewModel;
        CustomHeaderContent = TaiQuanHeaderContentFactory.CreateTaiQuanHeaderToolbar(viewModel);
    }

    public void OnNavigatedTo(object? parameter)
    {
        // Only a boxed true triggers a refresh; null, false and any other value skip it.
        bool refresh = parameter is true;
        if (refresh)
            ViewModel?.LoadDineInOrdersCommand.Execute(null);
    }

    private async void TaiQuanSubAccountListPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
            await ViewModel.LoadDataAsync();
    }
}
