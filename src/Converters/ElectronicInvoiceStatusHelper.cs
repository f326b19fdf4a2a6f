/*
 * Classifies an order's electronic invoice as missing, draft or issued, where issued means its
 * autoSign text reads as true.
 */
using Ralvelia.Models;
using System;
using System.Windows;

namespace Ralvelia.Converters
{
    internal static class ElectronicInvoiceStatusHelper
    {
        public static bool IsSigned(string? autoSign)
        {
            if (string.IsNullOrWhiteSpace(autoSign))
            {
                return false;
            }

            // Trimming and lowercasing make " TRUE " and "1" signed, while "yes" or "0" are not.
            var normalized = autoSign.Trim().ToLowerInvariant();
            return normalized == "true" || normalized == "1";
        }

        public static ElectronicInvoiceTone GetTone(object value)
        {
            if (value is not MerchantOrder order || order.electronicInvoice == null)
            {
                return ElectronicInvoiceTone.Missing;
            }

            // Unsigned includes a null or blank autoSign.
            if (!IsSigned(order.electronicInvoice.autoSign))
            {
                return ElectronicInvoiceTone.Draft;
            }

            return ElectronicInvoiceTone.Issued;
        }
    }
}
