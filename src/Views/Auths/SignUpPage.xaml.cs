using System.Windows;
using System.Windows.Controls;
using Ralvelia.ViewModels;

namespace Ralvelia.Views.Auths;

public partial class SignUpPage : UserControl
{
    private readonly SignUpVM _viewModel;

    public SignUpPage(SignUpVM viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordInput.Password;
    }
}
