namespace PromotionService
{
	/// <summary>
	/// How a message or teaser changed in the cache. Zero is none: it came from the cache unchanged.
	/// It stands in the root namespace so that it wins over System.Windows.Condition where both are in reach.
	/// </summary>
	public enum Condition
	{
		/// <summary>
		/// Values start at 1 so that default(Condition), zero, never matches a named change.
		/// </summary>
		Added = 1,
		Updated,
		Deactivated
	}
}
