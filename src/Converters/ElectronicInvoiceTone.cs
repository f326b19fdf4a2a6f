/*
 * Declares the missing, draft and issued tones for electronic invoices.
 */
namespace Ralvelia.Converters
{
    public enum ElectronicInvoiceTone
    {
        Missing,
        Draft,
        Issued
    }
}
