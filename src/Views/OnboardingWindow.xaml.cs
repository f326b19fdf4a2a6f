using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Ralvelia.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow(NaviPageServiceFactory naviPageServiceFactory, INavigationService navigationService)
    {
        InitializeComponent();
        
        // Cấu hình Icon cửa sổ
        this.Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Logos/jalnoro-app.ico"));

        // The page service is built for this window's own PageHost, so onboarding pages navigate
        // inside it and not in another host.
        var viewModel = new OnboardingVM(naviPageServiceFactory.CreateForHost(PageHost), navigationService);
        this.DataContext = viewModel;
    }
}
