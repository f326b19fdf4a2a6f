using System.Windows.Controls;
using Ralvelia.ViewModels;

namespace Ralvelia.Views.Auths;

public partial class ForgotPasswordPage : UserControl
{
    public ForgotPasswordPage(ForgotPasswordVM viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
