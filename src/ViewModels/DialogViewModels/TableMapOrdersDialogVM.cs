/*
 * Shows the orders of one table-map card and groups orders into such cards. GroupOrdersByTable
 * builds one card per table by matching each order's serviceType to the table name, plus a leading
 * card for orders with no serviceType. The constructor turns a card's orders into rows, each given
 * the current user from global state. Every row command ignores a null order, closes the
 * "RootDialog" host, then passes the order to the host page VM for detail, edit, delivery or
 * payment.
 */
using Ralvelia.Models;
using Ralvelia.State;
using Ralvelia.ViewModels.PageViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class TableMapOrdersDialogVM : ObservableObject
    {
        /// <summary>
        /// Page VM that carries out every row action; this dialog only forwards orders to it.
        /// </summary>
        private readonly TaiQuanPageVM _host;

        public ObservableCollection<TableMapOrderRowUi> Rows { get; } = new();

        public TableMapOrdersDialogVM(TableMapItem table, TaiQuanPageVM host)
        {
            _host = host;
            TableName = table.NameTable;
            var cur = GlobalCurrentUserState.Instance.User;
            foreach (var o in table.Orders)
                Rows.Add(new TableMapOrderRowUi(o, cur));
        }

        public string TableName { get; }

        /// <summary>
        /// Một thẻ cho mỗi bàn của Sơ đồ bàn với các đơn của bàn đó; đơn không có bàn gom vào thẻ đầu.
        /// </summary>
        public static ObservableCollection<TableMapItem> GroupOrdersByTable(IEnumerable<RestoTable> tables, IEnumerable<MerchantOrder> orders)
        {
            var items = new ObservableCollection<TableMapItem>();
            foreach (var table in tables)
            {
                // Matching is by exact string equality, so an order whose serviceType is non-empty
                // but names no table appears in no card.
                var tableOrders = orders.Where(o => o.serviceType == table.name).ToList();
                items.Add(new TableMapItem
                {
                    IdTable = table.id,
                    NameTable = table.name,
                    IsOccupied = tableOrders.Count > 0,
                    Orders = tableOrders
                });
            }
            // Orders with null or empty serviceType go to a separate card with IdTable -1.
            var noTableOrders = orders.Where(o => string.IsNullOrEmpty(o.serviceType)).ToList();
            // This card is added only when such orders exist, and Insert(0, …) places it before
            // all table cards.
            if (noTableOrders.Count > 0)
                items.Insert(0, new TableMapItem
                {
                    IdTable = -1,
                    NameTable = "Tạo lại đơn",
                    IsOccupied = true,
                    Orders = noTableOrders
                });
            return items;
        }

        [RelayCommand]
        private void ViewOrder(MerchantOrder? order)
        {
            if (order is null) return;
            // The dialog is closed first, so the host's handling runs after it is gone.
            DialogHost.Close("RootDialog");
            _host.TableMapOpenDetail(order, openPayment: false);
        }

        [RelayCommand]
        private async Task EditRowOrder(MerchantOrder? order)
        {
            if (order is null) return;
            DialogHost.Close("RootDialog");
            await _host.TableMapEditOrderAsync(order);
        }

        [RelayCommand]
        private async Task DeliveryRowOrder(MerchantOrder? order)
        {
            if (order is null) return;
            DialogHost.Close("RootDialog");
            await _host.TableMapHandleDeliveryAsync(order);
        }

        [RelayCommand]
        private void PayRowOrder(MerchantOrder? order)
        {
            if (order is null) return;
            DialogHost.Close("RootDialog");
            _host.TableMapOpenDetail(order, openPayment: true);
        }
    }
}
