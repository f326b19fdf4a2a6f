/*
 * Backs a printer settings page. The constructor's view model becomes the DataContext, and loading
 * the page starts its connector load. Card clicks pass the card's bound printer item to the
 * matching view model select command. Header and bottom-tab properties are fixed values.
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
    public partial class AdditionPrinterLabelSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        // Header
        public bool ShowHeader => true;
        public string HeaderTitle => "Cài đặt máy in tem thêm";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        
        // Bottom Tab
        public bool ShowBottomTab => false;

        /// <summary>
        /// Cast afresh from DataContext on each read, so it is null if DataContext holds another
        /// type, and every handler below then does nothing.
        /// </summary>
        private AdditionPrinterLabelSettingsVM? ViewModel => DataContext as AdditionPrinterLabelSettingsVM;

        public AdditionPrinterLabelSettingsPage(AdditionPrinterLabelSettingsVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            Loaded += Page_Loaded;
        }

        /// <summary>
        /// WPF raises Loaded whenever the control re-enters a visual tree, so connectors reload on
        /// each return to the page.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                await ViewModel.LoadConnectorsAsync();
            }
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled blocks the input, so only all-digit text such as "42" gets through.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void BluetoothPrinterCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks on cards bound to any other type are ignored.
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
