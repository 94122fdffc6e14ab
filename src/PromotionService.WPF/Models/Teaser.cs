/*
 * Describes a teaser: text, keyed tap actions, action results, and cache, show and delay settings.
 * A legacy single action is still read, then folded into the Actions dictionary after
 * deserialization. Condition stays in memory only.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PromotionService.Models
{
	[DataContract]
	public class Teaser
	{
		public Teaser()
		{
			Actions = new Dictionary<string, TeaserAction>();
		}

		[DataMember(Name = "Id")] public int Id { get; set; }

		[DataMember(Name = "Title")] public string Title { get; set; }

		[DataMember(Name = "Content")] public string Content { get; set; }

		[System.Obsolete("Now we should use Dictionaty of tap action settings!")]
		[DataMember(Name = "TeaserActionSettings")] public TeaserAction Action { get; set; }

		/// <summary>
		/// Action keys are strings; the constants below name the three that are defined here.
		/// </summary>
		[DataMember(Name = "ActionSettings")] public Dictionary<string, TeaserAction> Actions { get; set; }

		[DataMember(Name = "TeaserActionResults")]
		public TeaserActionResults ActionResults { get; set; }

		[DataMember(Name = "CacheSettings")] public CacheSettings CacheSettings { get; set; }

		[DataMember(Name = "ShowSettings")] public ShowSettings ShowSettings { get; set; }

		[DataMember(Name = "DelaySettings")] public DelaySettings DelaySettings { get; set; }

		[IgnoreDataMember] public Condition Condition { get; set; }

		/// <summary>
		/// Runs after reading. If a legacy action arrived, Actions is created when it is null, and
		/// the action is stored under DefaultActionKey unless that key already exists. Action is
		/// then set to null in either case, so a teaser that has both keeps only the dictionary
		/// entry.
		/// </summary>
		[OnDeserialized]
		public void OnDesertialized(StreamingContext context)
		{
			if (Action != null)
			{
				if (Actions == null) Actions = new Dictionary<string, TeaserAction>();
				if (!Actions.ContainsKey(DefaultActionKey)) Actions.Add(DefaultActionKey, Action);
				Action = null;
			}
		}

		/// <summary>
		/// DefaultActionKey receives the migrated legacy action; the close and rate keys are not
		/// used inside this class.
		/// </summary>
		public static readonly string DefaultActionKey = "DEFAULT";
		public static readonly string DefaultCloseActionKey = "CLOSE_ACTION";
		public static readonly string DefaultRateActionKey = "RATE_ACTION";
	}
}
