/*
 * Event data that carries an old and a new value of any type.
 */
using System;

namespace PromotionService.Models.EventArgs
{
	public class GenericPromotionEventArgs<T> : System.EventArgs
	{
		/// <summary>
		/// With only a new value given, OldValue is default(T), so null for reference types and 0
		/// for int.
		/// </summary>
		public GenericPromotionEventArgs(T newValue) : this(default(T), newValue)
		{
		}

		public GenericPromotionEventArgs(T oldValue, T newValue)
		{
			NewValue = newValue;
			OldValue = oldValue;
		}

		public T NewValue { get; }
		public T OldValue { get; }
	}
}
