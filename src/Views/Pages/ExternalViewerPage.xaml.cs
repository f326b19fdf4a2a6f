/*
 * Builds ExternalViewerPageVM from the injected services and makes it the DataContext; the
 * finalizer disposes it.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;


namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Interaction logic for ExternalViewerPage.xaml
    /// </summary>
    public partial class ExternalViewerPage : UserControl
    {
        private ExternalViewerPageVM _viewModel;

        public ExternalViewerPage(IDineInService dineInService, INavigationService navigation)
        {
            InitializeComponent();
            _viewModel = new ExternalViewerPageVM(dineInService, navigation);
            DataContext = _viewModel;
        }

        ~ExternalViewerPage()
        {
            // Disposal waits for garbage-collector finalization; the ?. covers a constructor that
            // threw before assignment.
            _viewModel?.Dispose();
        }
    }
}
