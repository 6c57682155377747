using System;
using System.Collections.Generic;
using System.ComponentModel;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// A view model: commands found by name and the way it is shown.
	/// </summary>
	public interface IViewModel : INotifyPropertyChanged
	{
		CommandCollection Commands { get; }

		NavigationConfiguration NavigationConfiguration { get; }

		/// <summary>
		/// The model shown.
		/// </summary>
		object Model { get; }

		/// <summary>
		/// Runs the command named <paramref name="name"/> when it can run; false otherwise.
		/// </summary>
		bool ExecuteCommand(string name, object parameter);

		/// <summary>
		/// Whether the command named <paramref name="name"/> can run with <paramref name="parameter"/>.
		/// </summary>
		bool CanExecuteCommand(string name, object parameter);

		/// <summary>
		/// Closes the view with <paramref name="result"/>.
		/// </summary>
		void NavigateBack(bool? result = null);

		/// <summary>
		/// Releases the model and what the view model holds.
		/// </summary>
		void Clear();
	}

	/// <summary>
	/// A view model of a model of type <typeparamref name="T"/>: the model, commands made in
	/// <see cref="InitCommands"/>, and the navigation back to the caller.
	/// </summary>
	public abstract class SimpleViewModelBase<T> : NotifyPropertyChange, IViewModel
	{
		public static readonly IProperty ModelProperty = PropertyDefinitions.Helper.PropertyOf<SimpleViewModelBase<T>>(nameof(Model));

		T _model;
		CommandCollection _commands;
		HashSet<string> _refreshCommandsProperties;

		protected SimpleViewModelBase()
		{
		}

		protected SimpleViewModelBase(T model)
		{
			_model = model;
		}

		public T Model
		{
			get => _model;
			set
			{
				T oldValue = _model;
				if (SetValue(nameof(Model), !EqualityComparer<T>.Default.Equals(value, oldValue), value, ref _model))
				{
					OnModelChanged(value, oldValue);
				}
			}
		}

		object IViewModel.Model => Model;

		/// <summary>
		/// The commands; <see cref="InitCommands"/> makes them when they are first asked for.
		/// </summary>
		public CommandCollection Commands
		{
			get
			{
				if (_commands == null)
				{
					_commands = new CommandCollection();
					InitCommands();
				}
				return _commands;
			}
		}

		public NavigationConfiguration NavigationConfiguration { get; } = new NavigationConfiguration();

		/// <summary>
		/// Makes the commands of the view model.
		/// </summary>
		protected virtual void InitCommands()
		{
		}

		/// <summary>
		/// Called after <see cref="Model"/> changed.
		/// </summary>
		protected virtual void OnModelChanged(T newValue, T oldValue)
		{
		}

		/// <summary>
		/// Removes the commands; they are made again when next asked for.
		/// </summary>
		protected void ClearCommands()
		{
			_commands?.Clear();
			_commands = null;
		}

		/// <summary>
		/// A change of the property <paramref name="propertyName"/> makes the views ask again
		/// whether the commands can run.
		/// </summary>
		protected void RefreshCommandsOnPropertyChange(string propertyName)
		{
			(_refreshCommandsProperties ??= new HashSet<string>()).Add(propertyName);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (_commands != null && _refreshCommandsProperties != null && propertyName != null && _refreshCommandsProperties.Contains(propertyName))
			{
				_commands.RaiseCanExecuteChanged();
			}
		}

		public bool ExecuteCommand(string name, object parameter)
		{
			IRelayCommand command = Commands.FirstOrDefault(name);
			if (command == null || !command.CanExecute(parameter))
			{
				return false;
			}
			command.Execute(parameter);
			return true;
		}

		public bool ExecuteCommand(string name)
		{
			return ExecuteCommand(name, null);
		}

		/// <summary>
		/// Whether the command named <paramref name="name"/> can run with <paramref name="parameter"/>.
		/// </summary>
		public bool CanExecuteCommand(string name, object parameter = null)
		{
			return Commands.FirstOrDefault(name)?.CanExecute(parameter) == true;
		}

		public void NavigateBack(bool? result = null)
		{
			NavigationService.Current.NavigateBack(this, result);
		}

		/// <summary>
		/// Tears the view model down. The model is not released here: a derived view model releases
		/// it itself once it is done with it (the project view model, for one, still deactivates its
		/// plugins with the model after calling this).
		/// </summary>
		public virtual void Clear()
		{
		}
	}

	/// <summary>
	/// A view model shown in a window of its own: its title and icon.
	/// </summary>
	public abstract class WindowViewModelBase<T> : SimpleViewModelBase<T>
	{
		string _windowTitle;
		string _windowIcon;

		protected WindowViewModelBase()
		{
		}

		protected WindowViewModelBase(T model)
			: base(model)
		{
		}

		public string WindowTitle
		{
			get => _windowTitle;
			set => SetValue(nameof(WindowTitle), _windowTitle != value, value, ref _windowTitle);
		}

		/// <summary>
		/// The key of the icon of the window.
		/// </summary>
		public string WindowIcon
		{
			get => _windowIcon;
			set => SetValue(nameof(WindowIcon), _windowIcon != value, value, ref _windowIcon);
		}
	}
}
