/*
 * Shows the Tại Quán order-list view, bound to a TaiQuanPageVM that InitializeWithViewModel sets
 * as DataContext and also uses to build the header toolbar. Data loads through the VM when the
 * control is loaded, and again through LoadDineInOrdersCommand when navigation passes true.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

public partial class TaiQuanSubAccountListPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    /// <summary>
    /// This is null until InitializeWithViewModel sets DataContext, and while it is null both load
    /// paths below do nothing.
    /// </summary>
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public bool ShowHeader => true;
    public string? HeaderTitle => "Tại Quán";
    public UIElement? CustomHeaderContent { get; private set; }
    public bool ShowBackButton => false;
    public bool CanGoBack => false;
    public bool ShowBottomTab => true;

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
        // Only a boxed true starts the reload; null, false or any non-bool parameter is ignored.
        if (parameter is bool shouldLoad && shouldLoad)
        {
            ViewModel?.LoadDineInOrdersCommand.Execute(null);
        }
    }

    private async void TaiQuanSubAccountListPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.LoadDataAsync();
        }
    }
}
