/*
 * Holds the page's bindable state as private fields that the CommunityToolkit source generator
 * turns into public properties raising change notifications, which the other parts of this partial
 * class set and bound views react to.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class TaiQuanPageVM : ObservableObject
{
    [ObservableProperty] private bool _isDineInOrderSourceFiltering;

    [ObservableProperty] private bool _isDineInSearchEmpty;

    /// <summary>
    /// The generated setter notifies only when the value differs, so an int token is bumped to
    /// force a refresh, since each increment (for example 4 to 5) is a new value.
    /// </summary>
    [ObservableProperty] private int _readyOrderIdsChangeToken;

    /// <summary>Which dashboard order row is calling APIs (Hoàn thành / Phục vụ). Avoids disabling Phục vụ on orders that are still only "completed".</summary>
    [ObservableProperty] private string? _approvingOrderId;

    [ObservableProperty] private bool _isLoadingOrders;

    [ObservableProperty] private int _totalTableCount;

    [ObservableProperty] private int _occupiedTableCount;

    [ObservableProperty] private int _availableTableCount;

    /// <summary>
    /// Bumped like the token above, so views re-read cart discounts.
    /// </summary>
    [ObservableProperty] private int _cartDiscountsChangeToken;

    [ObservableProperty] private int _cartItemCount;

    [ObservableProperty] private decimal _cartTotal;

    [ObservableProperty] private bool _isCreatingOrder;

    [ObservableProperty] private bool _isTaiQuanPrintEditedAfterSaveModalVisible;

    [ObservableProperty] private bool _isRequestPrintConfirmModalVisible;

    /// <summary>
    /// Nullable, so no table may be selected.
    /// </summary>
    [ObservableProperty] private RestoTable? _selectedTable;

    [ObservableProperty] private bool _isTurnOnShift;

    /// <summary>
    /// Nullable, so no shift object may be held.
    /// </summary>
    [ObservableProperty] private RestoShift? _currentShift;

    [ObservableProperty] private bool _isNotStartingShift;

    [ObservableProperty] private bool _isBepKitchenRole;

    /// <summary>Incremented when bep_kitchen dashboard visual state changes so the view can re-run refresh animation.</summary>
    [ObservableProperty] private int _bepKitchenUiVersion;

    [ObservableProperty] private bool _isBepKitchenActionBusy;

    /// <summary>
    /// Kept apart from the flag above, so each busy state can be set and bound on its own.
    /// </summary>
    [ObservableProperty] private bool _isBepKitchenAcceptBusy;
}
