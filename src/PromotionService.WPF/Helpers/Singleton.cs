/*
 * Lazily builds one shared T per type argument on first Instance access.
 */
using System;

namespace PromotionService.Helpers
{
	public class Singleton<T> where T : class, new()
	{
		/// <summary>
		/// Lazy&lt;T&gt; uses its default thread-safe mode, so concurrent first reads all get the
		/// same instance.
		/// </summary>
		private static readonly Lazy<T> LazyInstance = new Lazy<T>(() => new T());
		public static T Instance => LazyInstance.Value;
	}
}
