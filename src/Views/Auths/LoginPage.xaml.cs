using System.Windows;
using System.Windows.Controls;
using Ralvelia.ViewModels;

namespace Ralvelia.Views.Auths;

public partial class LoginPage : UserControl
{
    private readonly LoginVM _viewModel;

    public LoginPage(LoginVM viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // A PasswordBox cannot bind its password, so the remembered one is put in by hand.
        PasswordInput.Password = viewModel.Password;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordInput.Password;
    }
}
