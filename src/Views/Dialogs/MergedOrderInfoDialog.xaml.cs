/*
 * A user control with a static helper that turns an order's comma-separated fromOriginalOrderIds
 * into a list of IDs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Models;

namespace Ralvelia.Views.Dialogs
{
    public partial class MergedOrderInfoDialog : UserControl
    {
        public MergedOrderInfoDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null or empty input gives an empty list. For example, " A1, ,B2 " splits into three
        /// parts, trims them to "A1", "" and "B2", and drops the blank one, leaving ["A1", "B2"].
        /// </summary>
        public static List<string> GetMergedOrderIds(MerchantOrder order)
        {
            if (string.IsNullOrEmpty(order.fromOriginalOrderIds))
                return new List<string>();
            return order.fromOriginalOrderIds.Split(',')
                .Select(id => id.Trim())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }
    }
}
