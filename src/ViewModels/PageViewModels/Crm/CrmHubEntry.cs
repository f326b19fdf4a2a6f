using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>Một mục trong hub CRM.</summary>
public sealed record CrmHubEntry(
    string Route,
    PackIconKind Icon,
    string Title,
    string Description,
    string Tone);
