/*
 * Drives an inventory landing page: it loads the last tracking timestamp from IInventoryService,
 * shows a four-slide guide carousel with dots and optional timed auto-advance, and opens other
 * pages resolved from App.ServiceProvider. ActiveSlideIndex is the one piece of carousel state.
 * Its change hook re-raises every derived slide property and syncs each dot's IsActive. The view
 * must call StartAutoSlide to begin cycling and StopAutoSlide to end it. StartKiemKe relies on
 * LoadAsync having filled LastTrackingDateTime, and shows a warning instead of navigating when
 * that stamp is over 30 days old.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class KiemKhoMainPageVM : ObservableObject
{
    /// <summary>
    /// Used both to read the last tracking time and to reverse the latest deduction.
    /// </summary>
    private readonly IInventoryService _inventoryService;
    /// <summary>
    /// Handed to each page this view model opens, through Initialize, and then used to navigate to
    /// it.
    /// </summary>
    private readonly IPageNavigationService _nav;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Set by LoadAsync; null shows the fallback text and lets StartKiemKe skip the age check.
    /// </summary>
    [ObservableProperty]
    private DateTime? lastTrackingDateTime;

    /// <summary>
    /// Set together with WarningMessage by StartKiemKe and cleared together by DismissWarning.
    /// </summary>
    [ObservableProperty]
    private bool showWarningNotAllowFetch;

    [ObservableProperty]
    private string warningMessage = "";

    /// <summary>
    /// Computed with no backing field, so LoadAsync raises its change notification by hand;
    /// ToLocalTime treats a value of Unspecified kind as UTC.
    /// </summary>
    public string LastTrackingDisplay =>
        LastTrackingDateTime.HasValue
            ? LastTrackingDateTime.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
            : "Chưa có dữ liệu";

    // ── Guide slides ──────────────────────────────────────────────────

    public ObservableCollection<GuideSlideItem> GuideSlides { get; } = new()
    {
        new GuideSlideItem
        {
            ImagePath = "/Assets/Images/step-1-inventory.png",
            Title = "Bước 1: Tiến hành kiểm kê",
            Description = "Đây là bước để hệ thống tính tổng số lượng món bán ra, số lượng nguyên vật liệu đã bán và còn lại dự kiến."
        },
        new GuideSlideItem
        {
            ImagePath = "/Assets/Images/step-2-inventory.png",
            Title = "Bước 2: Đối soát số liệu",
            Description = "Nhân viên có thể đối chiếu số lượng NVL còn lại thực tế so với dự kiến, hệ thống cho ra số lượng chênh lệch. Ngoài ra, tick vào các NVL dư cần Xuất hủy."
        },
        new GuideSlideItem
        {
            ImagePath = "/Assets/Images/step-3-inventory.png",
            Title = "Bước 3: Trừ kho & gửi báo cáo",
            Description = "Sau khi bấm nút Trừ kho, hệ thống sẽ gửi báo cáo tự động về email của tài khoản về số liệu ở cửa hàng đã nhập liệu."
        },
        new GuideSlideItem
        {
            ImagePath = "/Assets/Images/step-4-inventory.png",
            Title = "Bước 4: Đề xuất nhập hàng",
            Description = "Hệ thống sẽ đề xuất danh sách NVL cần nhập tiếp hoặc chuẩn bị, nhân viên tùy chỉnh số lượng. Hệ thống sẽ gửi Phiếu nhập hàng này về trang Quản lý cửa hàng để được xem xét phân bổ tiếp."
        },
    };

    /// <summary>
    /// One dot per slide, built in the constructor with only index 0 active, to match the initial
    /// ActiveSlideIndex of 0.
    /// </summary>
    public ObservableCollection<SlideDotVM> SlideDots { get; }

    /// <summary>
    /// Indexes directly, so ActiveSlideIndex must stay within 0..Count-1; each setter below either
    /// checks the range or wraps.
    /// </summary>
    public GuideSlideItem CurrentSlide => GuideSlides[ActiveSlideIndex];

    public bool CanGoPreviousSlide => ActiveSlideIndex > 0;
    public bool CanGoNextSlide => ActiveSlideIndex < GuideSlides.Count - 1;
    /// <summary>
    /// One-based for display, e.g. index 2 of 4 slides shows "3/4".
    /// </summary>
    public string SlideCounterDisplay => $"{ActiveSlideIndex + 1}/{GuideSlides.Count}";

    [ObservableProperty]
    private int activeSlideIndex;

    // ── Constructor ───────────────────────────────────────────────────

    public KiemKhoMainPageVM(IInventoryService inventoryService, IPageNavigationService nav)
    {
        _inventoryService = inventoryService;
        _nav = nav;

        SlideDots = new ObservableCollection<SlideDotVM>(
            Enumerable.Range(0, GuideSlides.Count).Select(i => new SlideDotVM(i, i == 0)));
    }

    // ── Auto-slide ────────────────────────────────────────────────────

    private DispatcherTimer? _autoSlideTimer;
    /// <summary>
    /// Each tick advances one slide, so a full cycle of the four slides takes 16 seconds.
    /// </summary>
    private const int AutoSlideIntervalSeconds = 4;

    [RelayCommand]
    private void PreviousSlide()
    {
        if (CanGoPreviousSlide)
        {
            ActiveSlideIndex--;
            // Restarting resets the interval, so a timed advance does not follow right after a
            // manual click.
            RestartAutoSlide();
        }
    }

    [RelayCommand]
    private void NextSlide()
    {
        if (CanGoNextSlide)
        {
            ActiveSlideIndex++;
            RestartAutoSlide();
        }
    }

    [RelayCommand]
    private void GoToSlide(object? indexParam)
    {
        // Accepts an int, a dot view model or a numeric string such as a XAML CommandParameter;
        // any other value becomes null and is ignored.
        int? t = indexParam switch
        {
            int i           => i,
            SlideDotVM d    => d.Index,
            string s when int.TryParse(s, out var v) => v,
            _               => null
        };

        // Out-of-range indexes are dropped silently, which keeps CurrentSlide inside GuideSlides.
        if (t.HasValue && t.Value >= 0 && t.Value < GuideSlides.Count)
        {
            ActiveSlideIndex = t.Value;
            RestartAutoSlide();
        }
    }

    public void StartAutoSlide()
    {
        // Stopping first detaches any earlier timer, so repeated calls do not stack tick handlers.
        StopAutoSlide();
        _autoSlideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(AutoSlideIntervalSeconds)
        };
        _autoSlideTimer.Tick += OnAutoSlideTick;
        _autoSlideTimer.Start();
    }

    public void StopAutoSlide()
    {
        if (_autoSlideTimer is null) return;
        _autoSlideTimer.Stop();
        _autoSlideTimer.Tick -= OnAutoSlideTick;
        _autoSlideTimer = null;
    }

    private void OnAutoSlideTick(object? sender, EventArgs e)
    {
        // Wraps around, unlike the manual commands: with 4 slides, index 3 becomes (3+1)%4 = 0.
        ActiveSlideIndex = (ActiveSlideIndex + 1) % GuideSlides.Count;
    }

    private void RestartAutoSlide()
    {
        // Does nothing while auto-slide is off, so manual navigation never starts the timer by
        // itself.
        if (_autoSlideTimer is null) return;
        _autoSlideTimer.Stop();
        _autoSlideTimer.Start();
    }

    /// <summary>
    /// Runs for every index change, from commands or the timer, so the computed slide properties
    /// and dot states stay in step.
    /// </summary>
    partial void OnActiveSlideIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentSlide));
        OnPropertyChanged(nameof(CanGoPreviousSlide));
        OnPropertyChanged(nameof(CanGoNextSlide));
        OnPropertyChanged(nameof(SlideCounterDisplay));
        foreach (var dot in SlideDots)
            dot.IsActive = dot.Index == value;
    }

    // ── Load ──────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            LastTrackingDateTime = await _inventoryService.GetLastTrackingInventoryDateTimeAsync();
            // LastTrackingDisplay is computed, so it needs this explicit notification.
            OnPropertyChanged(nameof(LastTrackingDisplay));
        }
        catch (Exception)
        {
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task StartKiemKe()
    {
        // With no timestamp the age check is skipped and the user may go on.
        if (LastTrackingDateTime.HasValue)
        {
            // Compared against UTC now; e.g. a stamp 31 days old falls below the threshold and is
            // blocked, while one 29 days old passes.
            var threshold = DateTime.UtcNow.AddDays(-30);
            if (LastTrackingDateTime.Value < threshold)
            {
                ShowWarningNotAllowFetch = true;
                WarningMessage = "Thời gian kiểm kho gần nhất quá 30 ngày, không thể tiến hành kiểm kê. Vui lòng liên hệ với bộ phận hỗ trợ JALNORO để được mở lại tính năng này.";
                return;
            }
        }

        OpenChiTietKiemKho();
    }

    /// <summary>
    /// Kept apart from the age check above, which runs without any view.
    /// </summary>
    private void OpenChiTietKiemKho()
    {
        // The null check covers only a missing ServiceProvider; GetRequiredService throws when the
        // page is not registered.
        var page = App.ServiceProvider?.GetRequiredService<ChiTietKiemKhoPage>();
        if (page != null)
        {
            page.Initialize(_nav);
            _nav.NavigateTo(page);
        }
    }

    [RelayCommand]
    private void NavigateToLichSu()
    {
        var page = App.ServiceProvider?.GetRequiredService<LichSuKiemKhoPage>();
        if (page != null)
        {
            page.Initialize(_nav);
            _nav.NavigateTo(page);
        }
    }

    [RelayCommand]
    private void NavigateToDeXuatNhapHang()
    {
        var page = App.ServiceProvider?.GetRequiredService<DeXuatVaTaoPhieuNhapPage>();
        if (page != null)
        {
            page.Initialize(_nav, onlyLowQuantity: false);
            _nav.NavigateTo(page);
        }
    }

    [RelayCommand]
    private async Task HoanTacTruKho()
    {
        var confirmed = await MaterialDialogHelper.ShowConfirmYesNoAsync(
            "Bạn có chắc chắn muốn hoàn tác lần trừ kho gần nhất?",
            "Xác nhận hoàn tác",
            "Đồng ý", "Hủy");
        // A null result counts as not confirmed, the same as the cancel button.
        if (confirmed != true) return;

        IsLoading = true;
        try
        {
            var response = await _inventoryService.ReverseInventoryDeductionAsync();
            // A null response is treated as failure and gets the default warning text.
            if (response != null && response.Success)
            {
                MaterialDialogHelper.ShowSuccessToast(response.Message ?? "Hoàn tác trừ kho thành công");
                // Reloads so that LastTrackingDateTime and its display reflect the state after the
                // reversal.
                await LoadAsync();
            }
            else
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    response?.Message ?? "Hoàn tác thất bại!", "Lỗi");
            }
        }
        catch (Exception)
        {
            await MaterialDialogHelper.ShowWarningAsync("Hoàn tác thất bại!", "Lỗi");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void DismissWarning()
    {
        // Clears the message with the flag so that a later warning starts from empty text.
        ShowWarningNotAllowFetch = false;
        WarningMessage = "";
    }
}
