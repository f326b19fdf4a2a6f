using System.Windows;
using System.Windows.Controls;
using Ralvelia.ViewModels;

namespace Ralvelia.Views.Auths;

public partial class ResetPasswordPage : UserControl
{
    private readonly ResetPasswordVM _viewModel;

    public ResetPasswordPage(ResetPasswordVM viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void NewPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.NewPassword = NewPasswordInput.Password;
    }

    private void ConfirmPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.ConfirmPassword = ConfirmPasswordInput.Password;
    }
}
