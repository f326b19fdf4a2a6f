/*
 * Prepares the onboarding window's page navigation. It first sets fade-slide transitions as the
 * defaults for forward and back moves, then builds the login page with its view model and shows it
 * as the first page.
 */
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.Navigation;
using Ralvelia.Views.Auths;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels
{
    public partial class OnboardingVM : ObservableObject
    {
        private readonly IPageNavigationService _navPage;
        private readonly INavigationService _navigation;

        public OnboardingVM(IPageNavigationService nav, INavigationService navigation)
        {
            _navPage = nav;
            _navigation = navigation;
            
            // Set default transitions for onboarding pages
            _navPage.SetDefaultTransition(
                TransitionType.FadeSlideLeft, 
                TransitionType.FadeSlideRight
            );
            
            // The transitions are set before this first navigation, so the login page already uses
            // them.
            var loginPage = new LoginPage(new LoginVM(_navigation, _navPage, null));
            _navPage.NavigateTo(loginPage, null);
        }
    }
}
