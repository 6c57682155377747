using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorsaRa.Common;
using LorsaRa.Common.Factories;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WPF.Converters;

namespace LorsaRa.UI.WPF
{
	/// <summary>
	/// Shows the icon of <see cref="IconName"/> from <see cref="IconProvider"/> in the size
	/// <see cref="GetIconSize"/> gives for it (set on it or on an element around it).
	/// </summary>
	public class IconProviderImage : Image
	{
		public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register(nameof(IconName), typeof(string), typeof(IconProviderImage),
			new PropertyMetadata(null, (d, e) => ((IconProviderImage)d).UpdateSource()));

		public static readonly DependencyProperty IconSizeProperty = DependencyProperty.RegisterAttached("IconSize", typeof(int), typeof(IconProviderImage),
			new FrameworkPropertyMetadata(16, FrameworkPropertyMetadataOptions.Inherits, (d, e) => (d as IconProviderImage)?.UpdateSource()));

		public IconProviderImage()
		{
			Stretch = Stretch.Uniform;
			UpdateSource();
		}

		public string IconName
		{
			get => (string)GetValue(IconNameProperty);
			set => SetValue(IconNameProperty, value);
		}

		public static int GetIconSize(DependencyObject element) => (int)element.GetValue(IconSizeProperty);

		/// <summary>
		/// The size in pixels of the icons inside <paramref name="element"/>.
		/// </summary>
		public static void SetIconSize(DependencyObject element, int size) => element.SetValue(IconSizeProperty, size);

		void UpdateSource()
		{
			int size = GetIconSize(this);
			Source = IconProvider.Instance.GetIcon(IconName, size);
			Width = size;
			Height = size;
		}
	}

	/// <summary>
	/// A check box showing the icon <see cref="CheckedIconName"/> when checked and
	/// <see cref="UnCheckedIconName"/> otherwise.
	/// </summary>
	public class IconCheckBox : CheckBox
	{
		public static readonly DependencyProperty CheckedIconNameProperty = DependencyProperty.Register(nameof(CheckedIconName), typeof(string), typeof(IconCheckBox),
			new PropertyMetadata(null, (d, e) => ((IconCheckBox)d).UpdateIcon()));

		public static readonly DependencyProperty UnCheckedIconNameProperty = DependencyProperty.Register(nameof(UnCheckedIconName), typeof(string), typeof(IconCheckBox),
			new PropertyMetadata(null, (d, e) => ((IconCheckBox)d).UpdateIcon()));

		readonly IconProviderImage _image = new IconProviderImage();

		public IconCheckBox()
		{
			Content = _image;
			Checked += (s, e) => UpdateIcon();
			Unchecked += (s, e) => UpdateIcon();
			Indeterminate += (s, e) => UpdateIcon();
		}

		public string CheckedIconName
		{
			get => (string)GetValue(CheckedIconNameProperty);
			set => SetValue(CheckedIconNameProperty, value);
		}

		public string UnCheckedIconName
		{
			get => (string)GetValue(UnCheckedIconNameProperty);
			set => SetValue(UnCheckedIconNameProperty, value);
		}

		void UpdateIcon()
		{
			_image.IconName = IsChecked == true ? CheckedIconName : UnCheckedIconName;
		}
	}

	/// <summary>
	/// A toggle button that opens <see cref="PopupContent"/> below itself while it is checked;
	/// the popup closes when it loses the mouse.
	/// </summary>
	public class DropDownButton : ToggleButton
	{
		public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(nameof(PopupContent), typeof(object), typeof(DropDownButton),
			new PropertyMetadata(null, (d, e) => ((DropDownButton)d)._presenter.Content = e.NewValue));

		readonly Popup _popup;
		readonly ContentPresenter _presenter = new ContentPresenter();

		public DropDownButton()
		{
			_popup = new Popup
			{
				PlacementTarget = this,
				Placement = PlacementMode.Bottom,
				StaysOpen = false,
				Child = _presenter,
			};
			_popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
			AddLogicalChild(_popup);
		}

		public object PopupContent
		{
			get => GetValue(PopupContentProperty);
			set => SetValue(PopupContentProperty, value);
		}

		protected override IEnumerator LogicalChildren => new object[] { _popup }.Concat(Content != null ? new[] { Content } : Array.Empty<object>()).GetEnumerator();
	}

	/// <summary>
	/// A control that tells the changes of its dependency properties as property changes.
	/// </summary>
	public class NotifyPropertyChangeControl : Control, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.Property.Name));
		}

		/// <summary>
		/// Tells that the plain property <paramref name="propertyName"/> changed.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <summary>
	/// Shows a list with <see cref="ItemTemplate"/>, its items stacked in <see cref="ItemsOrientation"/>.
	/// </summary>
	public class ListViewer : Control
	{
		public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(ListViewer),
			new PropertyMetadata(null, (d, e) => ((ListViewer)d)._itemsControl.ItemsSource = (IEnumerable)e.NewValue));

		public static readonly DependencyProperty ItemsOrientationProperty = DependencyProperty.Register(nameof(ItemsOrientation), typeof(Orientation), typeof(ListViewer),
			new PropertyMetadata(Orientation.Horizontal, (d, e) => ((ListViewer)d).UpdatePanel()));

		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListViewer),
			new PropertyMetadata(null, (d, e) => ((ListViewer)d)._itemsControl.ItemTemplate = (DataTemplate)e.NewValue));

		readonly ItemsControl _itemsControl = new ItemsControl { Focusable = false };

		public ListViewer()
		{
			Focusable = false;
			UpdatePanel();
			AddVisualChild(_itemsControl);
			AddLogicalChild(_itemsControl);
		}

		public IEnumerable Items
		{
			get => (IEnumerable)GetValue(ItemsProperty);
			set => SetValue(ItemsProperty, value);
		}

		public Orientation ItemsOrientation
		{
			get => (Orientation)GetValue(ItemsOrientationProperty);
			set => SetValue(ItemsOrientationProperty, value);
		}

		public DataTemplate ItemTemplate
		{
			get => (DataTemplate)GetValue(ItemTemplateProperty);
			set => SetValue(ItemTemplateProperty, value);
		}

		void UpdatePanel()
		{
			var panel = new FrameworkElementFactory(typeof(StackPanel));
			panel.SetValue(StackPanel.OrientationProperty, ItemsOrientation);
			_itemsControl.ItemsPanel = new ItemsPanelTemplate(panel);
		}

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index) => _itemsControl;

		protected override Size MeasureOverride(Size constraint)
		{
			_itemsControl.Measure(constraint);
			return _itemsControl.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_itemsControl.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}
	}

	/// <summary>
	/// Chooses a value of an enumeration among those <see cref="ValueToItem"/> names; the list
	/// shows their names.
	/// </summary>
	public class EnumEditor : ComboBox
	{
		/// <summary>
		/// An editor that leaves the value as it is until the user chooses one (a value the list
		/// does not hold shows no choice).
		/// </summary>
		public class Unitialized : EnumEditor
		{
		}

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(EnumEditor),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((EnumEditor)d).ShowValue()));

		public static readonly DependencyProperty ValueToItemProperty = DependencyProperty.Register(nameof(ValueToItem), typeof(IDictionary<Enum, object>), typeof(EnumEditor),
			new PropertyMetadata(null, (d, e) => ((EnumEditor)d).UpdateItems()));

		bool _showing;

		public EnumEditor()
		{
			DisplayMemberPath = "Value";
			SelectedValuePath = "Key";
		}

		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		/// <summary>
		/// The values offered with the item shown for each.
		/// </summary>
		public IDictionary<Enum, object> ValueToItem
		{
			get => (IDictionary<Enum, object>)GetValue(ValueToItemProperty);
			set => SetValue(ValueToItemProperty, value);
		}

		void UpdateItems()
		{
			ItemsSource = ValueToItem?.ToList();
			ShowValue();
		}

		void ShowValue()
		{
			_showing = true;
			try
			{
				SelectedValue = Value;
			}
			finally
			{
				_showing = false;
			}
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (!_showing && SelectedValue != null)
			{
				Value = SelectedValue;
			}
		}
	}

	/// <summary>
	/// Shows the text <see cref="ValueToDisplayValue"/> gives for a value of an enumeration,
	/// else the value.
	/// </summary>
	public class EnumViewer : ContentControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(EnumViewer),
			new PropertyMetadata(null, (d, e) => ((EnumViewer)d).Update()));

		public static readonly DependencyProperty ValueToDisplayValueProperty = DependencyProperty.Register(nameof(ValueToDisplayValue), typeof(IDictionary<Enum, object>), typeof(EnumViewer),
			new PropertyMetadata(null, (d, e) => ((EnumViewer)d).Update()));

		public EnumViewer()
		{
			Focusable = false;
		}

		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public IDictionary<Enum, object> ValueToDisplayValue
		{
			get => (IDictionary<Enum, object>)GetValue(ValueToDisplayValueProperty);
			set => SetValue(ValueToDisplayValueProperty, value);
		}

		void Update()
		{
			Content = Value is Enum value && ValueToDisplayValue != null && ValueToDisplayValue.TryGetValue(value, out object display) ? display : Value;
		}
	}

	/// <summary>
	/// Shows a number followed by the symbol of <see cref="Quality"/>.
	/// </summary>
	public class QualifiedValueViewer : ContentControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(QualifiedValueViewer),
			new PropertyMetadata(null, (d, e) => ((QualifiedValueViewer)d).Update()));

		public static readonly DependencyProperty QualityProperty = DependencyProperty.Register(nameof(Quality), typeof(IQuality), typeof(QualifiedValueViewer),
			new PropertyMetadata(null, (d, e) => ((QualifiedValueViewer)d).Update()));

		public QualifiedValueViewer()
		{
			Focusable = false;
			VerticalContentAlignment = VerticalAlignment.Center;
		}

		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public IQuality Quality
		{
			get => (IQuality)GetValue(QualityProperty);
			set => SetValue(QualityProperty, value);
		}

		void Update()
		{
			string shortcut = Quality?.Shortcut;
			string symbol = string.IsNullOrEmpty(shortcut) ? null : LorsaRa.Common.Qualities.Helper.FormatQualityShortcut(shortcut);
			// A view model given as the value (the editor of the number) is shown by its own view, the symbol after it.
			if (Value is LorsaRa.Common.MVVM.IViewModel)
			{
				var unit = new TextBlock { Text = symbol, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
				DockPanel.SetDock(unit, Dock.Right);
				Content = new DockPanel { Children = { unit, new ContentPresenter { Content = Value } } };
				return;
			}
			string value = Value is IFormattable formattable ? formattable.ToString(null, CultureInfo.CurrentCulture) : Value?.ToString();
			Content = symbol == null ? value : $"{value} {symbol}";
		}
	}

	/// <summary>
	/// A button that opens a window to set a value (<see cref="OnSet"/>) beside a button that
	/// clears it; their styles are <see cref="SetButtonStyle"/> and <see cref="ClearButtonStyle"/>.
	/// </summary>
	public abstract class DetailWindowButton : Control
	{
		public static readonly DependencyProperty SetButtonStyleProperty = DependencyProperty.Register(nameof(SetButtonStyle), typeof(Style), typeof(DetailWindowButton),
			new PropertyMetadata(null, (d, e) => ((DetailWindowButton)d)._setButton.Style = (Style)e.NewValue));

		public static readonly DependencyProperty ClearButtonStyleProperty = DependencyProperty.Register(nameof(ClearButtonStyle), typeof(Style), typeof(DetailWindowButton),
			new PropertyMetadata(null, (d, e) => ((DetailWindowButton)d)._clearButton.Style = (Style)e.NewValue));

		readonly DockPanel _panel = new DockPanel { LastChildFill = true };
		readonly Button _setButton;
		readonly Button _clearButton;

		protected DetailWindowButton()
		{
			_clearButton = new Button { Content = "×", Padding = new Thickness(4, 0, 4, 0), ToolTip = Properties.Resources.Clear };
			_clearButton.Click += (s, e) => OnClear();
			_setButton = new Button { HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(4, 0, 4, 0) };
			_setButton.Click += (s, e) => OnSet();
			DockPanel.SetDock(_clearButton, Dock.Right);
			_panel.Children.Add(_clearButton);
			_panel.Children.Add(_setButton);
			AddVisualChild(_panel);
			AddLogicalChild(_panel);
		}

		public Style SetButtonStyle
		{
			get => (Style)GetValue(SetButtonStyleProperty);
			set => SetValue(SetButtonStyleProperty, value);
		}

		public Style ClearButtonStyle
		{
			get => (Style)GetValue(ClearButtonStyleProperty);
			set => SetValue(ClearButtonStyleProperty, value);
		}

		/// <summary>
		/// What the set button shows.
		/// </summary>
		protected object ButtonContent
		{
			get => _setButton.Content;
			set => _setButton.Content = value;
		}

		/// <summary>
		/// Opens the window that sets the value.
		/// </summary>
		protected abstract void OnSet();

		/// <summary>
		/// Clears the value.
		/// </summary>
		protected abstract void OnClear();

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index) => _panel;

		protected override Size MeasureOverride(Size constraint)
		{
			_panel.Measure(constraint);
			return _panel.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_panel.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}
	}

	/// <summary>
	/// Sets <see cref="Result"/> to what <see cref="Factory"/> makes (a factory that lets the user
	/// choose, such as a <see cref="LorsaRa.Common.MVVM.UIFactoryMVVM{TViewModel, T}"/>); nothing
	/// changes when it makes nothing or the user cancels.
	/// </summary>
	public class FactoryDetailWindowButton : DetailWindowButton
	{
		/// <summary>
		/// Hides the clear button.
		/// </summary>
		public static readonly Style CollapsedClearButtonStyle = CreateCollapsedStyle();

		public static readonly DependencyProperty FactoryProperty = DependencyProperty.Register(nameof(Factory), typeof(IFactory), typeof(FactoryDetailWindowButton),
			new PropertyMetadata(null));

		public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(nameof(Result), typeof(object), typeof(FactoryDetailWindowButton),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((FactoryDetailWindowButton)d).ShowResult()));

		public FactoryDetailWindowButton()
		{
			ShowResult();
		}

		public IFactory Factory
		{
			get => (IFactory)GetValue(FactoryProperty);
			set => SetValue(FactoryProperty, value);
		}

		public object Result
		{
			get => GetValue(ResultProperty);
			set => SetValue(ResultProperty, value);
		}

		static Style CreateCollapsedStyle()
		{
			var style = new Style(typeof(Button));
			style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
			return style;
		}

		void ShowResult()
		{
			ButtonContent = Result is INameDescription named ? named.Name : Result?.ToString() ?? "...";
		}

		protected override void OnSet()
		{
			IFactory factory = Factory;
			if (factory == null)
			{
				return;
			}
			object result;
			try
			{
				result = factory.CreateObject();
			}
			catch (UIFactoryCreateValueCanceledException)
			{
				return;
			}
			if (result != null)
			{
				Result = result;
			}
		}

		protected override void OnClear()
		{
			Result = null;
		}
	}

	/// <summary>
	/// Chooses a scale (the ratio "1 : n") among <see cref="ScaleValues"/> or typed.
	/// </summary>
	public class ScaleEditor : ComboBox
	{
		public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(nameof(Scale), typeof(double), typeof(ScaleEditor),
			new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ScaleEditor)d).ShowScale()));

		public static readonly DependencyProperty ScaleValuesProperty = DependencyProperty.Register(nameof(ScaleValues), typeof(IEnumerable<double>), typeof(ScaleEditor),
			new PropertyMetadata(null, (d, e) => ((ScaleEditor)d).ItemsSource = ((IEnumerable<double>)e.NewValue)?.Select(Format).ToList()));

		bool _showing;

		public ScaleEditor()
		{
			IsEditable = true;
			AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => ReadText()));
		}

		/// <summary>
		/// The n of the scale "1 : n".
		/// </summary>
		public double Scale
		{
			get => (double)GetValue(ScaleProperty);
			set => SetValue(ScaleProperty, value);
		}

		public IEnumerable<double> ScaleValues
		{
			get => (IEnumerable<double>)GetValue(ScaleValuesProperty);
			set => SetValue(ScaleValuesProperty, value);
		}

		static string Format(double scale) => "1 : " + scale.ToString(CultureInfo.CurrentCulture);

		void ShowScale()
		{
			_showing = true;
			try
			{
				Text = Format(Scale);
			}
			finally
			{
				_showing = false;
			}
		}

		void ReadText()
		{
			if (_showing)
			{
				return;
			}
			string text = Text ?? string.Empty;
			int colon = text.IndexOf(':');
			if (colon >= 0)
			{
				text = text.Substring(colon + 1);
			}
			if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double scale) && scale > 0)
			{
				Scale = scale;
			}
		}
	}

	/// <summary>
	/// Keeps the selected items of a list box (or a table) and a list of values equal: the items of the list
	/// are selected, and the selection the user makes is written into the list.
	/// </summary>
	public static class SelectedItemsSynchronizer
	{
		public static readonly DependencyProperty SelectedItemsSynchronizedProperty = DependencyProperty.RegisterAttached("SelectedItemsSynchronized", typeof(IList), typeof(SelectedItemsSynchronizer),
			new PropertyMetadata(null, OnSelectedItemsSynchronizedChanged));

		static readonly DependencyProperty UpdatingProperty = DependencyProperty.RegisterAttached("Updating", typeof(bool), typeof(SelectedItemsSynchronizer), new PropertyMetadata(false));

		public static IList GetSelectedItemsSynchronized(DependencyObject element) => (IList)element.GetValue(SelectedItemsSynchronizedProperty);

		public static void SetSelectedItemsSynchronized(DependencyObject element, IList value) => element.SetValue(SelectedItemsSynchronizedProperty, value);

		static void OnSelectedItemsSynchronizedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is Selector listBox) || SelectedItemsOf(listBox) == null)
			{
				return;
			}
			listBox.SelectionChanged -= OnSelectionChanged;
			listBox.Loaded -= OnLoaded;
			if (e.NewValue != null)
			{
				listBox.SelectionChanged += OnSelectionChanged;
				listBox.Loaded += OnLoaded;
				Select(listBox);
			}
		}

		static void OnLoaded(object sender, RoutedEventArgs e) => Select((Selector)sender);

		static IList SelectedItemsOf(Selector selector) => (selector as ListBox)?.SelectedItems ?? (selector as MultiSelector)?.SelectedItems;

		static void Select(Selector listBox)
		{
			IList values = GetSelectedItemsSynchronized(listBox);
			listBox.SetValue(UpdatingProperty, true);
			try
			{
				IList selected = SelectedItemsOf(listBox);
				selected.Clear();
				foreach (object item in listBox.Items)
				{
					if (values != null && values.Contains(item))
					{
						selected.Add(item);
					}
				}
			}
			finally
			{
				listBox.SetValue(UpdatingProperty, false);
			}
		}

		static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var listBox = (Selector)sender;
			IList values = GetSelectedItemsSynchronized(listBox);
			if ((bool)listBox.GetValue(UpdatingProperty) || values == null || values.IsReadOnly || values.IsFixedSize)
			{
				return;
			}
			foreach (object item in e.RemovedItems)
			{
				values.Remove(item);
			}
			foreach (object item in e.AddedItems)
			{
				if (!values.Contains(item))
				{
					values.Add(item);
				}
			}
		}
	}

	/// <summary>
	/// Chooses the data templates of the items by their type in <see cref="Context"/> among the
	/// resources around the item, and remembers them by the scope (<see cref="SetScope"/>) of the
	/// item until <see cref="RemoveFoundTemplates"/> is called for the scope.
	/// </summary>
	public class ContextualDataTemplateSelector : DataTemplateSelector
	{
		public static readonly DependencyProperty ScopeProperty = DependencyProperty.RegisterAttached("Scope", typeof(object), typeof(ContextualDataTemplateSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		static readonly List<WeakReference<ContextualDataTemplateSelector>> _instances = new List<WeakReference<ContextualDataTemplateSelector>>();

		readonly Dictionary<Tuple<object, Type>, DataTemplate> _found = new Dictionary<Tuple<object, Type>, DataTemplate>();

		public ContextualDataTemplateSelector()
		{
			lock (_instances)
			{
				_instances.RemoveAll(r => !r.TryGetTarget(out _));
				_instances.Add(new WeakReference<ContextualDataTemplateSelector>(this));
			}
		}

		/// <summary>
		/// The selectors alive.
		/// </summary>
		public static IEnumerable<ContextualDataTemplateSelector> Instances
		{
			get
			{
				lock (_instances)
				{
					return _instances.Select(r => r.TryGetTarget(out ContextualDataTemplateSelector selector) ? selector : null).Where(s => s != null).ToArray();
				}
			}
		}

		/// <summary>
		/// The context of the templates, such as <see cref="ValueControl.ViewerContext"/>.
		/// </summary>
		public object Context { get; set; }

		public static object GetScope(DependencyObject element) => element.GetValue(ScopeProperty);

		/// <summary>
		/// Makes <paramref name="scope"/> the scope of the templates chosen inside <paramref name="element"/>.
		/// </summary>
		public static void SetScope(DependencyObject element, object scope) => element.SetValue(ScopeProperty, scope);

		/// <summary>
		/// Forgets the templates chosen in <paramref name="scope"/>, so that they are looked up
		/// again (as when its resources change).
		/// </summary>
		public void RemoveFoundTemplates(object scope)
		{
			foreach (var key in _found.Keys.Where(k => Equals(k.Item1, scope)).ToArray())
			{
				_found.Remove(key);
			}
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item == null || !(container is FrameworkElement element))
			{
				return base.SelectTemplate(item, container);
			}
			var key = Tuple.Create(GetScope(container), item.GetType());
			if (_found.TryGetValue(key, out DataTemplate found))
			{
				return found;
			}
			DataTemplate template = null;
			for (Type type = item.GetType(); type != null && template == null; type = type.BaseType)
			{
				template = element.TryFindResource(Helper.TemplateKey(type, Context)) as DataTemplate;
			}
			foreach (Type type in item.GetType().GetInterfaces())
			{
				template ??= element.TryFindResource(Helper.TemplateKey(type, Context)) as DataTemplate;
			}
			_found[key] = template;
			return template;
		}
	}

	/// <summary>
	/// Opens popups with the keyboard focus inside them and lists the popups open.
	/// </summary>
	public static class PopupHelper
	{
		static readonly List<WeakReference<Popup>> _open = new List<WeakReference<Popup>>();

		/// <summary>
		/// Opens <paramref name="popup"/> and gives the keyboard focus to the first element in it
		/// that takes it.
		/// </summary>
		public static void OpenAndFocus(this Popup popup)
		{
			ValidationHelper.ValidateNonNullArgument(popup, nameof(popup));
			popup.Closed -= OnClosed;
			popup.Closed += OnClosed;
			lock (_open)
			{
				_open.RemoveAll(r => !r.TryGetTarget(out Popup p) || p == popup);
				_open.Add(new WeakReference<Popup>(popup));
			}
			popup.IsOpen = true;
			popup.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				if (popup.Child is UIElement child)
				{
					var focusable = new[] { child }.Concat(child.AllChildren().OfType<UIElement>()).FirstOrDefault(e => e.Focusable && e.IsEnabled && e.IsVisible);
					focusable?.Focus();
				}
			}));
		}

		/// <summary>
		/// A popup showing <paramref name="content"/> at <paramref name="placementTarget"/>; it
		/// closes when the user clicks outside it unless <paramref name="staysOpen"/>, on Escape if
		/// <paramref name="closeOnEscape"/>, and on a click on the content if
		/// <paramref name="closeOnContentClick"/>.
		/// </summary>
		public static Popup ToPopup(this UIElement content, UIElement placementTarget, bool closeOnEscape, Brush background, bool staysOpen, bool withBorder, bool closeOnContentClick)
		{
			ValidationHelper.ValidateNonNullArgument(content, nameof(content));
			var popup = new Popup
			{
				PlacementTarget = placementTarget,
				StaysOpen = staysOpen,
				AllowsTransparency = true,
				PopupAnimation = PopupAnimation.Fade,
				Child = withBorder
					? new Border { Child = content, Background = background ?? Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(5) }
					: content,
			};
			if (closeOnEscape)
			{
				popup.PreviewKeyDown += (sender, e) =>
				{
					if (e.Key == Key.Escape)
					{
						popup.IsOpen = false;
						e.Handled = true;
					}
				};
			}
			if (closeOnContentClick)
			{
				content.MouseLeftButtonUp += (sender, e) => popup.IsOpen = false;
			}
			return popup;
		}

		static void OnClosed(object sender, EventArgs e)
		{
			var popup = (Popup)sender;
			popup.Closed -= OnClosed;
			lock (_open)
			{
				_open.RemoveAll(r => !r.TryGetTarget(out Popup p) || p == popup);
			}
		}

		/// <summary>
		/// The popups opened by <see cref="OpenAndFocus"/> that are open.
		/// </summary>
		public static IEnumerable<Popup> GetOpenPopups()
		{
			lock (_open)
			{
				return _open.Select(r => r.TryGetTarget(out Popup p) ? p : null).Where(p => p != null && p.IsOpen).ToArray();
			}
		}
	}

	/// <summary>
	/// Ends the running program.
	/// </summary>
	public static class ProcessHelper
	{
		/// <summary>
		/// Closes the application (its windows are asked to close first), else ends the process.
		/// </summary>
		public static void CloseCurrentProcess()
		{
			if (Application.Current != null)
			{
				Application.Current.Shutdown();
			}
			else
			{
				Process.GetCurrentProcess().Kill();
			}
		}
	}
}
