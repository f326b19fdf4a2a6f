/*
 * Builds a page navigation service bound to a given content host; each CreateForHost call returns
 * a new PageNavigationService wrapping that host.
 */
using System;
using System.Windows.Controls;
using Ralvelia.Navigation;


namespace Ralvelia.DependencyInjection
{
    public class NaviPageServiceFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public NaviPageServiceFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IPageNavigationService CreateForHost(ContentControl Host)
        {
            return new Ralvelia.Navigation.PageNavigationService(Host);
        }
    }
}
