/*
 * Defines the row types that the order detail screen binds to, and two async operations on the
 * current order held in MerchantOrderObj. SubmitGrabAdjustOptAsync sends a Grab adjustment request
 * and swaps in the returned order. RefreshCurrentOrderFromServerAsync reloads the same order from
 * whichever endpoint matches its source or the page it was opened from. Both replace
 * MerchantOrderObj and then call RefreshDisplayProperties so the bound display values follow the
 * new order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// Lookup is case-insensitive, so "win" and "WIN" both match; the codes "WIN_INVOICE" and
        /// "WIN" map to the same label.
        /// </summary>
        private static readonly Dictionary<string, string> InvoiceProviderLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["WIN_INVOICE"] = "WIN Commerce",
            ["WIN"] = "WIN Commerce",
            ["VIETTEL"] = "Viettel",
            ["MISA"] = "MISA",
            ["HILO"] = "HILO"
        };

        /// <summary>
        /// Immutable pair of a label and an amount that is already formatted as text.
        /// </summary>
        public sealed record CompletedPrepaidRow(string Label, string AmountDisplay);

        /// <summary>
        /// One line of the dish list; its flags and preformatted strings decide which parts of the
        /// row are shown.
        /// </summary>
        public class DishItemDisplayRow
        {
            public bool IsTopping { get; set; }
            public double? Quantity { get; set; }
            public double? OldQuantity { get; set; }
            public decimal OriginalPrice { get; set; }
            public decimal DiscountPrice { get; set; }
            public bool IsEditedWithOldQuantity { get; set; }
            public bool HasQuantity { get; set; }
            public bool IsReadyForUse { get; set; }
            public bool ShowSalesProgramBadge { get; set; }
            /// <summary>
            /// The free badge and the discount badge below split on whether DiscountPrice is
            /// exactly zero, so at most one is true, and both are false when ShowSalesProgramBadge
            /// is false.
            /// </summary>
            public bool ShowFreeDishBadge => ShowSalesProgramBadge && DiscountPrice == decimal.Zero;
            public bool ShowDiscountBadge => ShowSalesProgramBadge && DiscountPrice != decimal.Zero;
            public bool HasComboItems { get; set; }
            public bool HasItemDiscount { get; set; }
            public bool ShowComment { get; set; }
            public bool HasPriceDiscount { get; set; }
            public decimal ItemDiscountPrice { get; set; }
            public bool ShowEditedDeleted { get; set; }
            public bool ShowEditedEdited { get; set; }
            public bool ShowEditedAdded { get; set; }
            public bool ShowSeparator { get; set; }
            public string Name { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
            public string OriginalOrderPrefix { get; set; } = string.Empty;
            public ObservableCollection<string> ComboItemNamesDisplay { get; set; } = new ObservableCollection<string>();
            public string ItemDiscountNameDisplay { get; set; } = string.Empty;
            public string CommentDisplay { get; set; } = string.Empty;
        }

        /// <summary>
        /// VAT rate paired with its amount, already formatted as text.
        /// </summary>
        public class VatSummaryRow
        {
            public decimal VatRate { get; set; }
            public string AmountDisplay { get; set; } = string.Empty;
        }

        /// <summary>
        /// cancelReasons has no initializer, so it stays null until it is assigned.
        /// </summary>
        private class CancelReasonSetting
        {
            public List<string> cancelReasons { get; set; }
        }

        /// <summary>
        /// Returns silently unless the order is a Grab order with an orderId, a connectorIdx and a
        /// submitted value, and no adjust request is already running.
        /// </summary>
        private async Task SubmitGrabAdjustOptAsync()
        {
            var order = MerchantOrderObj;
            if (order == null
                || !Helper.IsGrabOrder(order.orderSource)
                || string.IsNullOrEmpty(order.orderId)
                || string.IsNullOrEmpty(order.connectorIdx))
                return;
            if (order.mexOPT?.submittedOPTFromMex == null || IsLoadingGrabAdjustOpt)
                return;

            // The displayed total wins when positive; because null was rejected above, the
            // fallback yields the submitted value itself, e.g. display 0 and submitted 900 sends
            // 900, display 600 sends 600.
            int seconds = _grabOptDisplayTotalSeconds > 0
                ? _grabOptDisplayTotalSeconds
                : order.mexOPT.submittedOPTFromMex.GetValueOrDefault(GrabOptInitTotalSeconds);
            // Set before the await so a repeated call returns at the guard; the finally clears it
            // even if the service throws, and the exception still reaches the caller.
            IsLoadingGrabAdjustOpt = true;
            try
            {
                var request = new GrabAdjustOptDto
                {
                    orderId = order.orderId,
                    connectorIdx = order.connectorIdx,
                    adjustmentOPTInSec = seconds
                };
                var updated = await _orderService.GrabAdjustOptAsync(request);
                if (updated != null)
                {
                    // The whole order is replaced by the server's copy, and the display is
                    // refreshed before the success message is shown.
                    MerchantOrderObj = updated;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage("Đã cập nhật thời gian làm đơn dự kiến");
                }
                else
                {
                    ShowSnackbarMessage("Không thể cập nhật thời gian làm đơn");
                }
            }
            finally
            {
                IsLoadingGrabAdjustOpt = false;
            }
        }

        /// <summary>
        /// Reloads the current order from the endpoint that matches its source or the page it was
        /// opened from; if nothing is found, the existing object is kept.
        /// </summary>
        private async Task RefreshCurrentOrderFromServerAsync()
        {
            var current = MerchantOrderObj;
            // Without an id there is nothing to look up, so only the bindings are refreshed.
            if (current == null || string.IsNullOrEmpty(current.orderId))
            {
                RefreshDisplayProperties();
                return;
            }

            try
            {
                MerchantOrder refreshed = null;
                if (Helper.IsGrabOrder(current.orderSource) || Helper.IsBefoodOrder(current.orderSource))
                {
                    // A null or non-numeric connectorIdx falls back to 0.
                    int connectorIdx = int.TryParse(current.connectorIdx, out var parsed) ? parsed : 0;
                    refreshed = await _orderService.GetOrderDetailsAsync(current.orderId, current.orderSource.ToString(), connectorIdx);
                }
                else if (IsFutureOrderSourcePage())
                {
                    // List endpoints are searched by orderId; no match leaves refreshed null and
                    // the current order untouched.
                    var futureOrders = await _orderService.GetFutureOrdersAsync(false);
                    refreshed = futureOrders?.orders?.FirstOrDefault(o => o.orderId == current.orderId);
                }
                else if (string.Equals(SourcePage, "LichSu", StringComparison.OrdinalIgnoreCase))
                {
                    var history = await _orderService.GetOrderHistoryAsync(null);
                    refreshed = history?.orders?.FirstOrDefault(o => o.orderId == current.orderId);
                }
                else
                {
                    var acceptedOrders = await _orderService.GetAcceptedOrdersAsync(false);
                    refreshed = acceptedOrders?.FirstOrDefault(o => o.orderId == current.orderId);
                }

                if (refreshed != null)
                {
                    // Keeps an already loaded electronic invoice when the fresh copy lacks one, so
                    // the invoice does not disappear from the screen.
                    if (refreshed.electronicInvoice == null && MerchantOrderObj?.electronicInvoice != null)
                    {
                        refreshed.electronicInvoice = MerchantOrderObj.electronicInvoice;
                    }
                    MerchantOrderObj = refreshed;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on success and on any swallowed exception, so the screen always re-renders
                // from whichever order is current.
                RefreshDisplayProperties();
            }
        }
    }
}
