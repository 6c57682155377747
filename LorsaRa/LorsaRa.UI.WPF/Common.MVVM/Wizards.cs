using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;
using CommonResources = LorsaRa.Common.Properties.Resources;

namespace LorsaRa.Common.MVVM
{
	/// <summary>
	/// The data of a wizard: its pages, the one shown, and the commands "Back", "GoNext", "Finish"
	/// and "Cancel". <see cref="Closed"/> tells the view that the wizard ended, finished or not.
	/// </summary>
	public interface IWizardData : IViewModel
	{
		WizardPageList Pages { get; }

		object CurrentPage { get; }

		event EventHandler<ValueEventArgs<bool>> Closed;
	}

	/// <summary>
	/// The pages of a wizard and the one shown.
	/// </summary>
	public class WizardPageList : NotifyChangeListWithCurrent<object>
	{
		/// <summary>
		/// The index of the page shown; -1 when none is.
		/// </summary>
		public int CurrentIndex
		{
			get => IndexOf(Current);
			set => Current = value >= 0 && value < Count ? this[value] : null;
		}
	}

	/// <summary>
	/// The data of a wizard of several pages, shown one after another.
	/// </summary>
	public abstract class SimpleWizardDataBase : WindowViewModelBase<object>, IWizardData
	{
		readonly WizardPageList _pages = new WizardPageList();

		protected SimpleWizardDataBase(object model)
			: base(model)
		{
			_pages.PropertyChanged += OnPagesPropertyChanged;
		}

		public WizardPageList Pages => _pages;

		public object CurrentPage => _pages.Current;

		/// <summary>
		/// The command named <paramref name="name"/>.
		/// </summary>
		public ICommand this[string name] => Commands.FirstOrDefault(name);

		public event EventHandler<ValueEventArgs<bool>> Closed;

		public virtual bool CanGoBack() => _pages.CurrentIndex > 0;

		public virtual bool CanGoNext() => _pages.CurrentIndex >= 0 && _pages.CurrentIndex < _pages.Count - 1;

		/// <summary>
		/// Whether the wizard can finish: on any page shown; a wizard narrows it to when its data is complete.
		/// </summary>
		public virtual bool CanFinish() => _pages.CurrentIndex >= 0;

		public virtual void GoBack()
		{
			if (CanGoBack())
			{
				_pages.CurrentIndex--;
			}
		}

		public virtual void GoNext()
		{
			if (CanGoNext())
			{
				_pages.CurrentIndex++;
			}
		}

		/// <summary>
		/// Ends the wizard with its result.
		/// </summary>
		public virtual void Finish()
		{
			Close(true);
		}

		/// <summary>
		/// Ends the wizard without its result.
		/// </summary>
		public virtual void Cancel()
		{
			Close(false);
		}

		void Close(bool result)
		{
			NavigateBack(result);
			Closed?.Invoke(this, new ValueEventArgs<bool>(result));
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(GoBack, CanGoBack, "Back", UIResources.Back);
			Commands.Add(GoNext, CanGoNext, "GoNext", UIResources.Next);
			Commands.Add(Finish, CanFinish, "Finish", UIResources.Finish);
			Commands.Add(Cancel, null, "Cancel", CommonResources.Cancel);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			Commands.RaiseCanExecuteChanged();
		}

		void OnPagesPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(WizardPageList.Current))
			{
				OnPropertyChanged(nameof(CurrentPage));
			}
		}

		public override void Clear()
		{
			_pages.Clear();
			base.Clear();
		}
	}

	/// <summary>
	/// A page of a wizard whose data is <typeparamref name="T"/>: a view model of the wizard's data
	/// with the properties edited on it.
	/// </summary>
	public abstract class SimpleWizardSubDataBase<T> : SimpleViewModelBase<T>, IHaveAvailableProperties where T : class
	{
		public static readonly IProperty ParentDataProperty = PropertyDefinitions.Helper.PropertyOf<SimpleWizardSubDataBase<T>>(nameof(ParentData));

		protected SimpleWizardSubDataBase(T parentData)
			: base(parentData)
		{
		}

		/// <summary>
		/// The data of the wizard.
		/// </summary>
		public T ParentData
		{
			get => Model;
			set => Model = value;
		}

		public virtual IEnumerable<IProperty> AvailableProperties => Array.Empty<IProperty>();

		protected override void OnModelChanged(T newValue, T oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			OnPropertyChanged(nameof(ParentData));
		}

		/// <summary>
		/// Releases the data of the wizard.
		/// </summary>
		public override void Clear()
		{
			ParentData = null;
			base.Clear();
		}
	}
}
