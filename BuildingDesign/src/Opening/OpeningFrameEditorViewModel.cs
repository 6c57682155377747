/*
 * Edits a list of opening frames and the selected one, mirroring the selected frame's row count,
 * column count, name and depth in its own properties. When the selection changes, the frame's
 * values are loaded back into those properties, with write-back turned off so that loading them
 * does not edit the frame. When the user edits a property, the change goes to the selected frame.
 * A row or column count change rebuilds the frame's row, column and thickness arrays, keeping
 * existing entries. The add, copy and remove commands change the frame list and then select a
 * frame from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.Properties;

namespace BuildingDesign.Opening
{
    public class OpeningFrameEditorViewModel : WindowViewModelBase<OpeningFrame>
    {
        private double _frameDepth;
        /// <summary>
        /// True while SetFromModel pushes values through the property setters, so
        /// DoOnPropertyChanged ignores those changes instead of writing them back into the frame
        /// they came from.
        /// </summary>
        private bool _skipChange;
        /// <summary>
        /// False for a null selection or a frame where IsNoFrame holds, and then
        /// DoOnPropertyChanged leaves the model untouched.
        /// </summary>
        private bool _canEditSelectedFrame;

        public static IProperty RowsCountIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningFrameEditorViewModel>
            ("RowsCount", true, false, new ResourceValue<string>("FrameRowCount"));

        public static IProperty ColumnCountIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningFrameEditorViewModel>
            ("ColumnCount", true, false, new ResourceValue<string>("FrameColumnCount"));

        public static IProperty NameIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningFrameEditorViewModel>
            ("Name", true, false, new ResourceValue<string>("Name"));

        public static IProperty FrameDepthIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<OpeningFrameEditorViewModel>
            ("FrameDepth", true, false, new ResourceValue<string>("Depth"));
        private string _name;
        private int _rowsCount;
        private int _columnCount;


        static OpeningFrameEditorViewModel()
        {
            // Row and column counts step by one and are validated to 1..1000, so a count of zero
            // never reaches the array sizing in DoOnPropertyChanged through validated input.
            Metadata.StepChange[RowsCountIProperty.Metadata] = 1;
            Metadata.ValueValidator[RowsCountIProperty.Metadata] = new RangeValidationRule<int>(1, 1000, true, true);

            Metadata.StepChange[ColumnCountIProperty.Metadata] = 1;
            Metadata.ValueValidator[ColumnCountIProperty.Metadata] = new RangeValidationRule<int>(1, 1000, true, true);

            Metadata.NumberFormat[FrameDepthIProperty.Metadata] = "F2";
            Metadata.StepChange[FrameDepthIProperty.Metadata] = 0.01;
            Metadata.ValueValidator[FrameDepthIProperty.Metadata] = new RangeValidationRule<double>(0, 1, false, true);
        }

        /// <summary>
        /// The selector passes a copy of its list here, so adding and removing frames only changes
        /// the caller's data if the caller reads AvailableFrames back.
        /// </summary>
        public OpeningFrameEditorViewModel(List<OpeningFrame> availableItems, OpeningFrame selectedItem)
            : base(selectedItem)
        {
            ValidationHelper.ValidateNonNullArgument(availableItems, "availableItems");

            WindowTitle = Resources.OpeningFrameConfiguration;
            WindowIcon = "Opening";

            AvailableFrames = new NotifyChangeList<OpeningFrame>(availableItems);
            // Fields are filled without change notification, because nothing is bound to the view
            // model yet during construction.
            SetFromModel(Model, false);
        }

        public NotifyChangeList<OpeningFrame> AvailableFrames { get; }

        public int RowsCount
        {
            get => _rowsCount;
            set => SetValue(nameof(RowsCount), (_rowsCount != value), value, ref _rowsCount);
        }

        public int ColumnCount
        {
            get => _columnCount;
            set => SetValue(nameof(ColumnCount), (_columnCount != value), value, ref _columnCount);
        }

        public string Name
        {
            get => _name;
            set => SetValue(nameof(Name), (_name != value), value, ref _name);
        }

        public double FrameDepth
        {
            get => _frameDepth;
            set => SetValue(nameof(FrameDepth), (_frameDepth != value), value, ref _frameDepth);
        }

        public bool CanEditSelectedFrame
        {
            get => _canEditSelectedFrame;
            set => SetValue(nameof(CanEditSelectedFrame), (_canEditSelectedFrame != value), value, ref _canEditSelectedFrame);
        }

        protected override void InitCommands()
        {
            Commands.AddCloseCommand(OnClose);
            Commands.AddAddCommand(OnAdd);
            Commands.AddRemoveCommand(OnRemove, OnCanRemove);
            Commands.Add(OnCopy, OnCanCopy, "Copy", LorsaRa.UI.WPF.Properties.Resources.Copy);
        }

        /// <summary>
        /// Reloads the editor properties from the newly selected frame. If the old frame was in the
        /// list and the new non-null frame is not, the new frame takes the old one's slot, so the
        /// list keeps its order and length.
        /// </summary>
        protected override void OnModelChanged(OpeningFrame newValue, OpeningFrame oldValue)
        {
            base.OnModelChanged(newValue, oldValue);

            SetFromModel(newValue, true);
            var oldIndex = AvailableFrames.IndexOf(oldValue);
            if (oldIndex >= 0 && AvailableFrames.IndexOf(newValue) < 0 && newValue != null)
            {
                AvailableFrames[oldIndex] = newValue;
                Model = newValue;
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (_skipChange)
            {
                return;
            }

            if (!_canEditSelectedFrame)
            {
                return;
            }

            // A count change resizes all three arrays together. Existing rows, columns and
            // thickness cells are kept, and new ones repeat the last existing entry. The new
            // arrays are then applied to the model in a single transaction on the current action
            // stack, named after the frame.
            if ((propertyName == RowsCountIProperty.PropertyName    || 
                 propertyName == ColumnCountIProperty.PropertyName))
            {
                var rows = new FramePartData[RowsCount];
                var columns = new FramePartData[ColumnCount];
                var thicknesses = new FrameThickness[RowsCount * ColumnCount];
                int prevRowCount = OpeningFrame.GetCount(Model.Rows);
                int prevColumnCount = OpeningFrame.GetCount(Model.Columns);
                Generate(Model.Rows, rows, RowsCount);
                Generate(Model.Columns, columns, ColumnCount);
                Generate(prevRowCount, prevColumnCount, Model.FrameThickness, RowsCount, ColumnCount, thicknesses);
                using (BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(string.Format(Resources.FrameConfigurationChangeFormat, Name)))
                {
                    Model.Set(rows, columns, thicknesses);
                }
            }
            else if (propertyName == NameIProperty.PropertyName)
            {
                Model.Name = Name;
            }
            else if (propertyName == FrameDepthIProperty.PropertyName)
            {
                Model.FrameDepth = FrameDepth;
            }            
        }

        /// <summary>
        /// Copies a row-major thickness grid into a grid of a new size. Each target cell reads the
        /// source cell at the same position, with the row and column indexes clamped to the last
        /// source row and column. Example: going from 2x2 to 3x3, target cell (2,2) at index 8
        /// reads source (1,1) at index 3, and target cell (0,2) reads source (0,1) at index 1.
        /// </summary>
        private void Generate(int sourceRowCount, int sourceColumnCount, FrameThickness[] source,
            int targetRowCount, int targetColumnCount, FrameThickness[] target)
        {
            for (var rowIndex = 0; rowIndex < targetRowCount; rowIndex++)
            {
                var sourceRowIndex = rowIndex < sourceRowCount ? rowIndex : sourceRowCount - 1;
                for (var columnIndex = 0; columnIndex < targetColumnCount; columnIndex++)
                {
                    var sourceColumnIndex = columnIndex < sourceColumnCount ? columnIndex : sourceColumnCount - 1;
                    target[rowIndex * targetColumnCount + columnIndex] = source[sourceRowIndex * sourceColumnCount + sourceColumnIndex];
                }
            }
        }

        /// <summary>
        /// Adds a new frame built from the selected frame's name, rows, columns, depth and
        /// thickness, and selects it.
        /// </summary>
        private void OnCopy()
        {
            AvailableFrames.Add(new OpeningFrame(Model.Name, Model.Rows, Model.Columns, Model.FrameDepth, Model.FrameThickness));
            Model = AvailableFrames.Last();
        }

        private bool OnCanCopy()
        {
            return Model != null;
        }

        private void OnAdd()
        {
            // A new frame has one row and one column of FramePartData(1), uses 0.1 for both its
            // depth and its thickness argument, and takes the name currently shown in the editor.
            const double frameDepth = 0.1;
            AvailableFrames.Add(new OpeningFrame(Name, new[] { new FramePartData(1) }, new[] { new FramePartData(1) }, frameDepth, frameDepth));
            Model = AvailableFrames.Last();
        }

        /// <summary>
        /// A frame where IsNoFrame holds cannot be removed, and neither can a selection that is not
        /// in the list.
        /// </summary>
        private bool OnCanRemove()
        {
            return Model != null && AvailableFrames.Contains(Model) && !(Model.IsNoFrame());
        }

        /// <summary>
        /// After removal, the item that moved into the same index is selected. If the last item was
        /// removed, the previous one is selected, and if the list is now empty, nothing is.
        /// Example: removing index 2 from three frames leaves two, so index 1 is selected.
        /// </summary>
        private void OnRemove()
        {
            var index = AvailableFrames.IndexOf(Model);
            if (index >= 0)
            {
                AvailableFrames.RemoveAt(index);
                if (AvailableFrames.Count > index)
                {
                    Model = AvailableFrames[index];
                }
                else if (index > 0)
                {
                    Model = AvailableFrames[index - 1];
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
        /// With notify true, values go through the setters so bindings update, and _skipChange
        /// suppresses write-back. With notify false, only the backing fields are written. A null
        /// frame resets everything to zero or null and disables editing.
        /// </summary>
        private void SetFromModel(OpeningFrame frame, bool notify)
        {
            if (notify)
            {
                _skipChange = true;
                if (frame != null)
                {
                    CanEditSelectedFrame = !frame.IsNoFrame();
                    ColumnCount = frame.Columns?.Length ?? 0;
                    RowsCount = frame.Rows?.Length ?? 0;
                    Name = frame.Name;
                    FrameDepth = frame.FrameDepth;
                }
                else
                {
                    _canEditSelectedFrame = false;
                    ColumnCount = 0;
                    RowsCount = 0;
                    Name = null;
                    FrameDepth = 0;
                }

                _skipChange = false;
            }
            else
            {
                if (frame != null)
                {
                    _canEditSelectedFrame = !frame.IsNoFrame();
                    _columnCount = frame.Columns?.Length ?? 0;
                    _rowsCount = frame.Rows?.Length ?? 0;
                    _name = frame.Name;
                    _frameDepth = frame.FrameDepth;
                }
                else
                {
                    _canEditSelectedFrame = false;
                    _columnCount = 0;
                    _rowsCount = 0;
                    _name = null;
                    _frameDepth = 0;
                }
            }
        }

        /// <summary>
        /// Fits a row or column array to count entries. An empty or null source yields count new
        /// FramePartData(1) entries. Otherwise source entries are copied by index, and the last
        /// source entry fills any extra slots. Example: source [a, b] with count 4 gives [a, b, b,
        /// b], and count 1 gives [a].
        /// </summary>
        private static void Generate(FramePartData[] source, FramePartData[] target, int count)
        {
            if (source == null || source.Length == 0)
            {
                for (var index = 0; index < count; index++)
                {
                    target[index] = new FramePartData(1);
                }

                return;
            }
            
            for (var index = 0; index < count; index++)
            {
                if (source.Length > index)
                {
                    target[index] = source[index];
                }
                else
                {
                    target[index] = source.Last();
                }
            }
        }
    }
}
