using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using Microsoft.Win32;
using NavigationService = LorsaRa.Common.MVVM.NavigationService;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Edits a number in a text box with buttons that step it up and down by <see cref="Step"/>;
	/// the text is written with <see cref="StringFormat"/>.
	/// </summary>
	public class UpDownViewModel<T> : SimpleViewModelBase<T> where T : INumber<T>
	{
		/// <summary>
		/// The steps of the quantities, by the id of the quantity (the context of a quality), in
		/// the coherent unit of the quantity.
		/// </summary>
		public static Dictionary<string, T> QualityContextIdToStep { get; } = new Dictionary<string, T>();

		T _step = T.One;
		string _stringFormat;
		string _text;
		bool _handlesEnter;

		protected UpDownViewModel()
		{
		}

		protected UpDownViewModel(T model)
			: base(model)
		{
		}

		public T Step
		{
			get => _step;
			set => SetValue(nameof(Step), _step != value, value, ref _step);
		}

		/// <summary>
		/// The format of the number in the text, such as "F2".
		/// </summary>
		public string StringFormat
		{
			get => _stringFormat;
			set
			{
				if (SetValue(nameof(StringFormat), _stringFormat != value, value, ref _stringFormat))
				{
					ResetText();
				}
			}
		}

		/// <summary>
		/// True makes Enter in the text write the number again in its format.
		/// </summary>
		public bool HandlesEnter
		{
			get => _handlesEnter;
			set => SetValue(nameof(HandlesEnter), _handlesEnter != value, value, ref _handlesEnter);
		}

		/// <summary>
		/// The text of the number; a text that reads as a number sets the model.
		/// </summary>
		public string Text
		{
			get => _text ?? Format(Model);
			set
			{
				if (!SetValue(nameof(Text), _text != value, value, ref _text))
				{
					return;
				}
				if (T.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out T number)
					|| T.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				{
					string text = _text;
					Model = number;
					_text = text;
				}
			}
		}

		string Format(T value)
		{
			return string.IsNullOrEmpty(_stringFormat) ? value.ToString(null, CultureInfo.CurrentCulture) : value.ToString(_stringFormat, CultureInfo.CurrentCulture);
		}

		void ResetText()
		{
			_text = null;
			OnPropertyChanged(nameof(Text));
		}

		protected override void OnModelChanged(T newValue, T oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			ResetText();
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(() => Model += Step, null, "Up", "+").IsVisible = false;
			Commands.Add(() => Model -= Step, null, "Down", "-").IsVisible = false;
			Commands.Add(() => { if (HandlesEnter) ResetText(); }, null, "Enter", "Enter").IsVisible = false;
		}

		/// <summary>
		/// <paramref name="step"/> given in <paramref name="quality"/> expressed in
		/// <paramref name="displayQuality"/>; the step as it is when either is missing.
		/// </summary>
		public static T ConvertStep(IQuality<T> quality, IQuality<T> displayQuality, T step)
		{
			if (quality == null || displayQuality == null || quality.Equals(displayQuality))
			{
				return step;
			}
			// The difference of two values keeps the offset of a unit (such as degrees Celsius) out.
			T zero = displayQuality.FromCoherent(quality.ToCoherent(T.Zero));
			return displayQuality.FromCoherent(quality.ToCoherent(step)) - zero;
		}
	}

	/// <summary>
	/// Edits a double with up and down buttons.
	/// </summary>
	public class UpDownDoubleViewModel : UpDownViewModel<double>
	{
		public UpDownDoubleViewModel()
		{
		}

		public UpDownDoubleViewModel(double model)
			: base(model)
		{
		}

		/// <summary>
		/// The step set for the quantity of <paramref name="quality"/>
		/// (<see cref="UpDownViewModel{T}.QualityContextIdToStep"/>) in that quality; NaN when none
		/// is set.
		/// </summary>
		public static double GetStepChange(IQuality<double> quality)
		{
			if (quality?.Context?.Id == null || !QualityContextIdToStep.TryGetValue(quality.Context.Id, out double step))
			{
				return double.NaN;
			}
			return quality.FromCoherent(step) - quality.FromCoherent(0);
		}
	}

	/// <summary>
	/// Edits a value of a structure through properties of its own: <see cref="FillValueProperties"/>
	/// sets them from the model, and the view model sets the model again when they change.
	/// </summary>
	public abstract class StructEditorViewModel<T> : SimpleViewModelBase<T>, IHaveAvailableProperties
	{
		protected StructEditorViewModel()
		{
		}

		protected StructEditorViewModel(T model)
			: base(model)
		{
			FillFrom(model);
		}

		/// <summary>
		/// True while the properties are set from the model, so that their changes are not
		/// written back to it.
		/// </summary>
		protected bool SkipValuePropertyChanged { get; private set; }

		/// <summary>
		/// The properties shown by the view.
		/// </summary>
		public abstract IEnumerable<IProperty> AvailableProperties { get; }

		/// <summary>
		/// Sets the properties of the view model from <paramref name="value"/>.
		/// </summary>
		protected abstract void FillValueProperties(T value);

		protected override void OnModelChanged(T newValue, T oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			FillFrom(newValue);
		}

		void FillFrom(T value)
		{
			SkipValuePropertyChanged = true;
			try
			{
				FillValueProperties(value);
			}
			finally
			{
				SkipValuePropertyChanged = false;
			}
		}
	}

	/// <summary>
	/// Edits a list: its items are shown as <see cref="Item"/>s, each with its value; new items
	/// come from <see cref="ItemFactory"/>.
	/// </summary>
	public class ListEditorViewModel : SimpleViewModelBase<IList>
	{
		/// <summary>
		/// An item of the list at its index; setting the data replaces the item of the list.
		/// </summary>
		public class Item : NotifyPropertyChange
		{
			readonly ListEditorViewModel _owner;
			bool _isHighlighted;

			internal Item(ListEditorViewModel owner, int index)
			{
				_owner = owner;
				Index = index;
			}

			public int Index { get; }

			public object Data
			{
				get => _owner.Model != null && Index < _owner.Model.Count ? _owner.Model[Index] : null;
				set
				{
					IList list = _owner.Model;
					if (list == null || Index >= list.Count || Equals(list[Index], value))
					{
						return;
					}
					list[Index] = value;
					OnPropertyChanged(nameof(Data));
				}
			}

			/// <summary>
			/// True marks the item, such as the point under the mouse.
			/// </summary>
			public bool IsHighlighted
			{
				get => _isHighlighted;
				set => SetValue(nameof(IsHighlighted), _isHighlighted != value, value, ref _isHighlighted);
			}
		}

		readonly List<Item> _items = new List<Item>();
		ListCollectionView _itemsView;

		public ListEditorViewModel()
		{
		}

		public ListEditorViewModel(IList model)
			: base(model)
		{
			UpdateItems();
		}

		/// <summary>
		/// Makes the items added to the list.
		/// </summary>
		public IFactory ItemFactory { get; set; }

		/// <summary>
		/// The items of the list.
		/// </summary>
		public IEnumerable<Item> ItemCollectionValue => _items;

		/// <summary>
		/// The view of <see cref="ItemCollectionValue"/>, with the current item.
		/// </summary>
		public ListCollectionView ItemsView => _itemsView ??= new ListCollectionView(_items);

		/// <summary>
		/// True when the list tells its changes, so that the items follow it.
		/// </summary>
		public bool ItemsNotifyChange => Model is INotifyCollectionChanged;

		protected override void OnModelChanged(IList newValue, IList oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			if (oldValue is INotifyCollectionChanged oldNotifying)
			{
				oldNotifying.CollectionChanged -= OnListChanged;
			}
			if (newValue is INotifyCollectionChanged newNotifying)
			{
				newNotifying.CollectionChanged += OnListChanged;
			}
			UpdateItems();
			OnPropertyChanged(nameof(ItemsNotifyChange));
		}

		void OnListChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateItems();
		}

		/// <summary>
		/// Makes the items of the list again.
		/// </summary>
		protected void UpdateItems()
		{
			int current = _itemsView?.CurrentPosition ?? -1;
			_items.Clear();
			IList list = Model;
			for (int i = 0; list != null && i < list.Count; i++)
			{
				_items.Add(new Item(this, i));
			}
			if (_itemsView != null)
			{
				_itemsView.Refresh();
				_itemsView.MoveCurrentToPosition(System.Math.Min(current, _items.Count - 1));
			}
			OnPropertyChanged(nameof(ItemCollectionValue));
			Commands.RaiseCanExecuteChanged();
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add<object>(OnAdd, OnCanAdd, CommandHelper.AddCommand.Name, CommandHelper.AddCommand.Text);
			Commands.Add<object>(OnRemove, OnCanRemove, CommandHelper.RemoveCommand.Name, CommandHelper.RemoveCommand.Text);
		}

		protected virtual bool OnCanAdd(object parameter)
		{
			return Model != null && !Model.IsReadOnly && !Model.IsFixedSize && ItemFactory != null;
		}

		/// <summary>
		/// Adds an item made by <see cref="ItemFactory"/>.
		/// </summary>
		protected virtual void OnAdd(object parameter)
		{
			if (Model == null || ItemFactory == null)
			{
				return;
			}
			Model.Add(ItemFactory.CreateObject());
			if (!ItemsNotifyChange)
			{
				UpdateItems();
			}
			ItemsView.MoveCurrentToLast();
		}

		protected virtual bool OnCanRemove(object parameter)
		{
			return Model != null && !Model.IsReadOnly && !Model.IsFixedSize && Model.Count > 0;
		}

		/// <summary>
		/// Removes the item given (an <see cref="Item"/> or an item of the list), else the current one.
		/// </summary>
		protected virtual void OnRemove(object parameter)
		{
			IList list = Model;
			if (list == null)
			{
				return;
			}
			int index = parameter is Item item ? item.Index : parameter != null ? list.IndexOf(parameter) : ItemsView.CurrentPosition;
			if (index < 0 || index >= list.Count)
			{
				return;
			}
			list.RemoveAt(index);
			if (!ItemsNotifyChange)
			{
				UpdateItems();
			}
		}

		public override void Clear()
		{
			base.Clear();
			_items.Clear();
		}
	}

	/// <summary>
	/// Edits an address: typed, or chosen in a file dialog (a folder dialog with
	/// <see cref="SelectFolderUri"/>).
	/// </summary>
	public class UriEditorViewModel : SimpleViewModelBase<Uri>
	{
		string _text;

		/// <summary>
		/// The filter of the file dialog, such as "Images|*.png;*.jpg".
		/// </summary>
		public string Filter { get; set; }

		/// <summary>
		/// True chooses a folder.
		/// </summary>
		public bool SelectFolderUri { get; set; }

		/// <summary>
		/// The text of the address; a text that reads as an address sets the model.
		/// </summary>
		public string Text
		{
			get => _text ?? (Model == null ? string.Empty : Model.IsAbsoluteUri && Model.IsFile ? Model.LocalPath : Model.OriginalString);
			set
			{
				if (SetValue(nameof(Text), _text != value, value, ref _text) && Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out Uri uri))
				{
					string text = _text;
					Model = uri;
					_text = text;
				}
			}
		}

		protected override void OnModelChanged(Uri newValue, Uri oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			_text = null;
			OnPropertyChanged(nameof(Text));
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(OnBrowse, null, "Browse", "...");
		}

		void OnBrowse()
		{
			string path = Model != null && Model.IsAbsoluteUri && Model.IsFile ? Model.LocalPath : null;
			if (SelectFolderUri)
			{
				var dialog = new OpenFolderDialog { InitialDirectory = path };
				if (dialog.ShowDialog(Helper.GetCurrentWindow()) == true)
				{
					SetSelectedValue(new Uri(dialog.FolderName));
				}
				return;
			}
			string[] files = NavigationService.Current.ShowOpenDialog(new OpenDialogData(null, Filter, false));
			if (files != null && files.Length > 0)
			{
				SetSelectedValue(new Uri(files[0]));
			}
		}

		/// <summary>
		/// Takes <paramref name="uri"/> chosen by the user as the model.
		/// </summary>
		protected virtual void SetSelectedValue(Uri uri)
		{
			Model = uri;
		}
	}

	/// <summary>
	/// Edits a text in several cultures: the text of <see cref="Culture"/>; the model is replaced by
	/// a copy holding the new text, so that the change is written back.
	/// </summary>
	public class MultiCultureStringViewModel : SimpleViewModelBase<IMultiCulture<string>>
	{
		CultureInfo _culture;

		/// <param name="cultures">The cultures offered; null: those of the value and the current one.</param>
		/// <param name="model">The text.</param>
		/// <param name="editCurrentCulture">True edits the text of the current culture, else the invariant text.</param>
		public MultiCultureStringViewModel(IEnumerable<CultureInfo> cultures, IMultiCulture<string> model, bool editCurrentCulture)
			: base(model)
		{
			_culture = editCurrentCulture ? CultureInfo.CurrentUICulture : CultureInfo.InvariantCulture;
			var offered = new List<CultureInfo>(cultures ?? model?.Cultures ?? Array.Empty<CultureInfo>());
			if (!offered.Contains(_culture))
			{
				offered.Insert(0, _culture);
			}
			Cultures = offered;
		}

		public IList<CultureInfo> Cultures { get; }

		/// <summary>
		/// The culture whose text is edited.
		/// </summary>
		public CultureInfo Culture
		{
			get => _culture;
			set
			{
				if (SetValue(nameof(Culture), !Equals(_culture, value), value, ref _culture))
				{
					OnPropertyChanged(nameof(Text));
				}
			}
		}

		public string Text
		{
			get => Model == null ? null : Model is MultiCulture<string> multi && multi.Contains(_culture) ? multi[_culture] : Model[_culture];
			set
			{
				if (value == Text)
				{
					return;
				}
				var copy = new MultiCulture<string>();
				foreach (CultureInfo culture in Model?.Cultures ?? Array.Empty<CultureInfo>())
				{
					copy[culture] = Model[culture];
				}
				copy[_culture ?? CultureInfo.InvariantCulture] = value;
				Model = copy;
			}
		}

		protected override void OnModelChanged(IMultiCulture<string> newValue, IMultiCulture<string> oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			OnPropertyChanged(nameof(Text));
		}

		/// <summary>
		/// The view of a text box editing <see cref="Text"/>.
		/// </summary>
		public static DataTemplate GetDefaultTextBoxView()
		{
			var binding = new Binding(nameof(Text)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
			DataTemplate template = Helper.CreateTemplate<TextBox>(TextBox.TextProperty, binding);
			template.DataType = typeof(MultiCultureStringViewModel);
			return template;
		}
	}

	/// <summary>
	/// Asks whether to keep changes: it lists the new, changed and removed items; the model is
	/// true when the user keeps them. When <see cref="IsClosing"/> the user may also drop them
	/// (the navigation returns true with the model false) or stay (false).
	/// </summary>
	public class ChangesViewModel : WindowViewModelBase<bool>
	{
		public ChangesViewModel(bool isClosing)
		{
			IsClosing = isClosing;
		}

		public bool IsClosing { get; }

		public IEnumerable NewLuminaires { get; set; }

		public IEnumerable ChangedLuminaires { get; set; }

		public IEnumerable RemovedLuminaires { get; set; }

		protected override void InitCommands()
		{
			base.InitCommands();
			if (IsClosing)
			{
				Commands.Add(() => { Model = true; NavigateBack(true); }, null, "Save", Properties.Resources.Save);
				Commands.Add(() => { Model = false; NavigateBack(true); }, null, "DontSave", Properties.Resources.DontSave);
			}
			else
			{
				Commands.AddOKCommand(() => { Model = true; NavigateBack(true); });
			}
			Commands.AddCancelCommand(() => { Model = false; NavigateBack(false); });
		}
	}
}
