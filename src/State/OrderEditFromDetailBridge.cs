/*
 * Static, settable callback slots for editing an order, switching tab and reorder success; each
 * stays null until assigned.
 */
using System;
using System.Threading.Tasks;
using Ralvelia.Models;

namespace Ralvelia.State
{
    public static class OrderEditFromDetailBridge
    {
        public static Func<MerchantOrder, Task>? HandlerAsync { get; set; }

        public static Action? NavigateToDonHangMoiTab { get; set; }

        public static Func<Task>? ReOrderSuccessHandlerAsync { get; set; }
    }
}
