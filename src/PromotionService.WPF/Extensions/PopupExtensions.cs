/*
 * Shows a FrameworkElement as an overlay by adding it to the first Panel found in the main
 * window's content, then waits until the popup is dismissed. Dismissal comes from the Escape key
 * on the main window or from CloseOpenedPopup, both of which complete one shared static completion
 * source. After dismissal the optional close action runs, the key handler is detached and the
 * element is removed from the panel.
 */
using CommonToolkit.Core.Extensions;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PromotionService.Extensions
{
	internal static class PopupExtensions
	{
		/// <summary>
		/// Holds the completion source of the most recently shown popup and is null when no popup
		/// is open; each ShowInPopupAsync call overwrites it.
		/// </summary>
		private static TaskCompletionSource<bool> dismissTaskSource;

		public static async Task ShowInPopupAsync(this FrameworkElement content, Action closeAction = null)
		{
			if (content != null)
			{
				var root = GetRootPanel(Application.Current.MainWindow.Content as DependencyObject);
				if (root != null)
				{
					dismissTaskSource = new TaskCompletionSource<bool>();
					RoutedEventHandler loadedHandler = null;
					// Focuses the content on its first Loaded event, then detaches itself so later
					// reloads do not move focus again.
					loadedHandler = (sender, args) =>
					{
						(content as Control)?.Focus();
						(sender as FrameworkElement).Loaded -= loadedHandler;
					};

					Application.Current.MainWindow.KeyDown += OnCoreWindowKeyDown;

					content.Loaded += loadedHandler;
					root.Children.Add(content);
					// Control stays here until TrySetResult is called; the cleanup below runs only
					// after that.
					await dismissTaskSource.Task;

					closeAction?.Invoke();

					Application.Current.MainWindow.KeyDown -= OnCoreWindowKeyDown;
					content.Loaded -= loadedHandler;
					root.Children.Remove(content);
					dismissTaskSource = null;
				}
			}
		}

		private static void OnCoreWindowKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				CloseOpenedPopup();
			}
		}

		public static void CloseOpenedPopup()
		{
			// TrySetResult makes repeated closes harmless, and the null check makes a call with no
			// open popup do nothing.
			dismissTaskSource?.TrySetResult(false);
		}

		/// <summary>
		/// Searches for the first Panel descendant; when none exists, it recurses into the Content
		/// of a ContentControl or UserControl, and returns null when neither applies.
		/// </summary>
		private static Panel GetRootPanel(DependencyObject dependencyObject)
		{	
			var dependencyObjectPanel = dependencyObject.GetFirstDescendantOfType<Panel>();
			if (dependencyObjectPanel == null)
			{
				var contentControl = dependencyObject as ContentControl;
				var frameworkElement = dependencyObject as UserControl;
				if(contentControl != null)
				{
					dependencyObjectPanel = GetRootPanel(contentControl.Content as DependencyObject);
				}
				else if(frameworkElement != null)
				{
					dependencyObjectPanel = GetRootPanel(frameworkElement.Content as DependencyObject);
				}
			}
			return dependencyObjectPanel;
		}
	}
}
