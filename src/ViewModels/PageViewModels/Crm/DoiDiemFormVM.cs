/*
 * Edits one points-exchange program: a new one when no program is passed, otherwise the passed
 * program, whose values seed the form fields in the constructor. Derived flags for reward type,
 * discount kind, validation and the gift dish have no storage of their own, so the partial change
 * hooks raise PropertyChanged for each dependent name. The gift-dish display and picker read the
 * owner page's shared Menu and follow it through the owner's PropertyChanged; Detach removes the
 * subscription the constructor adds. Save and Delete share the Busy marker so only one runs at a
 * time, and on success hand control back through the owner's OnEditorSaved.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>
/// Gift points program editor.
/// </summary>
public partial class DoiDiemFormVM : ObservableObject
{
    /// <summary>
    /// Wire values: FreeDish and Discount are the RewardType values, Percent and TotalAmount the
    /// RestoDiscountType values; they are both compared against and sent in the save request.
    /// </summary>
    private const string FreeDish = "FREE_DISH_PROGRAM";
    private const string Discount = "DISCOUNT";
    private const string Percent = "PERCENT";
    private const string TotalAmount = "TOTAL_AMOUNT";

    private readonly ICrmManagementService _crmService;
    /// <summary>
    /// Null for a new program; IsEdit, the header, the delete command and the carried-over Id,
    /// ImageUrl and SortIndex all read it.
    /// </summary>
    private readonly CrmLoyaltyPointExchangeDishDto? _program;
    private readonly CrmChuongTrinhDoiDiemPageVM _owner;

    // ---- form fields ----

    [ObservableProperty]
    private string rewardType;

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string description;

    [ObservableProperty]
    private long pointPrice;

    [ObservableProperty]
    private string restoDiscountType;

    [ObservableProperty]
    private long amount;

    /// <summary>
    /// Zero means no cap; Save sends it as null, and only in percent mode.
    /// </summary>
    [ObservableProperty]
    private long maxAmount;

    [ObservableProperty]
    private long minTotalAmount;

    [ObservableProperty]
    private bool isShippingDiscount;

    /// <summary>
    /// Null until a dish is picked; only the first entry of the program's SpecificDishIds is kept
    /// here.
    /// </summary>
    [ObservableProperty]
    private long? giftDishId;

    [ObservableProperty]
    private long numberOfDaysValid;

    [ObservableProperty]
    private bool hideOnWebsite;

    [ObservableProperty]
    private bool available;

    public ObservableCollection<CrmDishPickRow> DishRows { get; } = new();

    public DoiDiemFormVM(ICrmManagementService crmService, CrmChuongTrinhDoiDiemPageVM owner,
        CrmLoyaltyPointExchangeDishDto? program)
    {
        _crmService = crmService;
        _owner = owner;
        _program = program;

        // Any program not flagged as a free-dish reward, including a new one, opens as a discount.
        RewardType = program?.IsFreeDishReward == true ? FreeDish : Discount;
        Name = program?.Name ?? string.Empty;
        Description = program?.Description ?? string.Empty;
        // Decimal values are rounded to the nearest long; decimal Math.Round rounds halves to even
        // by default, so 2.5 becomes 2 and 3.5 becomes 4.
        PointPrice = (long)System.Math.Round(program?.PointPrice ?? 0m);
        // Anything other than TotalAmount, including null, falls back to Percent.
        RestoDiscountType = program?.RestoDiscountType == TotalAmount ? TotalAmount : Percent;
        Amount = (long)System.Math.Round(program?.Amount ?? 0m);
        MaxAmount = (long)System.Math.Round(program?.MaxAmount ?? 0m);
        MinTotalAmount = (long)System.Math.Round(program?.MinTotalAmount ?? 0m);
        IsShippingDiscount = program?.IsShippingDiscount == true;
        GiftDishId = program?.SpecificDishIds is { Count: > 0 } ids ? ids[0] : null;
        // A new program defaults to 30 valid days and to being available.
        NumberOfDaysValid = program?.NumberOfDaysValid ?? 30;
        HideOnWebsite = program?.HideOnWebsite == true;
        Available = program?.Available ?? true;

        // The gift picker reads the shared menu; follow its load state.
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        // Opening a free-dish program asks the owner to load the menu so the gift dish can be
        // resolved by id.
        if (IsFreeDish) _owner.EnsureMenu();
    }

    /// <summary>
    /// The gift and picker getters read owner state directly, so they are re-raised and the dish
    /// rows rebuilt whenever the menu, its loading flag or its error changes.
    /// </summary>
    private void OnOwnerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CrmChuongTrinhDoiDiemPageVM.Menu)
            or nameof(CrmChuongTrinhDoiDiemPageVM.MenuLoading)
            or nameof(CrmChuongTrinhDoiDiemPageVM.MenuError))
        {
            RaiseGift();
            RebuildDishRows();
        }
    }

    internal void Detach() => _owner.PropertyChanged -= OnOwnerPropertyChanged;

    // ---- header ----

    public bool IsEdit => _program?.Id != null;
    public string HeaderTitle => IsEdit ? "Sửa chương trình" : "Chương trình mới";
    /// <summary>
    /// A whitespace-only URL counts as no image.
    /// </summary>
    public string? ImageUrl => string.IsNullOrWhiteSpace(_program?.ImageUrl) ? null : _program!.ImageUrl;

    // ---- reward type ----

    public bool IsFreeDish => RewardType == FreeDish;
    public bool IsDiscountType => !IsFreeDish;
    public bool IsPercent => RestoDiscountType == Percent;
    public bool IsTotalAmount => !IsPercent;
    public bool ShowMaxAmount => IsDiscountType && IsPercent;
    public string AmountSuffix => IsPercent ? "%" : "đ";

    /// <summary>
    /// Radio-button style: only a true value switches the type, so the unchecking of the other
    /// button changes nothing.
    /// </summary>
    public bool IsDiscountSelected
    {
        get => IsDiscountType;
        set { if (value) RewardType = Discount; }
    }

    public bool IsFreeDishSelected
    {
        get => IsFreeDish;
        set { if (value) RewardType = FreeDish; }
    }

    public bool IsPercentSelected
    {
        get => IsPercent;
        set { if (value) RestoDiscountType = Percent; }
    }

    public bool IsTotalAmountSelected
    {
        get => IsTotalAmount;
        // Switching to a fixed total clears any cap left from percent mode; OnMaxAmountChanged
        // refreshes MaxAmountText so the cleared value shows.
        set
        {
            if (value)
            {
                RestoDiscountType = TotalAmount;
                MaxAmount = 0;
            }
        }
    }

    // ---- money / digit fields ----

    public string PointPriceText
    {
        // Text wrappers format the long fields for input and parse typed text back through
        // CrmFormat.ParseDigits.
        get => CrmFormat.FormatInput(PointPrice);
        set => PointPrice = CrmFormat.ParseDigits(value);
    }

    public string AmountText
    {
        get => CrmFormat.FormatInput(Amount);
        set => Amount = CrmFormat.ParseDigits(value);
    }

    public string MaxAmountText
    {
        get => CrmFormat.FormatInput(MaxAmount);
        set => MaxAmount = CrmFormat.ParseDigits(value);
    }

    public string MinTotalAmountText
    {
        get => CrmFormat.FormatInput(MinTotalAmount);
        set => MinTotalAmount = CrmFormat.ParseDigits(value);
    }

    public string DaysText
    {
        get => CrmFormat.FormatInput(NumberOfDaysValid);
        set => NumberOfDaysValid = CrmFormat.ParseDigits(value);
    }

    // ---- validation ----

    private bool NameError => string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Points and days must be at least 1; the amount rules apply only to discounts, and a percent
    /// above 100 is an error, so Amount 150 fails under Percent but passes under TotalAmount.
    /// </summary>
    private bool PointError => PointPrice < 1;
    private bool AmountError => !IsFreeDish && Amount < 1;
    private bool PercentError => !IsFreeDish && IsPercent && Amount > 100;
    private bool DishError => IsFreeDish && GiftDishId == null;
    private bool DaysError => NumberOfDaysValid < 1;

    /// <summary>
    /// Checked by Save regardless of Submitted; the Invalid flags below only control display.
    /// </summary>
    private bool HasError => NameError || PointError || AmountError || PercentError
                             || DishError || DaysError;

    // Invalid — and so red — only after the first attempted save.
    public bool NameInvalid => Submitted && NameError;
    public bool PointInvalid => Submitted && PointError;
    /// <summary>
    /// The amount box also turns red for a percent above 100, with PercentInvalid distinguishing
    /// that case.
    /// </summary>
    public bool AmountInvalid => Submitted && (AmountError || PercentError);
    public bool PercentInvalid => Submitted && PercentError;
    public bool DishInvalid => Submitted && DishError;
    public bool DaysInvalid => Submitted && DaysError;

    /// <summary>
    /// Switching to free dish also triggers a menu load for the picker.
    /// </summary>
    partial void OnRewardTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFreeDish));
        OnPropertyChanged(nameof(IsDiscountType));
        OnPropertyChanged(nameof(IsDiscountSelected));
        OnPropertyChanged(nameof(IsFreeDishSelected));
        OnPropertyChanged(nameof(ShowMaxAmount));
        RaiseValidation();
        if (IsFreeDish) _owner.EnsureMenu();
    }

    partial void OnNameChanged(string value) => RaiseValidation();
    partial void OnPointPriceChanged(long value) => RaiseValidation();

    partial void OnRestoDiscountTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsPercent));
        OnPropertyChanged(nameof(IsTotalAmount));
        OnPropertyChanged(nameof(IsPercentSelected));
        OnPropertyChanged(nameof(IsTotalAmountSelected));
        OnPropertyChanged(nameof(ShowMaxAmount));
        OnPropertyChanged(nameof(AmountSuffix));
        RaiseValidation();
    }

    partial void OnAmountChanged(long value) => RaiseValidation();

    partial void OnMaxAmountChanged(long value) => OnPropertyChanged(nameof(MaxAmountText));

    partial void OnGiftDishIdChanged(long? value)
    {
        RaiseGift();
        RaiseValidation();
    }

    partial void OnNumberOfDaysValidChanged(long value) => RaiseValidation();
    /// <summary>
    /// Every Invalid flag depends on Submitted, so all of them are re-raised when it flips.
    /// </summary>
    partial void OnSubmittedChanged(bool value) => RaiseValidation();

    private void RaiseValidation()
    {
        OnPropertyChanged(nameof(NameInvalid));
        OnPropertyChanged(nameof(PointInvalid));
        OnPropertyChanged(nameof(AmountInvalid));
        OnPropertyChanged(nameof(PercentInvalid));
        OnPropertyChanged(nameof(DishInvalid));
        OnPropertyChanged(nameof(DaysInvalid));
    }

    // ---- gift dish ----

    private RestoDish? GiftDish
    {
        get
        {
            // Searches every category of the owner's menu; returns null when no dish is chosen,
            // the menu is not loaded, or the id is no longer in it.
            if (GiftDishId is not long id) return null;
            var menu = _owner.Menu;
            return menu?.SelectMany(c => c.restoDishes).FirstOrDefault(d => d.id == id);
        }
    }

    public bool HasGiftDish => GiftDishId != null;
    public bool NoGiftDish => GiftDishId == null;
    public string? GiftImageUrl =>
        string.IsNullOrWhiteSpace(GiftDish?.imageUrl) ? null : GiftDish!.imageUrl;

    public string? GiftPriceText =>
        GiftDish == null ? null : CrmFormat.FormatVnd(GiftDish.price);

    /// <summary>
    /// Shows loading only while the menu loads and the dish is not yet resolved.
    /// </summary>
    public bool GiftLoading => _owner.MenuLoading && GiftDish == null;

    /// <summary>
    /// Falls back from the dish name to the load error text, then to a not-in-menu message once
    /// loading finished, and otherwise to a loading message.
    /// </summary>
    public string GiftName => GiftDish?.name
                              ?? (_owner.MenuError != null ? "Không tải được thực đơn"
                                  : !_owner.MenuLoading && _owner.Menu != null ? "Món không còn trong thực đơn" : "Đang tải món…");

    /// <summary>
    /// Also counts as loading before any load has started, when there is neither a menu nor an
    /// error.
    /// </summary>
    public bool PickerLoading => _owner.MenuLoading || (_owner.Menu == null && _owner.MenuError == null);
    /// <summary>
    /// A previous error is hidden while a retry is loading.
    /// </summary>
    public string? PickerError => _owner.MenuLoading ? null : _owner.MenuError;
    public bool ShowPickerList => !PickerLoading && PickerError == null;
    public bool PickerEmpty => ShowPickerList && DishRows.Count == 0;

    [ObservableProperty]
    private string dishQuery = string.Empty;

    partial void OnDishQueryChanged(string value) => RebuildDishRows();

    /// <summary>
    /// Flattens the menu into a category header row followed by its matching dishes; categories
    /// with no match are skipped, an empty query matches all, and the match ignores case in the
    /// current culture, so the query " com " trims to "com" and matches "Combo".
    /// </summary>
    private void RebuildDishRows()
    {
        DishRows.Clear();
        var q = DishQuery.Trim();
        foreach (var cat in _owner.Menu ?? new())
        {
            var dishes = cat.restoDishes.Where(d => q.Length == 0
                || (d.name ?? string.Empty).Contains(q, System.StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (dishes.Count == 0) continue;
            DishRows.Add(CrmDishPickRow.Category(cat.restoCategory?.name ?? string.Empty));
            foreach (var d in dishes)
                DishRows.Add(CrmDishPickRow.ForDish(d, d.id == GiftDishId));
        }
        // PickerEmpty depends on the row count, which only changes here.
        OnPropertyChanged(nameof(PickerEmpty));
    }

    private void RaiseGift()
    {
        OnPropertyChanged(nameof(HasGiftDish));
        OnPropertyChanged(nameof(NoGiftDish));
        OnPropertyChanged(nameof(GiftImageUrl));
        OnPropertyChanged(nameof(GiftPriceText));
        OnPropertyChanged(nameof(GiftLoading));
        OnPropertyChanged(nameof(GiftName));
        OnPropertyChanged(nameof(PickerLoading));
        OnPropertyChanged(nameof(PickerError));
        OnPropertyChanged(nameof(ShowPickerList));
        OnPropertyChanged(nameof(PickerEmpty));
    }

    // ---- status ----

    [ObservableProperty]
    private bool submitted;

    /// <summary>
    /// Null when idle, otherwise "save" or "delete".
    /// </summary>
    [ObservableProperty]
    private string? busy;

    [ObservableProperty]
    private string? error;

    public bool IsSaving => Busy == "save";
    public bool IsDeleting => Busy == "delete";
    public bool IsIdle => Busy == null;

    partial void OnBusyChanged(string? value)
    {
        OnPropertyChanged(nameof(IsSaving));
        OnPropertyChanged(nameof(IsDeleting));
        OnPropertyChanged(nameof(IsIdle));
    }

    [ObservableProperty]
    private bool isPickingDish;

    // ---- commands ----

    [RelayCommand]
    private void Close() => _owner.CloseEditor();

    [RelayCommand]
    private void OpenDishPicker()
    {
        // The generated setter raises no change when the query is already empty, so the explicit
        // rebuild makes sure the rows reflect the current menu.
        DishQuery = string.Empty;
        RebuildDishRows();
        IsPickingDish = true;
    }

    [RelayCommand]
    private void CancelDishPicker() => IsPickingDish = false;

    [RelayCommand]
    private void SelectDish(CrmDishPickRow row)
    {
        // Category header rows carry no dish and are ignored.
        if (row?.Dish == null) return;
        GiftDishId = row.Dish.id;
        IsPickingDish = false;
    }

    /// <summary>
    /// Forces a reload even when a menu or error is already held.
    /// </summary>
    [RelayCommand]
    private void RetryMenu() => _owner.EnsureMenu(force: true);

    [RelayCommand]
    private async Task Save()
    {
        // Ignores the command while a save or delete is still running.
        if (Busy != null) return;
        // Set before the check so the invalid fields turn red on this first attempt.
        Submitted = true;
        if (HasError)
        {
            Error = "Vui lòng kiểm tra lại các ô được tô đỏ";
            return;
        }

        Busy = "save";
        Error = null;

        // Id, ImageUrl and SortIndex come from the edited program; a new program sends a null Id
        // and sort index 0.
        var payload = new CrmSaveExchangeProgramRequest
        {
            Id = _program?.Id,
            ImageUrl = _program?.ImageUrl,
            Name = Name.Trim(),
            Description = Description.Trim(),
            PointPrice = PointPrice,
            NumberOfDaysValid = NumberOfDaysValid,
            Available = Available,
            HideOnWebsite = HideOnWebsite,
            SortIndex = _program?.SortIndex ?? 0,
            RewardType = RewardType,
        };
        if (IsFreeDish)
        {
            payload.SalesProgramType = "FREE_DISH";
            // HasError has already excluded a null GiftDishId in free-dish mode.
            payload.SpecificDishIds = new System.Collections.Generic.List<long> { GiftDishId!.Value };
        }
        else
        {
            payload.Amount = Amount;
            // Zero values for the cap and the minimum total are sent as null; the cap is sent only
            // in percent mode.
            payload.MaxAmount = IsPercent && MaxAmount > 0 ? MaxAmount : null;
            payload.MinTotalAmount = MinTotalAmount > 0 ? MinTotalAmount : null;
            payload.RestoDiscountType = RestoDiscountType;
            payload.IsShippingDiscount = IsShippingDiscount;
        }

        // The finally clears Busy after success, a failed result or an exception, and an exception
        // still propagates to the caller.
        try
        {
            var result = await _crmService.SaveExchangeProgramAsync(payload);
            // A failed result keeps the editor open and shows the service's error text.
            if (!result.Success)
            {
                Error = result.Error;
                return;
            }
            _owner.OnEditorSaved(IsEdit ? "Đã lưu chương trình đổi điểm" : "Đã tạo chương trình đổi điểm");
        }
        finally
        {
            Busy = null;
        }
    }

    [RelayCommand]
    private async Task Delete()
    {
        // Deleting needs an existing program id and no operation in progress.
        if (_program?.Id is not long id || Busy != null) return;

        // Any answer other than an explicit yes, including dismissing the dialog, cancels.
        if (await MaterialDialogHelper.ShowConfirmYesNoAsync(
                $"Khách sẽ không thể đổi điểm lấy \"{_program.Name}\" nữa.",
                "Xóa chương trình?", "Xóa", "Không") != true)
            return;

        Busy = "delete";
        Error = null;
        try
        {
            var result = await _crmService.DeleteExchangeProgramAsync(id);
            if (!result.Success)
            {
                Error = result.Error;
                return;
            }
            // A completed delete is reported through the same owner callback as a save.
            _owner.OnEditorSaved("Đã xóa chương trình đổi điểm");
        }
        finally
        {
            Busy = null;
        }
    }
}
