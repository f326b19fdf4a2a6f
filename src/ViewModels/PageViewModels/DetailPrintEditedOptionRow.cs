using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.ViewModels.PageViewModels;

/// <summary>Một dòng checkbox trong popup in bao thư / hoá đơn.</summary>
public sealed partial class DetailPrintEditedOptionRow : ObservableObject
{
    public string Title { get; init; } = string.Empty;
    public DetailPrintEditedOptionKind Kind { get; init; }
    /// <summary>
    /// Position of the secondary printer setting this row refers to.
    /// </summary>
    public int AdditionSettingsIndex { get; init; }

    /// <summary>
    /// Generates the observable IsChecked property bound to the checkbox.
    /// </summary>
    [ObservableProperty]
    private bool isChecked;
}
