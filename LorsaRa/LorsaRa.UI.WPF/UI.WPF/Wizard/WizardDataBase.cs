using System;
using System.ComponentModel;
using System.Windows;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.UI.WPF.Wizard
{
	/// <summary>
	/// The data of a wizard kept in dependency properties: its pages, the commands "Back",
	/// "GoNext", "Finish" and "Cancel", and its end.
	/// </summary>
	public abstract class WizardDataObject : DependencyObject, IWizardData
	{
		readonly WizardPageList _pages = new WizardPageList();
		CommandCollection _commands;

		protected WizardDataObject()
		{
			_pages.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(WizardPageList.Current))
				{
					RaisePropertyChanged(nameof(CurrentPage));
				}
			};
		}

		public WizardPageList Pages => _pages;

		public object CurrentPage => _pages.Current;

		public CommandCollection Commands
		{
			get
			{
				if (_commands == null)
				{
					_commands = new CommandCollection();
					_commands.Add(() => _pages.CurrentIndex--, () => _pages.CurrentIndex > 0, "Back", UIResources.Back);
					_commands.Add(() => _pages.CurrentIndex++, () => _pages.CurrentIndex >= 0 && _pages.CurrentIndex < _pages.Count - 1, "GoNext", UIResources.Next);
					_commands.Add(OnFinish, CanFinishWizard, "Finish", UIResources.Finish);
					_commands.Add(() => Close(false), null, "Cancel", CommonResources.Cancel);
				}
				return _commands;
			}
		}

		public NavigationConfiguration NavigationConfiguration { get; } = new NavigationConfiguration();

		object IViewModel.Model => null;

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler<ValueEventArgs<bool>> Closed;

		/// <summary>
		/// Whether the wizard can finish now.
		/// </summary>
		protected abstract bool CanFinishWizard();

		/// <summary>
		/// Ends the wizard with its result.
		/// </summary>
		protected virtual void OnFinish()
		{
			Close(true);
		}

		protected void Close(bool result)
		{
			NavigateBack(result);
			Closed?.Invoke(this, new ValueEventArgs<bool>(result));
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

		public virtual void Clear()
		{
			_pages.Clear();
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			_commands?.RaiseCanExecuteChanged();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			RaisePropertyChanged(e.Property.Name);
		}
	}

	/// <summary>
	/// The data of a wizard whose pages are added to <see cref="WizardDataObject.Pages"/>; its
	/// <see cref="Result"/> is what the wizard made.
	/// </summary>
	public abstract class WizardDataBase : WizardDataObject
	{
		protected WizardDataBase()
		{
		}

		/// <summary>
		/// Whether the wizard can finish: it has pages.
		/// </summary>
		public virtual bool CanFinish => Pages.Count > 0;

		/// <summary>
		/// What the wizard made.
		/// </summary>
		public virtual object Result => null;

		protected override bool CanFinishWizard() => CanFinish;

		/// <summary>
		/// Sets a value by <paramref name="setter"/> when <paramref name="isChanged"/>, and notifies
		/// the change.
		/// </summary>
		protected bool SetValue<T>(string propertyName, bool isChanged, T newValue, T oldValue, Action setter, bool notifyName)
		{
			if (!isChanged)
			{
				return false;
			}
			setter();
			RaisePropertyChanged(propertyName);
			return true;
		}
	}

	/// <summary>
	/// The data of a wizard of one page: the data itself.
	/// </summary>
	public abstract class OnePageWizardDataBase : WizardDataObject
	{
		protected OnePageWizardDataBase()
		{
			Pages.Add(this);
			Pages.Current = this;
		}

		public virtual bool CanFinish() => true;

		protected override bool CanFinishWizard() => CanFinish();
	}

	/// <summary>
	/// The data of a wizard of one page, the data itself, notifying the changes of its properties;
	/// "OK" finishes it.
	/// </summary>
	public abstract class SimpleOnePageWizardDataBase : SimpleWizardDataBase
	{
		protected SimpleOnePageWizardDataBase(object model)
			: base(model)
		{
			Pages.Add(this);
			Pages.Current = this;
		}

		public override bool CanFinish() => true;

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.AddOKCommand(Finish, CanFinish);
		}
	}
}
