using System.Windows.Controls;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.AuthViewModels;

namespace Ralvelia.Views.Auths;

public partial class ConfirmIdentityPage : UserControl, INavigatablePage<ConfirmIdentityParameter>
{
    private readonly ConfirmIdentityVM _viewModel;

    public ConfirmIdentityPage(ConfirmIdentityVM viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    public void OnNavigatedTo(ConfirmIdentityParameter parameter)
    {
        _viewModel.Initialize(parameter?.Email ?? string.Empty);
    }
}
