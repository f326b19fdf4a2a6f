using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Navigation.ParameterModels;

/// <summary>Data bundle truyền sang <c>ReviewTaiQuanEndShiftPage</c> để hiển thị bill preview.</summary>
public sealed class ReviewTaiQuanEndShiftNavArgs
{
    /// <summary>
    /// Both members are required, so the end-of-shift page always has a host VM and shift details.
    /// </summary>
    public required TaiQuanPageVM Host { get; init; }
    public required RestoShiftDetailsDto Details { get; init; }
}
