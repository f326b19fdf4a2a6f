namespace Ralvelia.ViewModels.PageViewModels.Crm;

/// <summary>Một nhóm mục trong hub CRM.</summary>
public sealed record CrmHubGroup(
    string Title,
    string Tone,
    IReadOnlyList<CrmHubEntry> Entries);
