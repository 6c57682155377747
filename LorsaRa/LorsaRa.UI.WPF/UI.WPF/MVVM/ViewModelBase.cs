using System;
using System.ComponentModel;
using System.Windows;
using LorsaRa.Common.MVVM;

namespace LorsaRa.UI.WPF.MVVM
{
	/// <summary>
	/// A view model of a model of type <typeparamref name="T"/> with dependency properties:
	/// the model, commands made in <see cref="InitCommands"/>, the view host that shows it.
	/// </summary>
	public abstract class ViewModelBase<T> : DependencyObject, IViewModel, IViewHostAware
	{
		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(T), typeof(ViewModelBase<T>),
			new PropertyMetadata(default(T), (d, e) => ((ViewModelBase<T>)d).OnModelChanged(e)));

		CommandCollection _commands;

		public T Model
		{
			get => (T)GetValue(ModelProperty);
			set => SetValue(ModelProperty, value);
		}

		object IViewModel.Model => Model;

		/// <summary>
		/// The view host showing the view model, null while it is not shown.
		/// </summary>
		public ViewHost ViewHost { get; private set; }

		ViewHost IViewHostAware.ViewHost
		{
			set => ViewHost = value;
		}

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

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void InitCommands()
		{
		}

		/// <summary>
		/// Called after <see cref="Model"/> changed.
		/// </summary>
		protected virtual void OnModelChanged(DependencyPropertyChangedEventArgs e)
		{
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.Property.Name));
			_commands?.RaiseCanExecuteChanged();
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

		public bool CanExecuteCommand(string name, object parameter = null)
		{
			return Commands.FirstOrDefault(name)?.CanExecute(parameter) == true;
		}

		public void NavigateBack(bool? result = null)
		{
			NavigationService.Current.NavigateBack(this, result);
		}

		/// <summary>
		/// Releases the model.
		/// </summary>
		public virtual void Clear()
		{
			Model = default;
		}
	}
}
