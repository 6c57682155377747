/*
 * View model for editing an EvaluatedPointValueMaterial, navigated to as a document. Whenever
 * Model changes, it collects the model's bool-valued property definitions into ToggleProperties.
 * The ButtonInitialized command then binds each toggle button's IsChecked two-way to the model
 * property held in that button's DataContext.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using BuildingDesign.EvaluatedPoints;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;


namespace BuildingDesign
{
    public class EvaluatedPointValueMaterialEditorViewModel : SimpleViewModelBase<EvaluatedPointValueMaterial>
    {
        public EvaluatedPointValueMaterialEditorViewModel() : base()
        {
            NavigationConfiguration.NavigationType = NavigationType.Document;
        }

        public IProperty FontRatioProperty => Helper.EvaluatedPointsFontRatioProperty.Property;

        IProperty[] _toggleProperties;
        public IProperty[] ToggleProperties
        {
            get => _toggleProperties;
            // The inequality check means a change is signalled only when a different array is set.
            set => SetValue(nameof(ToggleProperties), _toggleProperties != value, value, ref _toggleProperties);
        }

        protected override void InitCommands()
        {
            Commands.Add<object>(OnButtonInitialized, null, "ButtonInitialized", "ButtonInitialized");
        }

        /// <summary>
        /// The base handling runs first. A new Model rebuilds the toggle list, and a null Model
        /// clears it.
        /// </summary>
        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(Model))
            {
                if (Model != null)
                {
                    var boolType = typeof(bool);
                    // Only properties whose value type is exactly bool are kept, so a model with
                    // one bool and one double property gives a single toggle.
                    ToggleProperties = Model.DP.Properties.Where(p => p.ValueType == boolType).Select(p => p.Property).ToArray();
                }
                else
                    ToggleProperties = null;
            }
        }

        private void OnButtonInitialized(object param)
        {
            var button = param as System.Windows.Controls.Primitives.ToggleButton;

            var property = (button as FrameworkElement)?.DataContext as LorsaRa.Common.PropertyDefinitions.IProperty;
            if (button != null)
            {
                // The binding path comes from the property's Path and its source is the Model
                // current at this moment. A Model set later is not followed by this binding.
                var binding = new Binding(property.Path)
                {
                    Mode = BindingMode.TwoWay,
                    Source = Model
                };
                button.SetBinding(ToggleButton.IsCheckedProperty, binding);
            }
        }
    }
}
