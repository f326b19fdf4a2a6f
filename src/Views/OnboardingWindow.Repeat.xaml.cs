using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Ralvelia.Views;

public partial class OnboardingWindow : Window
{
    public OnboardingWindow(NaviPageServiceFactory naviPageServiceFactory, INavigationService navigationService)
    {
        InitializeComponent();

        this.Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Logos/jalnoro-app.ico"));

        // PageHost exists only after InitializeComponent, so page navigation for this window is
        // created here, after that call.
        var pageNav = naviPageServiceFactory.CreateForHost(PageHost);
        DataContext = new OnboardingVM(pageNav, navigationService);
    }
}
