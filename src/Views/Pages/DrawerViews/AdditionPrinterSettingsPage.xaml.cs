/*
 * Code-behind for a second printer settings page built the same way. The injected view model is
 * set as DataContext, and its connectors load when the page loads. Clicked Bluetooth or USB cards
 * hand their bound item to the view model's select commands. Header and bottom-tab settings are
 * constants.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Pages.DrawerViews
{
    public partial class AdditionPrinterSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        // Header
        public bool ShowHeader => true;
        public string HeaderTitle => "Cài đặt máy in đơn thêm";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        
        // Bottom Tab
        public bool ShowBottomTab => false;

        /// <summary>
        /// Not cached: each access re-casts DataContext and yields null for any other type.
        /// </summary>
        private AdditionPrinterSettingsVM? ViewModel => DataContext as AdditionPrinterSettingsVM;

        public AdditionPrinterSettingsPage(AdditionPrinterSettingsVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Loaded can fire repeatedly in WPF, so the connector load reruns each time the page
            // is shown again.
            Loaded += Page_Loaded;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                await ViewModel.LoadConnectorsAsync();
            }
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text that is not entirely digits, such as "1a", is marked handled and never reaches
            // the box.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void BluetoothPrinterCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is JalnoroBluetoothPrinter printer)
            {
                ViewModel?.SelectBluetoothPrinterCommand.Execute(printer);
            }
        }

        private void UsbPrinterCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is UsbPrinterDisplayItem printer)
            {
                ViewModel?.SelectUsbPrinterCommand.Execute(printer);
            }
        }
    }
}
