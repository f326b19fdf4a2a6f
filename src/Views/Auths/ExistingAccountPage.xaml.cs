using System.Windows.Controls;
using Ralvelia.ViewModels.AuthViewModels;

namespace Ralvelia.Views.Auths;

public partial class ExistingAccountPage : UserControl
{
    public ExistingAccountPage(ExistingAccountVM viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
