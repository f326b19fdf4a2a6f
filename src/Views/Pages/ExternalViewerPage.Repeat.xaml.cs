/*
 * Creates its view-model from the two injected services while constructing, and binds it as the
 * data context, so bindings resolve from the start.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ExternalViewerPage : UserControl
{
    private readonly ExternalViewerPageVM _viewModel;

    public ExternalViewerPage(IDineInService dineInService, INavigationService navigation)
    {
        InitializeComponent();
        _viewModel = new ExternalViewerPageVM(dineInService, navigation);
        DataContext = _viewModel;
    }

    ~ExternalViewerPage()
    {
        // The view-model is null here if InitializeComponent threw before it was assigned.
        _viewModel?.Dispose();
    }
}
