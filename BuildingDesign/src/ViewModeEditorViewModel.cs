/*
 * Keeps a view-mode editor in step with a ViewMode3D. It listens weakly to the model's item
 * collection and selects the first enabled item. When an intensity or illumination mode is
 * enabled, it turns on one of two range displays: the room one or the area one, chosen by the
 * constructor flag. Choosing an item in the view writes back by enabling that item in the model.
 */
using LorsaRa.Common.MVVM;
using BuildingDesign.Project.ViewMode;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;
using BuildingDesign.Project;

namespace BuildingDesign
{
	public class ViewModeEditorViewModel : SimpleViewModelBase<ViewMode3D>, IWeakEventListener
	{
		private ViewModeItem<Vector3> _selectedViewModeItem;
		/// <summary>
		/// Fixed at construction; decides which of the two range flags is turned on.
		/// </summary>
		bool _currentAreaIsRoom;
		private bool _showAreaIlluminationRange;
		private bool _showRoomIlluminationRange;

		public ViewModeEditorViewModel(bool currentAreaIsRoom)
		{
			_currentAreaIsRoom = currentAreaIsRoom;
		}

		public bool ShowRoomIlluminationRange
		{
			get => _showRoomIlluminationRange;
			set => SetValue(nameof(ShowRoomIlluminationRange), _showRoomIlluminationRange!= value, value, ref _showRoomIlluminationRange);
		}

		public bool ShowAreaIlluminationRange
		{
			get => _showAreaIlluminationRange;
			set => SetValue(nameof(ShowAreaIlluminationRange), _showAreaIlluminationRange!= value, value, ref _showAreaIlluminationRange);
		}

		public ViewModeItem<Vector3> SelectedViewModeItem
		{
			get => _selectedViewModeItem;
			set => SetValue(nameof(SelectedViewModeItem), _selectedViewModeItem!= value, value, ref _selectedViewModeItem);
		}
		/// <summary>
		/// Called by CollectionChangedEventManager. Only changes to the current model's item
		/// collection trigger a refresh, and true is returned for every event.
		/// </summary>
		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (sender == Model?.ViewModeItems)
			{
				UpdateSelectedViewModeItem();
			}
			return true;
		}

		protected override void InitCommands()
		{
		}

		protected override void OnModelChanged(ViewMode3D newValue, ViewMode3D oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			// The old collection's listener is removed before the new one is added, so a replaced
			// model no longer drives this view model.
			if (oldValue != null)
			{
				CollectionChangedEventManager.RemoveListener(oldValue.ViewModeItems, this);
			}
			if (newValue != null)
			{
				CollectionChangedEventManager.AddListener(newValue.ViewModeItems, this);
			}
			UpdateSelectedViewModeItem();
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (Model == null)
			{
				return;
			}
			// Selecting an item enables it in the model by Id; a null selection changes nothing in
			// the model.
			if (propertyName == nameof(SelectedViewModeItem))
			{
				if (SelectedViewModeItem != null)
				{
					Model.SetEnabledItem(SelectedViewModeItem.Id);
				}
			}
		}

		private void OnViewModeItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			UpdateSelectedViewModeItem();
		}

		private void UpdateSelectedViewModeItem()
		{
			if(Model == null)
			{
				return;
			}
			// If no item is enabled, the selection becomes null.
			SelectedViewModeItem = Model.ViewModeItems.FirstOrDefault(i => i.IsEnabled);
            // At most one range flag ends up true: the room flag for a room, the area flag
            // otherwise, and both are false when neither mode is enabled.
            if (Model.IsEnabled("ViewIntensity") || Model.IsEnabled("ViewIllumination"))
            {
                if (_currentAreaIsRoom)
                {
                    ShowRoomIlluminationRange = true;
                    ShowAreaIlluminationRange = false;
                }
                else
                {
                    ShowRoomIlluminationRange = false;
                    ShowAreaIlluminationRange = true;
                }

			}
			else
			{
                ShowRoomIlluminationRange = false;
                ShowAreaIlluminationRange = false;
            }
		}

	}
}
