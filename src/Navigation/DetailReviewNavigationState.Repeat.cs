/*
 * Process-wide flag recording that an order changed in the review flow; ConsumeOrderMutated
 * reports it once, then clears it.
 */
namespace Ralvelia.Navigation
{
	public static class DetailReviewNavigationState
	{
		public static bool OrderMutatedInReviewFlow { get; set; }

		public static void MarkOrderMutated()
		{
			OrderMutatedInReviewFlow = true;
		}

		public static bool ConsumeOrderMutated()
		{
			if (!OrderMutatedInReviewFlow)
				return false;
			OrderMutatedInReviewFlow = false;
			return true;
		}
	}
}
