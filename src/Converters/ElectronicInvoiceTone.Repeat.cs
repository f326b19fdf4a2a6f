/*
 * Three electronic invoice tones: missing, draft and issued.
 */
namespace Ralvelia.Converters;

public enum ElectronicInvoiceTone
{
    Missing,
    Draft,
    Issued
}
