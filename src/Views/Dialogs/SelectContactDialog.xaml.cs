/*
 * Connects the contact list to SelectContactDialogVM. A contact click passes the ContactBook from
 * the element's Tag to SelectContactCommand. Scrolling near the bottom runs LoadMoreCommand. The
 * view model's ScrollToTopRequested event scrolls the list back to the top, and that subscription
 * is moved whenever DataContext changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.Models;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class SelectContactDialog : UserControl
{
    private Ralvelia.ViewModels.DialogViewModels.SelectContactDialogVM ViewModel =>
        DataContext as Ralvelia.ViewModels.DialogViewModels.SelectContactDialogVM;

    public SelectContactDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The handler is removed from the old view model before it is added to the new one, so a
    /// replaced view model can no longer scroll this control.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is Ralvelia.ViewModels.DialogViewModels.SelectContactDialogVM oldVM)
            oldVM.ScrollToTopRequested -= ScrollToTop;

        if (e.NewValue is Ralvelia.ViewModels.DialogViewModels.SelectContactDialogVM newVM)
            newVM.ScrollToTopRequested += ScrollToTop;
    }

    private void ScrollToTop()
    {
        // Scrolling is queued on the dispatcher, so it runs after work already waiting on the UI
        // thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ContactScrollViewer.ScrollToTop();
        }));
    }

    private void Contact_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.Tag is ContactBook contact)
        {
            ViewModel?.SelectContactCommand.Execute(contact);
        }
    }

    // Detect scrolling to load more
    private void ContactScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll)
            return;

        // Loading starts within 80 units of the bottom. For example, extent 1000 minus offset 500
        // minus viewport 430 leaves 70, which is under 80, so more contacts load.
        if (scroll.ExtentHeight - scroll.VerticalOffset - scroll.ViewportHeight < 80)
        {
            // Near bottom -> load more
            if (scroll.ExtentHeight > scroll.ViewportHeight)
                ViewModel?.LoadMoreCommand.Execute(null);
        }
    }
}
