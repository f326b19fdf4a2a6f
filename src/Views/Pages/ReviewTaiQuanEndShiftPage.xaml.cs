/*
 * Code-behind for a shift detail page that builds its view model from the navigation service and a
 * printer service resolved from the app's service provider, then loads it from the navigation
 * arguments. OnShareSummaryClick renders the element named ReviewShiftCaptureCard into a 96 DPI
 * bitmap, asks for a file path named after the shift id, writes a PNG there and opens it with the
 * shell's default handler; ShareCaptureCommand routes to the same method. SetNavigationService
 * must be called before OnNavigatedTo, or the page gets no view model.
 */
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralvelia.Views.Pages
{
    public partial class ReviewTaiQuanEndShiftPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private IPageNavigationService? _nav;

        public bool ShowHeader => true;
        public string HeaderTitle => "Chi tiết ca";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => false;
        public bool CanGoBack => false;
        public bool ShowBottomTab => true;
        /// <summary>
        /// Lets bindings trigger the same capture as the click handler, passing the page itself as
        /// sender.
        /// </summary>
        public IRelayCommand ShareCaptureCommand { get; }

        public ReviewTaiQuanEndShiftPage()
        {
            InitializeComponent();
            ShareCaptureCommand = new RelayCommand(() => OnShareSummaryClick(this, new RoutedEventArgs()));
        }

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _nav = navigationService;
        }

        public void OnNavigatedTo(object? parameter)
        {
            // On any other parameter, or before SetNavigationService, the previous DataContext is
            // kept unchanged.
            if (parameter is not ReviewTaiQuanEndShiftNavArgs args) return;
            if (_nav == null) return;

            // GetService returns null when no printer service is registered, and that null is
            // passed on to the view model.
            var printer = App.ServiceProvider.GetService<IPrinterService>();
            var vm = new ReviewTaiQuanEndShiftPageVM(_nav, printer);
            vm.Load(args);
            DataContext = vm;
        }

        public void OnShareSummaryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var captureElement = FindName("ReviewShiftCaptureCard") as FrameworkElement;
                // An element that has not been laid out has zero size, so nothing is captured and
                // no message is shown.
                if (captureElement == null || captureElement.ActualWidth <= 0 || captureElement.ActualHeight <= 0)
                {
                    return;
                }

                captureElement.UpdateLayout();

                // Descendant bounds include content that overflows the element, so the bitmap
                // covers everything drawn.
                var visualBounds = VisualTreeHelper.GetDescendantBounds(captureElement);
                if (visualBounds.Width <= 0 || visualBounds.Height <= 0) return;

                const double dpi = 96d;
                // At 96 DPI one device-independent unit is one pixel; rounding up keeps fractional
                // edges, e.g. a width of 320.4 becomes 321 pixels.
                var pixelWidth = (int)Math.Ceiling(visualBounds.Width);
                var pixelHeight = (int)Math.Ceiling(visualBounds.Height);

                var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // Drawing through a VisualBrush places the content at 0,0; rendering the
                    // element directly would carry its offset within its parent into the bitmap.
                    var vb = new VisualBrush(captureElement);
                    dc.DrawRectangle(vb, null, new Rect(new Point(0, 0), new Size(visualBounds.Width, visualBounds.Height)));
                }

                rtb.Render(dv);

                var detailsVm = DataContext as ReviewTaiQuanEndShiftPageVM;
                // Falls back to "shift" when any link in the chain is null, giving
                // "chi-tiet-ca-shift.png".
                var shiftId = detailsVm?.Details?.restoShift?.id?.ToString() ?? "shift";
                var fileName = $"chi-tiet-ca-{shiftId}.png";

                var dlg = new SaveFileDialog
                {
                    Filter = "PNG Image (*.png)|*.png",
                    FileName = fileName
                };

                bool? saved = dlg.ShowDialog();
                // A cancelled dialog discards the bitmap and writes nothing.
                if (saved != true) return;

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                // FileMode.Create overwrites a file that already exists at the chosen path.
                using (var stream = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dlg.FileName,
                    UseShellExecute = true
                };
                // UseShellExecute is needed to open a PNG with its associated application instead
                // of trying to run it as a program.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                // A failure in capture, saving or opening shows one error box and is not rethrown.
                MessageBox.Show(
                    $"Không thể chụp/chia sẻ ảnh chi tiết ca: {ex.Message}",
                    "Lỗi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
