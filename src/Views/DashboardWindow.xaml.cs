using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views;

public partial class DashboardWindow : Window
{
    private readonly TrayIconService _trayService;

    public DashboardWindow(
        INavigationService navigationService,
        NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Logos/jalnoro-app.ico"));

        var pageHostNavi = naviPageServiceFactory.CreateForHost(PageHost);
        var viewModel = new DashboardViewModel(
            pageHostNavi,
            navigationService,
            naviPageServiceFactory);
        DataContext = viewModel;

        // Get TrayIconService from DI
        _trayService = App.ServiceProvider.GetService<TrayIconService>()!;

        // Handle window closing to minimize to tray instead of closing
        Closing += OnWindowClosing;

        // Handle double-tap on active tab to reset that tab
        BottomTabControl.PreviewMouseLeftButtonDown += BottomTabControl_PreviewMouseLeftButtonDown;

        // Chặn mouse click event xuyên qua Dialog overlay
        HeaderBar.PreviewMouseDown += HeaderBar_PreviewMouseDown;
    }

    private void HeaderBar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Nếu bất kỳ DialogHost nào trên cây trực quan của cửa sổ đang mở,
        // chặn hoàn toàn sự kiện chuột trên thanh header
        var dialogHosts = FindVisualChildren<MaterialDesignThemes.Wpf.DialogHost>(this);
        if (dialogHosts.Any(d => d.IsOpen))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Depth-first walk that yields matches lazily, so Any stops at the first open DialogHost.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Preview runs before the TabControl changes selection, so IsSelected still reflects the tab
    /// that was active before this click.
    /// </summary>
    private void BottomTabControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Find the TabItem that was clicked
        var source = e.OriginalSource as DependencyObject;
        // The click source is usually a child element inside the header, so walk up the visual
        // tree to its TabItem.
        while (source is not null and not TabItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        
        if (source is TabItem tabItem && tabItem.IsSelected)
        {
            // This is a re-tap on an already selected tab
            if (DataContext is DashboardViewModel viewModel)
            {
                var index = BottomTabControl.Items.IndexOf(tabItem);
                viewModel.HandleTabReTap(index);
            }
        }
    }

    /// <summary>
    /// Closing the main window while not exiting only hides it to the tray; a real close also stops
    /// polling and clears the static bridge handlers so they no longer refer to this window.
    /// </summary>
    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        var isMainWindow = Application.Current.MainWindow == this;
        
        // Chỉ cho đóng thật khi tray đang ở chế độ application exit
        // HOẶC đây không phải là MainWindow. Mọi cú đóng khác đi về tray.
        if ((_trayService?.IsExiting() == true) || !isMainWindow)
        {
            // Dừng tiến trình quét nền ngầm (polling)
            (DataContext as DashboardViewModel)?.StopBackgroundPolling();
            
            // Cleanup bridge handlers
            OrderEditFromDetailBridge.HandlerAsync = null;
            OrderEditFromDetailBridge.NavigateToDonHangMoiTab = null;
            OrderEditFromDetailBridge.ReOrderSuccessHandlerAsync = null;
            return;
        }
        
        // Cancelling keeps the window and its view model alive for when it is shown again from the
        // tray.
        e.Cancel = true;
        _trayService?.HideToTray();
    }
}
