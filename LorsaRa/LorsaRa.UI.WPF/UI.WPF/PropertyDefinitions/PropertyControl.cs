using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using CommonMetadata = LorsaRa.Common.Metadata;
using NavigationService = LorsaRa.Common.MVVM.NavigationService;
using WpfMetadata = LorsaRa.Common.WPF.Metadata;

namespace LorsaRa.UI.WPF.PropertyDefinitions
{
	/// <summary>
	/// Shows a property of an item: its name and a <see cref="ValueControl"/> with its value. The
	/// value follows the item; what the user enters passes the converter and the validation rule
	/// of the metadata and is written to the item.
	/// </summary>
	public class PropertyControl : Control
	{
		/// <summary>
		/// The editor templates of the values of a type, made for the place they are shown in;
		/// asked after the templates of the metadata.
		/// </summary>
		public static Dictionary<Type, Func<DataTemplateInput, DataTemplate>> PropertyEditorTemplateFactories { get; } = new Dictionary<Type, Func<DataTemplateInput, DataTemplate>>();

		public static readonly DependencyProperty PropertyProperty = DependencyProperty.Register(nameof(Property), typeof(IProperty), typeof(PropertyControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(nameof(Item), typeof(object), typeof(PropertyControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(string), typeof(PropertyControl),
			new PropertyMetadata(null, OnSourceChanged));

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(object), typeof(PropertyControl),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

		public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(PropertyControl),
			new PropertyMetadata(true, OnSourceChanged));

		public static readonly DependencyProperty ShowQualityProperty = DependencyProperty.Register(nameof(ShowQuality), typeof(bool), typeof(PropertyControl),
			new PropertyMetadata(true, OnSourceChanged));

		static readonly DependencyPropertyKey SubPropertyParentValuePropertyKey = DependencyProperty.RegisterReadOnly(nameof(SubPropertyParentValue), typeof(object), typeof(PropertyControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty SubPropertyParentValueProperty = SubPropertyParentValuePropertyKey.DependencyProperty;

		readonly ValueControl _valueControl;
		readonly TextBlock _header;
		readonly Grid _grid;
		INotifyPropertyChanged _observedItem;
		INotifyPropertyChanged _observedParent;
		bool _refreshing;

		public PropertyControl()
		{
			Focusable = false;
			_header = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 1, 6, 1), TextTrimming = TextTrimming.CharacterEllipsis };
			_valueControl = new ValueControl { Margin = new Thickness(2, 1, 2, 1) };
			_grid = new Grid();
			_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "PropertyHeader" });
			_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
			Grid.SetColumn(_valueControl, 1);
			_grid.Children.Add(_header);
			_grid.Children.Add(_valueControl);
			AddVisualChild(_grid);
			AddLogicalChild(_grid);
			Unloaded += (s, e) => Observe(null, null);
			Loaded += (s, e) => Refresh();
		}

		public IProperty Property
		{
			get => (IProperty)GetValue(PropertyProperty);
			set => SetValue(PropertyProperty, value);
		}

		/// <summary>
		/// The owner of the property.
		/// </summary>
		public object Item
		{
			get => GetValue(ItemProperty);
			set => SetValue(ItemProperty, value);
		}

		public string Context
		{
			get => (string)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		/// <summary>
		/// The value of the property of the item.
		/// </summary>
		public object Value
		{
			get => GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public bool ShowHeader
		{
			get => (bool)GetValue(ShowHeaderProperty);
			set => SetValue(ShowHeaderProperty, value);
		}

		public bool ShowQuality
		{
			get => (bool)GetValue(ShowQualityProperty);
			set => SetValue(ShowQualityProperty, value);
		}

		/// <summary>
		/// For a sub property, the value of its parent property of the item (the object the sub
		/// property is read from); else the item.
		/// </summary>
		public object SubPropertyParentValue => GetValue(SubPropertyParentValueProperty);

		/// <summary>
		/// The control showing the value.
		/// </summary>
		public ValueControl ValueControl => _valueControl;

		#region Layout

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index) => _grid;

		protected override Size MeasureOverride(Size constraint)
		{
			_grid.Measure(constraint);
			return _grid.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			_grid.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}

		#endregion

		#region Value

		static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((PropertyControl)d).Refresh();
		}

		/// <summary>
		/// Reads the value, the name and the templates again.
		/// </summary>
		public void Refresh()
		{
			IProperty property = Property;
			object item = Item;
			string context = Context;
			_header.Visibility = ShowHeader && property != null ? Visibility.Visible : Visibility.Collapsed;
			if (property != null)
			{
				_header.Text = ShowQuality ? Helper.NameWithDisplayQuality(property, item, context) : property.NameWithMetadata(item, context);
				string description = CommonMetadata.Text(CommonMetadata.Description.GetValue(property.Metadata, item, context));
				_header.ToolTip = string.IsNullOrEmpty(description) ? null : description;
			}
			object parent = property != null && item != null ? LorsaRa.Common.PropertyDefinitions.Helper.GetSubPropertyParentValue(item, property) : item;
			SetValue(SubPropertyParentValuePropertyKey, parent);
			Observe(item as INotifyPropertyChanged, parent as INotifyPropertyChanged);
			ReadValue();

			_valueControl.Property = property;
			_valueControl.Item = item;
			_valueControl.Context = context;
			// The header shows the unit; without it the value does.
			_valueControl.ShowQuality = ShowQuality && !ShowHeader;
			BindValueControl();
		}

		/// <summary>
		/// Binds the value of the value control to <see cref="Value"/> through the converter and
		/// the validation rule of the metadata.
		/// </summary>
		void BindValueControl()
		{
			IProperty property = Property;
			var binding = new Binding(nameof(Value))
			{
				Source = this,
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
				ValidatesOnExceptions = true,
			};
			if (property != null)
			{
				binding.Converter = WpfMetadata.ValueConverter.GetValue(property.Metadata, Item, Context);
				foreach (ValidationRule rule in new[] { WpfMetadata.ValidationRule.GetValue(property.Metadata, Item, Context), CommonMetadata.ValueValidator.GetValue(property.Metadata, Item, Context) as ValidationRule })
				{
					if (rule != null)
					{
						binding.ValidationRules.Add(new DisplayValueValidationRule(rule, property, Item, Context));
					}
				}
			}
			_valueControl.SetBinding(ValueControl.ValueProperty, binding);
		}

		void ReadValue()
		{
			IProperty property = Property;
			object item = Item;
			object value = null;
			if (property != null && item != null)
			{
				try
				{
					property.TryGetValue(item, out value);
				}
				catch (Exception exception)
				{
					ApplicationLog.Instance.AddException(exception);
				}
			}
			_refreshing = true;
			try
			{
				Value = value;
			}
			finally
			{
				_refreshing = false;
			}
		}

		static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (PropertyControl)d;
			if (!control._refreshing)
			{
				control.WriteValue(e.NewValue);
			}
		}

		void WriteValue(object value)
		{
			IProperty property = Property;
			object item = Item;
			if (property == null || item == null || _valueControl.IsValueReadOnly)
			{
				return;
			}
			try
			{
				if (!Equals(property[item], value))
				{
					property[item] = value;
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				NavigationService.Current.ShowMessageBox(exception.Message, property.NameWithMetadata(item, Context), BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Error, BradazaMessageBoxResult.OK);
				ReadValue();
			}
		}

		void Observe(INotifyPropertyChanged item, INotifyPropertyChanged parent)
		{
			if (_observedItem != item)
			{
				if (_observedItem != null)
				{
					PropertyChangedEventManager.RemoveHandler(_observedItem, OnItemPropertyChanged, string.Empty);
				}
				_observedItem = item;
				if (item != null)
				{
					PropertyChangedEventManager.AddHandler(item, OnItemPropertyChanged, string.Empty);
				}
			}
			if (parent == item)
			{
				parent = null;
			}
			if (_observedParent != parent)
			{
				if (_observedParent != null)
				{
					PropertyChangedEventManager.RemoveHandler(_observedParent, OnItemPropertyChanged, string.Empty);
				}
				_observedParent = parent;
				if (parent != null)
				{
					PropertyChangedEventManager.AddHandler(parent, OnItemPropertyChanged, string.Empty);
				}
			}
		}

		void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			IProperty property = Property;
			if (property == null)
			{
				return;
			}
			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property.PropertyName || e.PropertyName == property.Name
				|| (property.Path != null && property.Path.Split('.')[0] == e.PropertyName) || sender == _observedParent)
			{
				if (Dispatcher.CheckAccess())
				{
					RefreshValue();
				}
				else
				{
					Dispatcher.BeginInvoke(new Action(RefreshValue));
				}
			}
		}

		void RefreshValue()
		{
			object parent = Property != null && Item != null ? LorsaRa.Common.PropertyDefinitions.Helper.GetSubPropertyParentValue(Item, Property) : Item;
			if (!Equals(parent, SubPropertyParentValue))
			{
				SetValue(SubPropertyParentValuePropertyKey, parent);
				Observe(_observedItem, parent as INotifyPropertyChanged);
			}
			ReadValue();
		}

		/// <summary>
		/// Gives the keyboard focus to the editor of the value.
		/// </summary>
		public void FocusValue()
		{
			BringIntoView();
			_valueControl.StartEditing();
		}

		#endregion

		/// <summary>
		/// Checks a value with a rule written for the values as the user enters them: a number is
		/// handed over in the display quality of the property.
		/// </summary>
		sealed class DisplayValueValidationRule : ValidationRule
		{
			readonly ValidationRule _rule;
			readonly IProperty _property;
			readonly object _owner;
			readonly string _context;

			public DisplayValueValidationRule(ValidationRule rule, IProperty property, object owner, string context)
			{
				_rule = rule;
				_property = property;
				_owner = owner;
				_context = context;
			}

			public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
			{
				if (value is double number)
				{
					Helper.GetQualities(_property.Metadata, _owner, _context, out var quality, out var displayQuality);
					if (quality != null && displayQuality != null && !double.IsNaN(number))
					{
						value = LorsaRa.Common.Qualities.Helper.Convert(number, quality, displayQuality);
					}
				}
				return _rule.Validate(value, cultureInfo);
			}
		}

		#region Templates for the callers

		/// <summary>
		/// The viewer of a double of the property of <paramref name="input"/>, right aligned in
		/// its display quality and number format.
		/// </summary>
		public static DataTemplate CreateDoublePropertyViewerTemplate(DataTemplateInput input)
		{
			string path = input?.GetBindingPath();
			if (string.IsNullOrEmpty(path) || input.Property == null)
			{
				return ValueControl.CreateNumberViewerTemplate();
			}
			DataTemplate template = LorsaRa.UI.WPF.Helper.CreateTemplate<TextBlock>(TextBlock.TextProperty, new Binding(path)
			{
				Mode = BindingMode.OneWay,
				Converter = new DelegateConverter(v => Helper.FormatPropertyValue(v, input.Property, input.Owner, input.Context, input.ShowQuality)?.ToString()),
			});
			template.VisualTree.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
			return template;
		}

		/// <summary>
		/// The binding of another property (<paramref name="propertyName"/>) of the item of the
		/// property control a template is shown in.
		/// </summary>
		public static Binding CreateOtherItemPropertyBinding(string propertyName, IValueConverter converter)
		{
			ValidationHelper.ValidateNonNullOrEmptyArgument(propertyName, nameof(propertyName));
			return new Binding(nameof(Item) + "." + propertyName)
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PropertyControl), 1),
				Mode = BindingMode.OneWay,
				Converter = converter,
			};
		}

		#endregion
	}
}
