/*
 * Backs a hub page whose cards are grouped under three coloured headings, where each card carries
 * a route key that the Navigate command maps to a concrete page type through the navigation
 * service. Credit state starts as loading and is settled by RefreshCreditAsync, which the
 * constructor does not call, so it runs only when something else invokes it. A separate command
 * opens an external top-up page in the system browser.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages.Crm;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    // Trang CHA của Marketing: gom các thẻ theo nhóm, bấm thẻ mở thẳng trang
    // con. Số dư Zalo được kéo ở đây để hiện trên trang.
    public partial class CrmHubPageVM : ObservableObject
    {
        /// <summary>
        /// Each tone is shared by a group header and all of its entries, so every card takes its
        /// group's colour.
        /// </summary>
        private const string AccentTone = "#394ACB";
        private const string ZaloTone = "#0068FF";
        private const string GoldTone = "#B7791F";

        private readonly ICrmManagementService _crmService;
        private readonly IPageNavigationService _nav;

        /// <summary>
        /// Each entry's route string must match a case in Navigate exactly; a card whose key has no
        /// case does nothing when clicked.
        /// </summary>
        public IReadOnlyList<CrmHubGroup> Groups { get; } =
        [
            new("Hiểu khách hàng", AccentTone,
            [
                new CrmHubEntry("CrmPhanTichKhachHangPage", PackIconKind.AccountSearchOutline,
                    "Phân tích khách hàng", "Ai quay lại thường xuyên, ai đã lâu chưa đặt", AccentTone),
            ]),
            new("Tin nhắn Zalo", ZaloTone,
            [
                new CrmHubEntry("CrmSoDuZnsPage", PackIconKind.WalletOutline,
                    "Quản lý số dư ZNS", "Số dư hiện tại và lịch sử giao dịch", ZaloTone),
                new CrmHubEntry("CrmLichSuTinNhanPage", PackIconKind.MessageTextOutline,
                    "Lịch sử tin nhắn", "Tin đã gửi cho khách và trạng thái gửi", ZaloTone),
            ]),
            new("Tích điểm thành viên", GoldTone,
            [
                new CrmHubEntry("CrmHangThanhVienPage", PackIconKind.LadderOutline,
                    "Hạng thành viên", "Cách quy đổi điểm và mốc điểm lên hạng", GoldTone),
                new CrmHubEntry("CrmChuongTrinhDoiDiemPage", PackIconKind.GiftOutline,
                    "Chương trình đổi điểm", "Quà và ưu đãi khách đổi bằng điểm", GoldTone),
            ]),
        ];

        /// <summary>
        /// Starts true so the page shows a loading state until the first refresh finishes.
        /// </summary>
        [ObservableProperty] bool creditLoading = true;
        [ObservableProperty] bool creditError;
        [ObservableProperty] bool hasCredit;
        [ObservableProperty] string balanceText = string.Empty;

        public CrmHubPageVM(ICrmManagementService crmService, IPageNavigationService nav)
        {
            _crmService = crmService;
            _nav = nav;
        }

        /// <summary>
        /// Whether the call succeeds or fails, CreditLoading ends false; on failure only
        /// CreditError changes, so HasCredit and BalanceText keep whatever the previous refresh
        /// set.
        /// </summary>
        public async Task RefreshCreditAsync()
        {
            var res = await _crmService.GetCurrentCreditAsync();
            if (res.Success)
            {
                // A successful response with no record, or a record without an Id, counts as no
                // credit; the balance then formats from 0.
                HasCredit = res.Data?.Id != null;
                BalanceText = CrmFormat.FormatVnd(res.Data?.BalanceAmount ?? 0m);
                CreditError = false;
            }
            else
            {
                CreditError = true;
            }
            CreditLoading = false;
        }

        [RelayCommand]
        private void Navigate(string route)
        {
            // Unknown or null routes match no case and leave the current page unchanged.
            switch (route)
            {
                case "CrmPhanTichKhachHangPage": _nav.NavigateTo<CrmPhanTichKhachHangPage>(); break;
                case "CrmSoDuZnsPage": _nav.NavigateTo<CrmSoDuZnsPage>(); break;
                case "CrmLichSuTinNhanPage": _nav.NavigateTo<CrmLichSuTinNhanPage>(); break;
                case "CrmHangThanhVienPage": _nav.NavigateTo<CrmHangThanhVienPage>(); break;
                case "CrmChuongTrinhDoiDiemPage": _nav.NavigateTo<CrmChuongTrinhDoiDiemPage>(); break;
            }
        }

        [RelayCommand]
        private static void OpenTopup() => OpenUrl("https://account.topup.example/?anl_search=Zalo");

        /// <summary>
        /// UseShellExecute hands the URL to the operating system's default handler; any launch
        /// exception is swallowed, so a failure just opens nothing. Being internal static, it can
        /// be reused elsewhere in the assembly.
        /// </summary>
        internal static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { /* popup chặn/cấu hình -> không có trình duyệt */ }
        }
    }
}
