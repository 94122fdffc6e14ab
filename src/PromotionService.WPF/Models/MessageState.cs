/*
 * Tracks how a message has been shown: whether it was cancelled, a launch count, and whether and
 * when to show it later.
 */
using System;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class MessageState
	{
		public MessageState()
		{
			// ToUniversalTime treats the default Unspecified value as local time and returns a
			// Utc-kind value, so LaterDate starts as a UTC time near DateTime.MinValue.
			LaterDate = LaterDate.ToUniversalTime();
		}

		[DataMember] public bool IsCancelled { get; set; }
		[DataMember] public int LaunchedCount { get; set; }
		[DataMember] public bool IsNeedShowLater { get; set; }
		[DataMember] public DateTime LaterDate { get; set; }
	}
}
