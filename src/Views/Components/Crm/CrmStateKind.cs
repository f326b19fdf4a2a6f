/*
 * Holds the CRM states Loading, Empty and Error. Loading is the zero-valued default.
 */
namespace Ralvelia.Views.Components.Crm;

public enum CrmStateKind
{
    Loading,
    Empty,
    Error,
}
