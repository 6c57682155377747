/*
 * Templated WPF control for picking a room type in two steps: first a group, taken from the
 * distinct Name values of AllRoomTypes, then a room type within that group. Selecting a room type
 * sets the group to its Name. Changing the group recomputes FilteredRoomTypes and, when the
 * current selection lies outside the group, selects the group's first entry. The template must
 * contain a PropertyTable, and a double-click on one of its rows runs the select command with the
 * current room type. Subclasses supply only AllRoomTypes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorsaRa;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.Room;

namespace BuildingDesign.Velnora.Room
{
	public abstract class RoomTypesViewer : Control
	{
		public static readonly DependencyProperty SelectedRoomTypeProperty;

		public static readonly DependencyProperty SelectedRoomTypeGroupProperty;

		public static readonly DependencyProperty FilteredRoomTypesProperty;

		private ObservableCollection<IProperty> _roomTypeProperties;

		/// <summary>
		/// Cached on first read for each instance, so later changes to AllRoomTypes do not show up
		/// in the group list.
		/// </summary>
		private string[] _roomTypeGroups;

		protected abstract IEnumerable<RoomType> AllRoomTypes { get; }

		public IEnumerable<string> RoomTypeGroups
		{
			get
			{
				if (_roomTypeGroups == null)
				{
					_roomTypeGroups = (from type in AllRoomTypes
						select type.Name).Distinct().ToArray();
				}
				return _roomTypeGroups;
			}
		}

		public RoomType SelectedRoomType
		{
			get
			{
				return (RoomType)GetValue(SelectedRoomTypeProperty);
			}
			set
			{
				SetValue(SelectedRoomTypeProperty, value);
			}
		}

		public string SelectedRoomTypeGroup
		{
			get
			{
				return (string)GetValue(SelectedRoomTypeGroupProperty);
			}
			set
			{
				SetValue(SelectedRoomTypeGroupProperty, value);
			}
		}

		public IEnumerable<IProperty> RoomTypeProperties => _roomTypeProperties;

		public IEnumerable<RoomType> FilteredRoomTypes
		{
			get
			{
				return (IEnumerable<RoomType>)GetValue(FilteredRoomTypesProperty);
			}
			private set
			{
				SetValue(FilteredRoomTypesProperty, value);
			}
		}

		static RoomTypesViewer()
		{
			SelectedRoomTypeProperty = DependencyProperty.Register("SelectedItem", typeof(RoomType), typeof(RoomTypesViewer), new PropertyMetadata(OnSelectedItemChanged));
			SelectedRoomTypeGroupProperty = DependencyProperty.Register("SelectedRoomTypeGroup", typeof(string), typeof(RoomTypesViewer), new PropertyMetadata(OnSelectedRoomTypeGroupChanged));
			FilteredRoomTypesProperty = DependencyProperty.Register("FilteredRoomTypes", typeof(IEnumerable<RoomType>), typeof(RoomTypesViewer));
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RoomTypesViewer), new FrameworkPropertyMetadata(typeof(RoomTypesViewer)));
		}

		public RoomTypesViewer()
		{
			// Property descriptors offered through RoomTypeProperties, in this order.
			_roomTypeProperties = new ObservableCollection<IProperty>();
			_roomTypeProperties.Add(RoomType.IdProperty);
			_roomTypeProperties.Add(RoomType.DescriptionProperty);
			_roomTypeProperties.Add(RoomType.IlluminanceProperty);
			_roomTypeProperties.Add(RoomType.UniformityProperty);
			_roomTypeProperties.Add(RoomType.GlareRatioProperty);
			_roomTypeProperties.Add(RoomType.ColorRenderingIndexProperty);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			PropertyTable propertyTable = LorsaRa.UI.WPF.Helper.FindChild<PropertyTable>(this, false);
			propertyTable.RowDoubleClicked += OnPropertyTableRowDoubleClicked;
			// With no group yet, the first group is chosen, which in turn selects that group's
			// first room type unless the selection already matches. First throws when AllRoomTypes
			// is empty.
			if (SelectedRoomTypeGroup == null)
			{
				SelectedRoomTypeGroup = RoomTypeGroups.First();
			}
			RoomType selectedRoomType = SelectedRoomType;
			// The table is cleared first so that it receives the current room type as a change of
			// value even when it already held it.
			propertyTable.SelectedItem = null;
			propertyTable.SelectedItem = selectedRoomType;
		}

		private void OnPropertyTableRowDoubleClicked(object sender, DataGridRowEventArgs e)
		{
			((RoutedCommand)CommandHelper.SelectCommand).Execute(SelectedRoomType, this);
		}

		private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			RoomTypesViewer roomTypesViewer = d as RoomTypesViewer;
			RoomType roomType = e.NewValue as RoomType;
			// A null selection leaves the group and the filtered list as they are.
			if (roomType != null)
			{
				roomTypesViewer.SelectedRoomTypeGroup = roomType.Name;
			}
		}

		private static void OnSelectedRoomTypeGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			RoomTypesViewer viewer = d as RoomTypesViewer;
			viewer.FilteredRoomTypes = (from type in viewer.AllRoomTypes
				where type.Name == viewer.SelectedRoomTypeGroup
				select type).ToArray();
			// Example: switching from group A to group B while a room of A is selected picks B's
			// first room. When the change came from selecting a room of B, its Name already
			// matches, so that selection is kept. An empty group yields null.
			if (viewer.SelectedRoomType == null || viewer.SelectedRoomType.Name != viewer.SelectedRoomTypeGroup)
			{
				viewer.SelectedRoomType = viewer.FilteredRoomTypes.FirstOrDefault();
			}
		}
	}
}
