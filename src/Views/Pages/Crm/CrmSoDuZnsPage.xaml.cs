using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm
{
    /// <summary>
    /// Trang "Quản lý số dư ZNS" — hai phần: VÍ (số dư) và LỊCH SỬ.
    /// Chuyển bố cục theo bề rộng trang: rộng = Ví cột trái 300px, Lịch sử cột phải;
    /// hẹp = dọc (Ví phía trên / Lịch sử phía dưới).
    /// </summary>
    public partial class CrmSoDuZnsPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly CrmSoDuZnsPageVM _viewModel;
        public CrmSoDuZnsPage(ICrmManagementService crmService)
        {
            InitializeComponent();
            _viewModel = new CrmSoDuZnsPageVM(crmService);
            DataContext = _viewModel;
            SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        }

        /// <summary>Dưới ngưỡng này: dọc (Ví full-width phía trên / Lịch sử dưới). Từ đó trở lên: ngang.</summary>
        private const double StackBelowWidth = 900;
        /// <summary>Ở bố cục ngang, từ ngưỡng này trở lên hiện cột Loại; dưới đó ẩn để dành chỗ cho các cột khác.</summary>
        private const double TypeColumnMinWidth = 1080;

        public static readonly DependencyProperty ShowTypeColumnProperty =
            DependencyProperty.Register(nameof(ShowTypeColumn), typeof(bool), typeof(CrmSoDuZnsPage), new PropertyMetadata(true));

        /// <summary>
        /// Cột "Loại": hiện khi xếp dọc hoặc khi trang đủ rộng; ẩn ở bố cục ngang còn hẹp.
        /// </summary>
        public bool ShowTypeColumn
        {
            get => (bool)GetValue(ShowTypeColumnProperty);
            set => SetValue(ShowTypeColumnProperty, value);
        }

        /// <summary>
        /// Bố cục đã áp dụng gần nhất (true = xếp dọc); null khi chưa áp dụng lần nào.
        /// </summary>
        private bool? _stacked;

        private void ApplyLayout(double width)
        {
            bool stacked = width < StackBelowWidth;
            // This is set before the early return so it tracks every width change, even when the
            // stacked state is unchanged. Examples: 800px is stacked, so the column shows. 950px
            // is horizontal, so it is hidden. 1100px is horizontal, so it shows.
            ShowTypeColumn = stacked || width >= TypeColumnMinWidth;
            // _stacked starts as null, so the first call always applies the grid setup. After
            // that, only a change of mode rewrites the columns and rows.
            if (_stacked == stacked) return;
            _stacked = stacked;
            WalletColumn.Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
            GapColumn.Width = stacked ? new GridLength(0) : new GridLength(28);
            // When stacked, the top row sizes to the wallet content and the history row fills what
            // is left. Side by side, the bottom row collapses to 0.
            TopRow.Height = stacked ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
            BottomRow.Height = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            // A span of 3 covers the wallet, gap and history columns, so the wallet panel is full
            // width when stacked.
            Grid.SetColumnSpan(WalletPanel, stacked ? 3 : 1);
            Grid.SetRow(HistoryPanel, stacked ? 1 : 0);
            // When stacked, the history panel moves to column 0 in the second row. Otherwise it
            // goes to column 2, to the right of the 28px gap.
            Grid.SetColumn(HistoryPanel, stacked ? 0 : 2);
            Grid.SetColumnSpan(HistoryPanel, stacked ? 3 : 1);
            // The 24px top margin only applies when the history panel sits below the wallet.
            HistoryPanel.Margin = stacked ? new Thickness(0, 24, 0, 0) : new Thickness(0);
        }

        public bool ShowHeader => true;
        public string HeaderTitle => "Quản lý số dư ZNS";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;
        public void OnNavigatedTo(object? parameter) { _viewModel.OnNavigatedTo(); }
    }
}
