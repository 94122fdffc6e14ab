using System;
using System.Windows.Input;

namespace PromotionService.Controls
{
	/// <remarks>
	/// This class is for internal using only. Please do not use it.
	/// </remarks>
	internal class SimpleCommand : ICommand
	{
		/// <summary>
		/// Shared no-op so that a null action passed to the constructor never has to be checked
		/// again at execute time.
		/// </summary>
		private static readonly Action EmptyExecute = () => { };
		private readonly Action execute;

		public event EventHandler CanExecuteChanged;

		public SimpleCommand(Action execute)
		{
			this.execute = execute ?? EmptyExecute;
		}

		/// <summary>
		/// Always executable, so bound controls are never disabled by this command.
		/// </summary>
		bool ICommand.CanExecute(object parameter)
		{
			return true;
		}

		void ICommand.Execute(object parameter)
		{
			this.execute();
		}
	}

	/// <remarks>
	/// This class is for internal using only. Please do not use it.
	/// </remarks>
	internal class SimpleCommand<T> : ICommand
		where T : class
	{
		/// <summary>
		/// Shared no-op used when the constructor receives a null action.
		/// </summary>
		private static readonly Action<T> EmptyExecute = parameter => { };
		private readonly Action<T> execute;

		public event EventHandler CanExecuteChanged;

		public SimpleCommand(Action<T> execute)
		{
			this.execute = execute ?? EmptyExecute;
		}

		bool ICommand.CanExecute(object parameter)
		{
			return true;
		}

		void ICommand.Execute(object parameter)
		{
			// The "as" cast passes null to the action when the parameter is null or is not a T.
			this.execute(parameter as T);
		}
	}
}
