using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Extensions;
using PromotionService.Extensions;

namespace PromotionService.Controls
{
	/// <summary>
	/// Contains the content to show in a popup to promote.
	/// </summary>
	public partial class TeaserUserControl : UserControl
	{
		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(TeaserUserControl));

		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty TapCommandProperty = DependencyProperty.Register("TapCommand", typeof(ICommand), typeof(TeaserUserControl));

		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty RateCommandProperty = DependencyProperty.Register("RateCommand", typeof(ICommand), typeof(TeaserUserControl));

		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(TeaserUserControl), new PropertyMetadata(String.Empty));

		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(TeaserUserControl), new PropertyMetadata(String.Empty));

		/// <summary>
		/// Provides bindable properties for the <see cref="TeaserUserControl"/> type.
		/// </summary>
		public static readonly DependencyProperty ApplicationNameProperty = DependencyProperty.Register("ApplicationName", typeof(string), typeof(TeaserUserControl), new PropertyMetadata(String.Empty));

		/// <summary>
		/// Key that the supplied resource dictionary XAML must use for the teaser data template.
		/// </summary>
		private const string TeaserUserControlTemplateName = "TeaserTemplate";

		/// <summary>
		/// Initializes a new instance of the <see cref="TeaserUserControl" /> class.
		/// </summary>
		public TeaserUserControl()
		{
			this.InitializeComponent();
			// Runs after InitializeComponent; ApplicationName keeps its empty default when no
			// IApplicationInfo binding is registered.
			this.FillApplicationName();
		}

		/// <summary>
		/// Occurs when the teaser is closed.
		/// </summary>
		public event EventHandler Closed;

		/// <summary>
		/// Gets or sets the close command.
		/// </summary>
		public ICommand CloseCommand
		{
			get { return (ICommand)GetValue(CloseCommandProperty); }
			set { SetValue(CloseCommandProperty, value); }
		}

		/// <summary>
		/// Gets or sets the tap command.
		/// </summary>
		public ICommand TapCommand
		{
			get { return (ICommand)GetValue(TapCommandProperty); }
			set { SetValue(TapCommandProperty, value); }
		}

		/// <summary>
		/// Gets or sets the rate command.
		/// </summary>
		public ICommand RateCommand
		{
			get { return (ICommand)GetValue(RateCommandProperty); }
			set { SetValue(RateCommandProperty, value); }
		}

		/// <summary>
		/// Gets or sets the title text for teaser.
		/// </summary>
		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		/// <summary>
		/// Gets or sets the body text for teaser.
		/// </summary>
		public string Body
		{
			get { return (string)GetValue(BodyProperty); }
			set { SetValue(BodyProperty, value); }
		}

		/// <summary>
		/// Gets or sets the internal application name for telemetry.
		/// </summary>
		public string ApplicationName
		{
			get { return (string)GetValue(ApplicationNameProperty); }
			set { SetValue(ApplicationNameProperty, value); }
		}

		/// <summary>
		/// Shows a teaser.
		/// </summary>
		/// <param name="resourceDictionaryContent">Resource dictionary for teaser.</param>
		/// <param name="tapAction">Tap action.</param>
		/// <param name="closeAction">Close action.</param>
		/// <param name="rateAction">Rate action.</param>
		/// <returns>A <see cref="Task"/> object that represents the asynchronous operation.</returns>
		public async Task ShowAsync(string resourceDictionaryContent, Action tapAction, Action closeAction, Action rateAction)
		{
			// Commands must be assigned before the private ShowAsync, because that method copies
			// their current values into the content object.
			this.CloseCommand = new SimpleCommand(() => this.ActionExecute(closeAction));
			this.TapCommand = new SimpleCommand(() => this.ActionExecute(tapAction));
			this.RateCommand = new SimpleCommand(() => this.ActionExecute(rateAction));

			await this.ShowAsync(resourceDictionaryContent);
		}

		/// <summary>
		/// Shows a teaser.
		/// </summary>
		/// <typeparam name="T">Type of a parameter to invoke action.</typeparam>
		/// <param name="resourceDictionaryContent">Resource dictionary for teaser.</param>
		/// <param name="tapAction">Tap action.</param>
		/// <param name="closeAction">Close action.</param>
		/// <param name="rateAction">Rate action.</param>
		/// <returns>A <see cref="Task"/> object that represents the asynchronous operation.</returns>
		public async Task ShowAsync<T>(string resourceDictionaryContent, Action<T> tapAction, Action closeAction, Action rateAction) where T : class
		{
			this.CloseCommand = new SimpleCommand(() => this.ActionExecute(closeAction));
			// Tap receives the command parameter cast to T, or null when the cast fails.
			this.TapCommand = new SimpleCommand<T>(parameter => this.ActionExecute(tapAction, parameter));
			this.RateCommand = new SimpleCommand(() => this.ActionExecute(rateAction));

			await this.ShowAsync(resourceDictionaryContent);
		}

		private async Task ShowAsync(string resourceDictionaryContent)
		{
			// Null or empty XAML shows nothing, and the returned task completes without error.
			if (!String.IsNullOrEmpty(resourceDictionaryContent))
			{
				ResourceDictionary resourceDictionary = null;
				try
				{
					// Malformed XAML is swallowed, so the caller sees no teaser and no exception.
					// XAML that parses to something other than a ResourceDictionary ends the same
					// way.
					resourceDictionary = XamlReader.Parse(resourceDictionaryContent) as ResourceDictionary;
				}
				catch (XamlParseException)
				{
				}

				// The teaser is shown only when the dictionary holds a DataTemplate under
				// TeaserTemplate. Otherwise the call silently does nothing.
				if ((resourceDictionary != null) && resourceDictionary.Contains(TeaserUserControlTemplateName))
				{
					var dataTemplate = resourceDictionary[TeaserUserControlTemplateName] as DataTemplate;
					if (dataTemplate != null)
					{
						// Title, Body and ApplicationName are read at this moment, so they must be
						// set before ShowAsync is called.
						this.Content = new TeaserContent
						{
							Body = this.Body,
							Title = this.Title,
							TapCommand = this.TapCommand,
							CloseCommand = this.CloseCommand,
							ApplicationName = this.ApplicationName,
							RateCommand = this.RateCommand
						};

						this.ContentTemplate = dataTemplate;

						// ClosedAction is handed to the popup so that the Closed event is raised
						// from there.
						await this.ShowInPopupAsync(ClosedAction);
					}
				}
			}
		}

		private void FillApplicationName()
		{
			if (CommonFactory.IsBindingExist(typeof(IApplicationInfo)))
			{
				var applicationInfo = CommonFactory.GetInstance<IApplicationInfo>();
				this.ApplicationName = applicationInfo.ApplicationInternalName;
			}
		}

		/// <summary>
		/// Closes teaser.
		/// </summary>
		public new void Close()
		{
			// Hides first, then runs the close command. That command hides again through
			// ActionExecute before invoking the caller's close action.
			this.Hide();
			this.CloseCommand?.Execute(null);
		}

		private void Hide()
		{
			PopupExtensions.CloseOpenedPopup();
		}

		private void ClosedAction()
		{
			// Raised through SafeInvoke with this control as the sender.
			this.Closed?.SafeInvoke(this);
		}

		/// <summary>
		/// The popup is hidden even when the action is null, so every button closes the teaser.
		/// </summary>
		private void ActionExecute(Action action)
		{
			this.Hide();
			action?.Invoke();
		}

		private void ActionExecute<T>(Action<T> action, T parameter)
		{
			this.Hide();
			action?.Invoke(parameter);
		}
	}
}
