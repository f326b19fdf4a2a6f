/*
 * Drives a dialog for arranging shipment of one marketplace order. ShowAsync opens the dialog and
 * starts LoadOptionsAsync without awaiting it. ApplyOptions turns the fetched options into
 * selectable method, address, branch and slot rows, and ConfirmAsync sends the built order to
 * ArrangeShipmentApi. The current choice lives in private fields that SelectRow and SelectSlot
 * update and BuildOrder reads, while the row collections only mirror it for display. Step moves
 * between Choose, Running and Result, and RefreshSections must run after any change to the method
 * or rows so the visible sections match. Choosing Print after a confirmed result closes the
 * dialog, and ShowAsync then opens the print dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Models.ShippingDocuments;
using Ralvelia.Services;
using Ralvelia.Services.ShippingDocuments;
using Ralvelia.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.ViewModels.DialogViewModels;

public partial class ArrangeShipmentVM : ObservableObject
{
    /// <summary>
    /// Sentinel method meaning the shop's own setting; ConfirmAsync sends it to the API as a null
    /// method rather than as this text.
    /// </summary>
    private const string ShopDefaultMethod = "SHOP_DEFAULT";
    /// <summary>
    /// Group names tag each row or slot so the shared SelectRow and SelectSlot commands know which
    /// collection and which field a click belongs to.
    /// </summary>
    private const string GroupMethod = "method";
    private const string GroupAddress = "address";
    private const string GroupBranch = "branch";
    private const string GroupShopeeSlot = "shopeeSlot";
    private const string GroupTiktokSlot = "tiktokSlot";
    /// <summary>
    /// Millisecond value handed to ShippingDocumentPrintVM.ShowAsync when printing follows a
    /// confirmation.
    /// </summary>
    private const int PrintRetryNotReadyAfterMs = 3000;

    private readonly MerchantOrder _order;
    private readonly string _dialogIdentifier;
    private readonly Action<MerchantOrder>? _onDone;
    private readonly ShippingDocumentOrderRef _ref;
    /// <summary>
    /// Null until a fetch succeeds; CanConfirm, RefreshSections and BuildOrder all treat null as no
    /// options yet.
    /// </summary>
    private ShipmentOptions? _options;

    /// <summary>
    /// Current choices; each starts at a default set in ApplyOptions and afterwards changes only
    /// through SelectRow or SelectSlot.
    /// </summary>
    private string _method = ShopDefaultMethod;
    private long? _addressId;
    private string? _pickupTimeId;
    private long? _branchId;
    /// <summary>
    /// Null means the automatic TikTok slot; otherwise it holds a key built by TiktokSlotKey, which
    /// BuildOrder matches back to a PickupSlotOption.
    /// </summary>
    private string? _tiktokSlotKey;

    public ArrangeShipmentVM(MerchantOrder order, string dialogIdentifier, Action<MerchantOrder>? onDone)
    {
        _order = order;
        _dialogIdentifier = dialogIdentifier;
        _onDone = onDone;
        // The order reference decides the marketplace: Source values SHOPEE and TIKTOK set the
        // flags, and any other source keeps its raw name with a neutral colour.
        _ref = ShippingDocumentApi.ToOrderRef(order);

        IsShopee = _ref.Source == "SHOPEE";
        IsTiktok = _ref.Source == "TIKTOK";
        (MarketplaceName, MarketplaceColor) = _ref.Source switch
        {
            "SHOPEE" => ("Shopee", "#EE4D2D"),
            "TIKTOK" => ("TikTok Shop", "#111111"),
            _ => (_ref.Source, "#666666"),
        };
        OrderIdText = $"#{_ref.OrderId}";
        ShowUnderOneHourNotice = ArrangeShipmentApi.IsUnderOneHour(order);
    }

    // ------------------------------------------------------------------
    // Entry point
    // ------------------------------------------------------------------

    public static async Task ShowAsync(MerchantOrder order, string dialogIdentifier, Action<MerchantOrder>? onDone)
    {
        // Returns without a dialog when the order can no longer be arranged or a dialog is already
        // open on the same identifier, so two dialogs never share a host.
        if (!ArrangeShipmentApi.IsArrangeable(order) || DialogHost.IsDialogOpen(dialogIdentifier)) return;

        var vm = new ArrangeShipmentVM(order, dialogIdentifier, onDone);
        var view = new ArrangeShipmentDialog { DataContext = vm };

        try
        {
            // Loading is fired without awaiting so the dialog appears at once in its loading
            // state; DialogHost.Show only completes when the dialog closes.
            _ = vm.LoadOptionsAsync();
            await DialogHost.Show(view, dialogIdentifier, (_, args) =>
            {
                // Blocks closing while a confirm call is in flight, so its result always lands in
                // an open dialog.
                if (vm.IsRunning) args.Cancel();
            });
        }
        catch (Exception)
        {
            // Any failure while showing ends quietly, with no print step.
            return;
        }

        // PrintRequested is only set by Print after a confirmed result, and the print dialog opens
        // only after this one has fully closed.
        if (vm.PrintRequested)
            await ShippingDocumentPrintVM.ShowAsync(order, dialogIdentifier, PrintRetryNotReadyAfterMs);
    }

    // ------------------------------------------------------------------
    // Header data
    // ------------------------------------------------------------------

    public bool IsShopee { get; }
    public bool IsTiktok { get; }
    public string MarketplaceName { get; }
    public string MarketplaceColor { get; }
    public string OrderIdText { get; }
    public bool ShowUnderOneHourNotice { get; }

    public ObservableCollection<ArrangeShipmentRow> MethodRows { get; } = [];
    public ObservableCollection<ArrangeShipmentRow> AddressRows { get; } = [];
    public ObservableCollection<ArrangeShipmentRow> BranchRows { get; } = [];
    public ObservableCollection<ArrangeShipmentSlot> ShopeeSlots { get; } = [];
    public ObservableCollection<ArrangeShipmentSlot> TiktokSlots { get; } = [];

    /// <summary>
    /// Changing the step re-raises every derived flag and re-evaluates ConfirmCommand, which is
    /// only allowed in Choose.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChooseStep)), NotifyPropertyChangedFor(nameof(IsRunning)), NotifyPropertyChangedFor(nameof(IsResultStep)), NotifyPropertyChangedFor(nameof(ShowChooseContent)), NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private ArrangeShipmentStep step;

    public bool IsChooseStep => Step == ArrangeShipmentStep.Choose;
    public bool IsRunning => Step == ArrangeShipmentStep.Running;
    public bool IsResultStep => Step == ArrangeShipmentStep.Result;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowChooseContent)), NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool isOptionsLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOptionsError)), NotifyPropertyChangedFor(nameof(ShowChooseContent))]
    private string? optionsErrorText;

    public bool HasOptionsError => !string.IsNullOrEmpty(OptionsErrorText);
    /// <summary>
    /// Choose content shows only in Choose, when not loading and without an error; the loading and
    /// error views cover the other cases.
    /// </summary>
    public bool ShowChooseContent => IsChooseStep && !IsOptionsLoading && !HasOptionsError;

    [ObservableProperty] private bool showAddressSection;
    [ObservableProperty] private bool showShopeeSlotSection;
    [ObservableProperty] private bool showShopeeAutoSlotHint;
    [ObservableProperty] private bool showBranchSection;
    [ObservableProperty] private bool showTiktokSlotSection;
    [ObservableProperty] private bool showTiktokAutoSlotHint;
    [ObservableProperty] private bool showTiktokDropoffLink;

    [ObservableProperty] private bool isConfirmed;
    [ObservableProperty] private string resultTitle = string.Empty;
    [ObservableProperty] private string resultMessage = string.Empty;
    /// <summary>
    /// Read by ShowAsync after the dialog closes.
    /// </summary>
    public bool PrintRequested { get; private set; }

    // ------------------------------------------------------------------
    // Options
    // ------------------------------------------------------------------

    public async Task LoadOptionsAsync()
    {
        // A second call while a fetch is running is ignored, so repeated reload clicks do not
        // overlap.
        if (IsOptionsLoading) return;
        IsOptionsLoading = true;
        OptionsErrorText = null;
        // Clearing the options first keeps Confirm disabled until a new fetch has been applied.
        _options = null;

        ShipmentOptionsFetchResult result;
        try
        {
            result = await ArrangeShipmentApi.FetchShipmentOptionsAsync(_ref, await GetTokenAsync());
        }
        catch (Exception)
        {
            // An exception is turned into the same failure shape the API returns, with Error
            // NETWORK_ERROR, so the checks below handle both cases.
            result = new ShipmentOptionsFetchResult(null, new ArrangeShipmentResult
            {
                Source = _ref.Source,
                ConnectorIdx = _ref.ConnectorIdx,
                OrderId = _ref.OrderId,
                Outcome = "FAILED",
                Error = "NETWORK_ERROR",
            });
        }

        IsOptionsLoading = false;

        // An order that is already arranged skips the choose step and goes straight to the result
        // view, where ShowResult decides whether it counts as confirmed.
        if (result.Failure?.Outcome == "ALREADY_ARRANGED")
        {
            ShowResult(result.Failure);
            return;
        }

        if (result.Failure != null || result.Options == null)
        {
            // A missing options object with no failure still counts as an error; the message then
            // comes from GetErrorMessage called with null arguments.
            OptionsErrorText = ArrangeShipmentApi.GetErrorMessage(result.Failure?.Error, result.Failure?.Message);
            return;
        }

        ApplyOptions(result.Options);
    }

    private static async Task<string> GetTokenAsync()
    {
        // Without a registered IAuthService the API is called with an empty token.
        var auth = App.ServiceProvider?.GetService<IAuthService>();
        return auth != null ? await auth.GetTokenAsync() : string.Empty;
    }

    private void ApplyOptions(ShipmentOptions options)
    {
        _options = options;

        var available = options.Methods ?? [];
        // Only PICKUP and DROP_OFF are kept from the marketplace list, in that fixed order.
        // Example: Methods [DROP_OFF, X] gives supported [DROP_OFF] and _method DROP_OFF. An empty
        // or null list falls back to all three choices with SHOP_DEFAULT selected.
        var supported = new[] { "PICKUP", "DROP_OFF" }.Where(available.Contains).ToList();
        List<string> methods = supported.Count > 0 ? supported : [ShopDefaultMethod, "PICKUP", "DROP_OFF"];
        _method = supported.Count == 0 ? ShopDefaultMethod : supported.Contains("PICKUP") ? "PICKUP" : supported[0];

        MethodRows.Clear();
        foreach (var m in methods)
        {
            var (icon, name, description) = DescribeMethod(m);
            // Rows are selectable only when there is more than one; a single method is shown but
            // carries no selected mark.
            MethodRows.Add(new ArrangeShipmentRow(GroupMethod, m, icon, name, description)
            {
                IsSelectable = methods.Count > 1,
                IsSelected = methods.Count > 1 && m == _method,
            });
        }

        var addresses = options.PickupAddresses ?? [];
        // The default address wins, otherwise the first one; its recommended or earliest time slot
        // becomes the initial pickup time.
        var address = addresses.FirstOrDefault(a => a.IsDefault) ?? addresses.FirstOrDefault();
        _addressId = address?.AddressId;
        _pickupTimeId = GetDefaultTimeSlot(address?.TimeSlots)?.PickupTimeId;

        var branches = options.DropoffBranches ?? [];
        // The first branch is the initial drop-off choice, or null when none are listed.
        _branchId = options.DropoffBranches?.FirstOrDefault()?.BranchId;

        // Resetting to null matches the automatic slot that is preselected below.
        _tiktokSlotKey = null;

        AddressRows.Clear();
        foreach (var a in addresses)
        {
            AddressRows.Add(new ArrangeShipmentRow(GroupAddress, a.AddressId.ToString(),
                    PackIconKind.MapMarkerOutline,
                    !string.IsNullOrWhiteSpace(a.Address) ? a.Address : $"Địa chỉ {a.AddressId}",
                    null, a.IsDefault ? "Mặc định" : null)
            {
                IsSelectable = addresses.Count > 1,
                IsSelected = addresses.Count > 1 && a.AddressId == _addressId,
            });
        }

        BranchRows.Clear();
        foreach (var b in branches)
        {
            BranchRows.Add(new ArrangeShipmentRow(GroupBranch, b.BranchId.ToString(),
                    PackIconKind.MapMarkerOutline,
                    !string.IsNullOrWhiteSpace(b.Address) ? b.Address : $"Bưu cục {b.BranchId}")
            {
                IsSelectable = branches.Count > 1,
                IsSelected = branches.Count > 1 && b.BranchId == _branchId,
            });
        }

        BuildShopeeSlots();

        TiktokSlots.Clear();
        var pickupSlots = options.PickupSlots ?? [];
        if (pickupSlots.Count > 0)
        {
            // An automatic entry with a null value heads the list and starts selected; it is added
            // only when there is at least one real slot.
            TiktokSlots.Add(new ArrangeShipmentSlot(GroupTiktokSlot, null, "Tự động", "Để TikTok chọn", null, true) { IsSelected = true });
            foreach (var s in pickupSlots)
            {
                var start = FromUnix(s.Start);
                var end = FromUnix(s.End);
                // Unavailable slots still appear, with a fixed label in place of the date, and
                // SelectSlot ignores clicks on them.
                TiktokSlots.Add(new ArrangeShipmentSlot(GroupTiktokSlot, TiktokSlotKey(s),
                    s.Available ? start.ToString("dd/MM/yyyy") : "Đã kín",
                    $"{start:HH:mm} – {end:HH:mm}", null, s.Available));
            }
        }

        RefreshSections();
        // ConfirmCommand must be re-evaluated here because _options changed without raising any
        // observable property change.
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private (PackIconKind icon, string name, string description) DescribeMethod(string method) => method switch
    {
        "PICKUP" => (PackIconKind.TruckOutline, "Lấy hàng tận nơi", "Đơn vị vận chuyển đến địa chỉ lấy hàng của shop."),
        "DROP_OFF" => (PackIconKind.Store, "Gửi tại bưu cục", "Shop mang hàng đến bưu cục hoặc điểm gửi hàng của đơn vị vận chuyển."),
        _ => (PackIconKind.AutoFix, "Theo cài đặt của shop",
            IsTiktok
                ? "Dùng hình thức giao hàng đã cài trong TikTok Shop của bạn."
                : "Shopee chọn lấy hàng tận nơi nếu có, nếu không thì gửi tại bưu cục."),
    };

    private static PickupTimeSlotOption? GetDefaultTimeSlot(List<PickupTimeSlotOption>? slots)
    {
        if (slots == null || slots.Count == 0) return null;
        // A recommended slot wins; otherwise the slot with the smallest Date is chosen, with slots
        // that lack a Date sorted last. Example: dates 200, null and 100 with none recommended
        // picks 100.
        return slots.FirstOrDefault(s => s.Recommended) ??
               slots.OrderBy(s => s.Date ?? long.MaxValue).First();
    }

    /// <summary>
    /// Converts Unix seconds to the machine's local time for display.
    /// </summary>
    private static DateTime FromUnix(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;

    /// <summary>
    /// Start and end together identify a TikTok slot; start 1700 and end 1800 give the key
    /// 1700-1800.
    /// </summary>
    private static string TiktokSlotKey(PickupSlotOption slot) => $"{slot.Start}-{slot.End}";

    private static string? GetShopeeSlotDate(PickupTimeSlotOption slot)
    {
        // A positive Date is used directly. Otherwise a numeric PickupTimeId above 1,000,000,000
        // is read as Unix seconds, and anything else yields no date.
        if (slot.Date is > 0) return FromUnix(slot.Date!.Value).ToString("dd/MM/yyyy");
        return long.TryParse(slot.PickupTimeId, out var pickupTime) && pickupTime > 1_000_000_000
            ? FromUnix(pickupTime).ToString("dd/MM/yyyy")
            : null;
    }

    private void BuildShopeeSlots()
    {
        ShopeeSlots.Clear();
        // Slots come only from the currently chosen address, so this must be rebuilt whenever
        // _addressId changes.
        var address = _options?.PickupAddresses?.FirstOrDefault(a => a.AddressId == _addressId);
        foreach (var slot in address?.TimeSlots ?? [])
        {
            var date = GetShopeeSlotDate(slot);
            // With both a date and text, the date is the header and the text the detail. Without
            // text, a generic header is shown and the date, or failing that the raw id, becomes
            // the detail.
            ShopeeSlots.Add(new ArrangeShipmentSlot(GroupShopeeSlot, slot.PickupTimeId,
                date != null && !string.IsNullOrWhiteSpace(slot.Text) ? date : "Ngày",
                string.IsNullOrWhiteSpace(slot.Text) ? date ?? slot.PickupTimeId : slot.Text,
                slot.Recommended ? "Đề xuất" : null, true)
            {
                IsSelected = slot.PickupTimeId == _pickupTimeId,
            });
        }
    }

    private void RefreshSections()
    {
        var hasOptions = _options != null;
        var pickup = _method == "PICKUP";
        var dropOff = _method == "DROP_OFF";

        // Shopee pickup shows addresses plus either slots or an auto-slot hint, and Shopee
        // drop-off shows branches. TikTok shows a drop-off link for drop-off, and its slot list
        // for pickup or shop default.
        ShowAddressSection = hasOptions && IsShopee && pickup && AddressRows.Count > 0;
        ShowShopeeSlotSection = ShowAddressSection && ShopeeSlots.Count > 0;
        ShowShopeeAutoSlotHint = ShowAddressSection && ShopeeSlots.Count == 0;
        ShowBranchSection = hasOptions && IsShopee && dropOff && BranchRows.Count > 0;
        ShowTiktokDropoffLink = hasOptions && IsTiktok && dropOff && !string.IsNullOrWhiteSpace(_options?.DropoffPointUrl);
        ShowTiktokSlotSection = hasOptions && IsTiktok && !dropOff && TiktokSlots.Count > 0;
        // The TikTok hint appears only when there are no slots and the options carry the
        // TIME_SLOTS_UNAVAILABLE warning.
        ShowTiktokAutoSlotHint = hasOptions && IsTiktok && !dropOff && TiktokSlots.Count == 0 &&
                                 _options?.Warning == "TIME_SLOTS_UNAVAILABLE";
    }

    [RelayCommand]
    private void SelectRow(ArrangeShipmentRow? row)
    {
        if (row == null || !row.IsSelectable || !IsChooseStep) return;
        // Any group other than method or address falls through to the branch rows.
        var rows = row.Group == GroupMethod ? MethodRows : row.Group == GroupAddress ? AddressRows : BranchRows;
        // Selection is exclusive within the group, compared by reference.
        foreach (var r in rows) r.IsSelected = ReferenceEquals(r, row);

        switch (row.Group)
        {
            case GroupMethod:
                _method = row.Value!;
                break;
            // Changing the address resets the pickup time to that address's default and rebuilds
            // its slots; a value that does not parse as a number changes only the marks.
            case GroupAddress when long.TryParse(row.Value, out var addressId):
                _addressId = addressId;
                var address = _options?.PickupAddresses?.FirstOrDefault(a => a.AddressId == addressId);
                _pickupTimeId = GetDefaultTimeSlot(address?.TimeSlots)?.PickupTimeId;
                BuildShopeeSlots();
                break;
            case GroupBranch when long.TryParse(row.Value, out var branchId):
                _branchId = branchId;
                break;
        }

        RefreshSections();
    }

    [RelayCommand]
    private void SelectSlot(ArrangeShipmentSlot? slot)
    {
        if (slot == null || !slot.IsAvailable || !IsChooseStep) return;
        var slots = slot.Group == GroupShopeeSlot ? ShopeeSlots : TiktokSlots;
        // Selection is exclusive within the slot group, compared by reference.
        foreach (var s in slots) s.IsSelected = ReferenceEquals(s, slot);

        // The TikTok automatic entry has a null value, so picking it clears _tiktokSlotKey.
        if (slot.Group == GroupShopeeSlot) _pickupTimeId = slot.Value;
        else _tiktokSlotKey = slot.Value;
    }

    [RelayCommand]
    private Task ReloadOptionsAsync() => LoadOptionsAsync();

    [RelayCommand]
    private void OpenDropoffLink()
    {
        var url = _options?.DropoffPointUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        // Opens the URL through the shell's default handler; failures are swallowed so the dialog
        // stays usable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
    }

    private bool CanConfirm() => IsChooseStep && !IsOptionsLoading && _options != null;

    private ArrangeShipmentOrder BuildOrder()
    {
        var order = new ArrangeShipmentOrder
        {
            Source = _ref.Source,
            ConnectorIdx = _ref.ConnectorIdx,
            OrderId = _ref.OrderId,
        };
        // Without options, only the order identity is sent.
        if (_options == null) return order;

        // Only the fields for the chosen marketplace and method are filled; shop default and
        // TikTok drop-off send none.
        if (IsShopee && _method == "PICKUP")
        {
            order.AddressId = _addressId;
            order.PickupTimeId = _pickupTimeId;
        }
        else if (IsShopee && _method == "DROP_OFF")
        {
            order.BranchId = _branchId;
        }
        else if (IsTiktok && _method == "PICKUP")
        {
            var slot = _options.PickupSlots?.FirstOrDefault(s => TiktokSlotKey(s) == _tiktokSlotKey);
            // An automatic or unmatched key leaves the slot fields empty.
            if (slot != null)
            {
                order.PickupSlotStart = slot.Start;
                order.PickupSlotEnd = slot.End;
            }
        }
        return order;
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Repeats the CanExecute check so a stale command state cannot start a second call.
        if (!CanConfirm()) return;
        Step = ArrangeShipmentStep.Running;

        ArrangeShipmentResult result;
        try
        {
            // SHOP_DEFAULT goes out as a null method.
            var method = _method == ShopDefaultMethod ? null : _method;
            result = await ArrangeShipmentApi.ArrangeAsync(BuildOrder(), method, await GetTokenAsync());
        }
        catch (Exception)
        {
            result = new ArrangeShipmentResult
            {
                Source = _ref.Source,
                ConnectorIdx = _ref.ConnectorIdx,
                OrderId = _ref.OrderId,
                Outcome = "FAILED",
                Error = "NETWORK_ERROR",
            };
        }

        ShowResult(result);
    }

    private void ShowResult(ArrangeShipmentResult result)
    {
        IsConfirmed = ArrangeShipmentApi.IsConfirmed(result);
        ResultTitle = IsConfirmed ? "Đã xác nhận đơn" : "Chưa xác nhận được đơn";
        ResultMessage = IsConfirmed
            ? "Sàn đang gán đơn vị vận chuyển. Bạn có thể in vận đơn ngay."
            : ArrangeShipmentApi.GetErrorMessage(result.Error, result.Message);
        Step = ArrangeShipmentStep.Result;

        if (IsConfirmed)
        {
            // Marks the order locally and notifies the caller; exceptions from the callback are
            // swallowed so the result view still shows.
            _order.canArrangeShipment = false;
            try { _onDone?.Invoke(_order); } catch (Exception) { }
        }
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        Step = ArrangeShipmentStep.Choose;
        // Options are refetched only when none were applied, as after an ALREADY_ARRANGED result
        // on load; otherwise the earlier choices stay as they were.
        if (_options == null) await LoadOptionsAsync();
    }

    [RelayCommand]
    private void Print()
    {
        // Print is only honoured after a confirmed result.
        if (!IsConfirmed) return;
        PrintRequested = true;
        Close();
    }

    [RelayCommand]
    private void Close()
    {
        // Closing is refused while a request runs, matching the closing guard in ShowAsync.
        if (IsRunning) return;
        try { DialogHost.Close(_dialogIdentifier); } catch (Exception) { }
    }
}
