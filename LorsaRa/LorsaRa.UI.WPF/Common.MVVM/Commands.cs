using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LorsaRa.Common;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// A command of a view model, found by its name, shown with its text and icon.
	/// </summary>
	public interface IRelayCommand : ICommand, INotifyPropertyChanged
	{
		string Name { get; }

		string Text { get; }

		string Description { get; }

		string IconStr { get; }

		/// <summary>
		/// The gesture text shown beside the command (such as "Ctrl+S").
		/// </summary>
		string InputGestureText { get; set; }

		bool IsVisible { get; set; }

		void RaiseCanExecuteChanged();
	}

	/// <summary>
	/// Base of the commands of view models: a name, a text, a description and an icon; the
	/// execution is left to the derived classes.
	/// </summary>
	public abstract class RelayCommandBase : IRelayCommand
	{
		string _inputGestureText;
		bool _isVisible = true;
		string _text;

		protected RelayCommandBase(string text, string name, string description = null, string iconStr = null)
		{
			_text = text;
			Name = name ?? text;
			Description = description;
			IconStr = iconStr;
		}

		public string Name { get; }

		public string Text
		{
			get => _text;
			set
			{
				if (_text == value)
				{
					return;
				}
				_text = value;
				OnPropertyChanged(nameof(Text));
			}
		}

		public string Description { get; set; }

		public string IconStr { get; set; }

		public string InputGestureText
		{
			get => _inputGestureText;
			set
			{
				if (_inputGestureText == value)
				{
					return;
				}
				_inputGestureText = value;
				OnPropertyChanged(nameof(InputGestureText));
			}
		}

		public bool IsVisible
		{
			get => _isVisible;
			set
			{
				if (_isVisible == value)
				{
					return;
				}
				_isVisible = value;
				OnPropertyChanged(nameof(IsVisible));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler CanExecuteChanged
		{
			add
			{
				_canExecuteChanged += value;
				CommandManager.RequerySuggested += value;
			}
			remove
			{
				_canExecuteChanged -= value;
				CommandManager.RequerySuggested -= value;
			}
		}

		EventHandler _canExecuteChanged;

		public abstract bool CanExecute(object parameter);

		public abstract void Execute(object parameter);

		/// <summary>
		/// Runs the command and gives the task of its work; a synchronous command gives a
		/// completed task.
		/// </summary>
		public virtual Task ExecuteTask(object parameter)
		{
			Execute(parameter);
			return Task.CompletedTask;
		}

		public void RaiseCanExecuteChanged()
		{
			_canExecuteChanged?.Invoke(this, EventArgs.Empty);
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// A command without parameter made of delegates.
	/// </summary>
	public class RelayCommand : RelayCommandBase
	{
		readonly Action _execute;
		readonly Func<Task> _executeTask;
		readonly Func<bool> _canExecute;

		public RelayCommand(Action execute, Func<bool> canExecute = null, string text = null, string name = null, string description = null, string iconStr = null)
			: base(text, name, description, iconStr)
		{
			ValidationHelper.ValidateNonNullArgument(execute, nameof(execute));
			_execute = execute;
			_canExecute = canExecute;
		}

		public RelayCommand(Func<Task> execute, Func<bool> canExecute = null, string text = null, string name = null, string description = null, string iconStr = null)
			: base(text, name, description, iconStr)
		{
			ValidationHelper.ValidateNonNullArgument(execute, nameof(execute));
			_executeTask = execute;
			_canExecute = canExecute;
		}

		public override bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute();
		}

		public override void Execute(object parameter)
		{
			ExecuteTask(parameter);
		}

		public override Task ExecuteTask(object parameter)
		{
			if (_executeTask != null)
			{
				return _executeTask();
			}
			_execute();
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// A command with a parameter of type <typeparamref name="T"/> made of delegates; a
	/// parameter of another type is given as the default value.
	/// </summary>
	public class RelayCommand<T> : RelayCommandBase
	{
		readonly Action<T> _execute;
		readonly Func<T, Task> _executeTask;
		readonly Predicate<T> _canExecute;

		public RelayCommand(Action<T> execute, Predicate<T> canExecute = null, string text = null, string name = null, string description = null, string iconStr = null)
			: base(text, name, description, iconStr)
		{
			ValidationHelper.ValidateNonNullArgument(execute, nameof(execute));
			_execute = execute;
			_canExecute = canExecute;
		}

		public RelayCommand(Func<T, Task> execute, Predicate<T> canExecute = null, string text = null, string name = null, string description = null, string iconStr = null)
			: base(text, name, description, iconStr)
		{
			ValidationHelper.ValidateNonNullArgument(execute, nameof(execute));
			_executeTask = execute;
			_canExecute = canExecute;
		}

		static T Convert(object parameter)
		{
			return parameter is T value ? value : default;
		}

		public override bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(Convert(parameter));
		}

		public override void Execute(object parameter)
		{
			ExecuteTask(parameter);
		}

		public override Task ExecuteTask(object parameter)
		{
			if (_executeTask != null)
			{
				return _executeTask(Convert(parameter));
			}
			_execute(Convert(parameter));
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// The commands of a view model, found by their names.
	/// </summary>
	public class CommandCollection : ObservableCollection<IRelayCommand>
	{
		public RelayCommand Add(Action execute, Func<bool> canExecute = null, string name = null, string text = null, string iconStr = null)
		{
			var command = new RelayCommand(execute, canExecute, text, name, null, iconStr);
			Add(command);
			return command;
		}

		public RelayCommand Add(Func<Task> execute, Func<bool> canExecute = null, string name = null, string text = null, string iconStr = null)
		{
			var command = new RelayCommand(execute, canExecute, text, name, null, iconStr);
			Add(command);
			return command;
		}

		public RelayCommand<T> Add<T>(Action<T> execute, Func<T, bool> canExecute = null, string name = null, string text = null, string iconStr = null)
		{
			var command = new RelayCommand<T>(execute, canExecute == null ? null : new Predicate<T>(canExecute), text, name, null, iconStr);
			Add(command);
			return command;
		}

		public RelayCommand<T> Add<T>(Func<T, Task> execute, Func<T, bool> canExecute = null, string name = null, string text = null, string iconStr = null)
		{
			var command = new RelayCommand<T>(execute, canExecute == null ? null : new Predicate<T>(canExecute), text, name, null, iconStr);
			Add(command);
			return command;
		}

		/// <summary>
		/// The command named <paramref name="name"/>, null when there is none.
		/// </summary>
		public IRelayCommand FirstOrDefault(string name)
		{
			foreach (IRelayCommand command in this)
			{
				if (command != null && command.Name == name)
				{
					return command;
				}
			}
			return null;
		}

		public IRelayCommand this[string name] => FirstOrDefault(name);

		public bool Remove(string name)
		{
			IRelayCommand command = FirstOrDefault(name);
			return command != null && Remove(command);
		}

		/// <summary>
		/// Tells the views to ask again whether the commands can run.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			foreach (IRelayCommand command in this.ToArray())
			{
				command?.RaiseCanExecuteChanged();
			}
		}
	}
}
