/*
 * Adds commands to a CommandCollection under fixed names such as "OK" or "Cancel", with localized
 * texts from the resource classes, so that views and view models can find them by name through the
 * collection's indexer. The message box helper forwards to a navigation service.
 */
using System;
using CommonResources = LorsaRa.Common.Properties.Resources;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// The usual commands of view models and message boxes.
	/// </summary>
	public static class Helper
	{
		#region Commands

		/// <summary>
		/// The name is passed before the text because Add takes (execute, canExecute, name, text),
		/// so commands["OK"] finds this command whatever language its text is shown in.
		/// </summary>
		public static RelayCommand AddOKCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "OK", UIResources.OK);
		}

		public static RelayCommand AddSelectCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Select", UIResources.Select);
		}

		/// <summary>
		/// A null canExecute makes the command always runnable, since RelayCommand.CanExecute
		/// returns true when it has no delegate.
		/// </summary>
		public static RelayCommand AddCancelCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Cancel", CommonResources.Cancel);
		}

		public static RelayCommand AddCloseCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Close", CommonResources.Close);
		}

		public static RelayCommand AddApplyCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Apply", CommonResources.Apply);
		}

		public static RelayCommand AddAddCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Add", CommonResources.Add);
		}

		/// <summary>
		/// The generic form wraps canExecute in a Predicate&lt;T&gt;. A command parameter that is
		/// not a T reaches both delegates as default(T), for example null for a reference type.
		/// </summary>
		public static RelayCommand<T> AddAddCommand<T>(this CommandCollection commands, Action<T> execute, Func<T, bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Add", CommonResources.Add);
		}

		public static RelayCommand AddEditCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Edit", CommonResources.Edit);
		}

		public static RelayCommand<T> AddEditCommand<T>(this CommandCollection commands, Action<T> execute, Func<T, bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Edit", CommonResources.Edit);
		}

		public static RelayCommand AddRemoveCommand(this CommandCollection commands, Action execute, Func<bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Remove", CommonResources.Remove);
		}

		public static RelayCommand<T> AddRemoveCommand<T>(this CommandCollection commands, Action<T> execute, Func<T, bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "Remove", CommonResources.Remove);
		}

		public static RelayCommand<T> AddViewCommand<T>(this CommandCollection commands, Action<T> execute, Func<T, bool> canExecute = null)
		{
			return commands.Add(execute, canExecute, "View", UIResources.View);
		}

		#endregion

		#region Message boxes

		public static BradazaMessageBoxResult ShowMessageBox(NavigationService navigationService, string message, string caption, BradazaMessageBoxButton button, BradazaMessageBoxImage image, BradazaMessageBoxResult defaultResult = BradazaMessageBoxResult.None)
		{
			// With a null navigationService, NavigationService.Current is used. That service
			// returns its forced result when one is set. Without a ShowMessageBoxImplementation,
			// it logs the message and returns defaultResult without showing anything.
			return (navigationService ?? NavigationService.Current).ShowMessageBox(new MessageBoxData(message, caption, button, image, defaultResult));
		}

		#endregion
	}
}
