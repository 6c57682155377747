/*
 * Lets the user edit a list of lining inclinations and, for the selected one, its angles, which
 * are shown as editable Item rows. SetFromModel builds one Item per entry of the model's Angles
 * array and hooks each Item's PropertyChanged, so editing any row rebuilds the whole array and
 * assigns it back to the model in OnItemPropertyChanged. The static constructor fills Properties
 * once with the name and angle definitions shared by every instance, with the angle checked
 * against a radian range. Add and remove commands for inclinations and for angle rows both move
 * the selection to the neighbouring entry after a removal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities.SI;

using BuildingDesign.Properties;

using Metadata = LorsaRa.Common.Metadata;
using WpfMetadata = LorsaRa.UI.WPF.PropertyDefinitions.Metadata;

namespace BuildingDesign.Opening
{
    public class LiningConfigurationEditorViewModel : WindowViewModelBase<LiningInclination>
    {
        public static IProperty AngleProperty;
        /// <summary>
        /// Column definitions shared by all instances, filled once by the static constructor with
        /// the name property first and the angle property second.
        /// </summary>
        public static ObservableCollection<IProperty> Properties = new ObservableCollection<IProperty>();

        private Item[] _angleItems;
        private Item _selectedAngleItem;

        static LiningConfigurationEditorViewModel()
        {
            PropertyWithDescriptor nameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Item.Name),
                true,
                true,
                LorsaRa.Common.Collections.Helper.Invariant(string.Empty));

            AngleProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Item.Angle),
                true,
                false,
                new ResourceValue<string>("RoofAngle"));

            // Angles are edited in radians and bounded by minus and plus a quarter turn (±π/2).
            Metadata.ValueValidator[AngleProperty.Metadata] = new RangeValidationRule<double>(-System.Math.PI / 2,
                System.Math.PI / 2,
                false,
                false,
                Derived.Radian);
            WpfMetadata.ShowEditorDirectly[AngleProperty.Metadata] = true;
            Metadata.Quality[AngleProperty.Metadata] = Derived.Radian;
            WpfMetadata.ShowEditorDirectly[AngleProperty.Metadata] = true;

            Properties.Add(nameProperty);
            Properties.Add(AngleProperty);
        }

        public LiningConfigurationEditorViewModel(List<LiningInclination> availableItems,
            LiningInclination selectedItem) : base(selectedItem)
        {
            ValidationHelper.ValidateNonNullArgument(availableItems, nameof(availableItems));

            WindowTitle = Resources.LiningAnglesConfiguration;

            AvailableInclinations = new LorsaRa.Common.Collections.NotifyChangeList<LiningInclination>(availableItems,
                false);

            // Notify is false here, so the backing fields are set without change notifications and
            // the first row becomes selected.
            SetFromModel(Model,
                false);
        }

        public Item[] AngleItems
        {
            get
            {
                return _angleItems;
            }
            private set
            {
                SetValue(nameof(AngleItems),
                    !(_angleItems == value),
                    value,
                    ref _angleItems,
                    true);
            }
        }

        public Item SelectedAngleItem
        {
            get
            {
                return _selectedAngleItem;
            }
            set
            {
                SetValue(nameof(SelectedAngleItem),
                    !(_selectedAngleItem == value),
                    value,
                    ref _selectedAngleItem,
                    false);
            }
        }

        public NotifyChangeList<LiningInclination> AvailableInclinations { get; }

        protected override void InitCommands()
        {
            Commands.AddCloseCommand(OnClose);
            Commands.AddAddCommand(OnAdd);
            Commands.AddRemoveCommand(OnRemove,
                OnCanRemove);

            Commands.Add(OnAddAngleItem,
                OnCanAddAngleItem,
                "AddAngleItem",
                Resources.AddAngleItem);

            Commands.Add(OnRemoveAngleItem,
                OnCanRemoveAngleItem,
                "RemoveAngleItem",
                Resources.RemoveAngleItem);
        }

        protected override void OnModelChanged(LiningInclination newValue,
            LiningInclination oldValue)
        {
            base.OnModelChanged(newValue,
                oldValue);

            SetFromModel(newValue,
                true);
        }

        protected override void DoOnPropertyChanged(string propertyName,
            object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName,
                newValue,
                oldValue);

            if (propertyName == nameof(AngleItems))
            {
                // Any replacement of the rows resets the selection to the first row, or to null
                // when there are none; callers that want another selection must assign it
                // afterwards.
                SelectedAngleItem = AngleItems?.FirstOrDefault();
            }
        }

        private bool OnCanAddAngleItem()
        {
            // Rows exist only when the model has a non-null Angles array, so adding is disabled
            // for an inclination whose Angles is null.
            return (Model != null)
                && (AngleItems != null);
        }

        private void OnAddAngleItem()
        {
            // The new row is named after the new count, e.g. with three rows it is named "4"; rows
            // built by SetFromModel are named from "0".
            Item item = new Item(AngleItems == null
                    ? "1"
                    : (AngleItems.Length + 1).ToString(),
                0);
            item.PropertyChanged += OnItemPropertyChanged;

            AngleItems = AngleItems.Concat(new[] { item })
                .ToArray();
            // The new row has not raised PropertyChanged yet, so the model's angle list is rebuilt
            // explicitly to include its 0 value.
            OnItemPropertyChanged(item, null);

            // Set after AngleItems so it overrides the reset to the first row made in
            // DoOnPropertyChanged.
            SelectedAngleItem = item;
        }

        private bool OnCanRemoveAngleItem()
        {
            return (AngleItems != null)
                && (SelectedAngleItem != null);
        }

        private void OnRemoveAngleItem()
        {
            // The index is taken before removal so the neighbour can be chosen: with rows [a, b,
            // c], removing b (index 1) selects c, removing c (index 2) selects b, and removing the
            // only row selects null.
            int index = Array.IndexOf(AngleItems,
                SelectedAngleItem);

            AngleItems = AngleItems.Except(SelectedAngleItem)
                .ToArray();
            // Writes the shortened angle list back to the model, since no row's PropertyChanged
            // fires for a removal.
            OnItemPropertyChanged(this, null);

            if (AngleItems.Length > index)
            {
                SelectedAngleItem = AngleItems[index];
            }
            else if (index > 0)
            {
                SelectedAngleItem = AngleItems[index - 1];
            }
            else
            {
                SelectedAngleItem = null;
            }
        }

        private void OnAdd()
        {
            // A new inclination gets the generic name and four zero angles; making it the model
            // triggers OnModelChanged, which builds its four rows.
            AvailableInclinations.Add(new LiningInclination(LorsaRa.Common.Properties.Resources.Name,
                new double[4]));

            Model = AvailableInclinations.Last();
        }

        private bool OnCanRemove()
        {
            return (Model != null)
                   && AvailableInclinations.Contains(Model);
        }

        private void OnRemove()
        {
            // Same neighbour rule as for angle rows: the entry now at the removed index, else the
            // previous one, else null.
            int index = AvailableInclinations.IndexOf(Model);

            if (index >= 0)
            {
                AvailableInclinations.RemoveAt(index);

                if (AvailableInclinations.Count > index)
                {
                    Model = AvailableInclinations[index];
                }
                else if (index > 0)
                {
                    Model = AvailableInclinations[index - 1];
                }
                else
                {
                    Model = null;
                }
            }
        }

        private void OnClose()
        {
            NavigateBack(true);
        }

        /// <summary>
        /// Rebuilds the full array rather than changing one element; LiningInclination.Angles
        /// compares by reference, so only a new array raises its change notification. Needs both
        /// Model and AngleItems to be non-null.
        /// </summary>
        private void OnItemPropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            double[] angles = AngleItems.Select(i => i.Angle)
                .ToArray();

            Model.Angles = angles;
        }

        private void SetFromModel(LiningInclination newValue,
            bool notify)
        {
            Item[] items = null;

            // A null model or null Angles leaves items null, which disables adding rows.
            if (newValue?.Angles != null)
            {
                items = new Item[newValue.Angles.Length];

                for (int i = 0;
                    i < items.Length;
                    i++)
                {
                    items[i] = new Item(i.ToString(),
                        newValue.Angles[i]);

                    items[i].PropertyChanged += OnItemPropertyChanged;
                }
            }

            if (notify)
            {
                AngleItems = items;
            }
            else
            {
                _angleItems = items;
                _selectedAngleItem = items?.FirstOrDefault();
            }
        }

        /// <summary>
        /// One editable row: a fixed Name and an Angle in radians that raises PropertyChanged when
        /// it changes.
        /// </summary>
        public class Item : NotifyPropertyChangeSimple
        {
            private double _angle;

            public Item(string name,
                double angle)
            {
                Name = name;

                _angle = angle;
            }

            public string Name { get; }

            public double Angle
            {
                get
                {
                    return _angle;
                }
                set
                {
                    SetValue(nameof(Angle),
                        !(_angle == value),
                        value,
                        ref _angle);
                }
            }
        }
    }
}
