using System.Windows.Input;

namespace PromotionService.Controls
{
	/// <summary>
	/// The data that a teaser template binds to.
	/// </summary>
	public class TeaserContent
	{
		/// <summary>
		/// Gets or sets the title text for teaser.
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// Gets or sets the body text for teaser.
		/// </summary>
		public string Body { get; set; }

		/// <summary>
		/// Gets or sets the internal application name for telemetry.
		/// </summary>
		public string ApplicationName { get; set; }

		/// <summary>
		/// Gets or sets the tap command.
		/// </summary>
		public ICommand TapCommand { get; set; }

		/// <summary>
		/// Gets or sets the close command.
		/// </summary>
		public ICommand CloseCommand { get; set; }

		/// <summary>
		/// Gets or sets the rate command.
		/// </summary>
		public ICommand RateCommand { get; set; }
	}
}
