/*
 * View model that lets the user choose which kind of observed value an evaluated points group
 * uses, and edit that value's settings. Its model starts as the group's current observed value.
 * Each time the model changes, UpdateFromModel rebuilds the list of compatible factories, selects
 * the factory whose name matches the model's Id, and collects the model's settings properties.
 * Picking a different factory creates a new value from it, copies shared material properties
 * across from the old value, and makes the new value the model. When a current project exists,
 * this swap runs inside an undo transaction.
 */
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Properties;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Project;
using System.Windows;

namespace BuildingDesign
{
    public class EvaluatedPointValueSelector : SimpleViewModelBase<IEvaluatedPointValue>
    {
        #region Fields

        private IEvaluatedPointsGroup _evaluatedPointsGroup;

        private IList<IFactory> _availableFactories;

        private IProperty[] _settingsProperties;

        private IFactory _selectedFactory;

        #endregion

        #region Constructors

        public EvaluatedPointValueSelector(IEvaluatedPointsGroup group, bool canChangeObservedValue)
        : base(group.ObservedValue)
        {
            ValidationHelper.ValidateNonNullArgument(group, nameof(group));
            _evaluatedPointsGroup       = group;
            CanChangeObservedValue      = canChangeObservedValue;
            // Fills the factories, selection and settings for the initial model; later model
            // changes reach UpdateFromModel through DoOnPropertyChanged.
            UpdateFromModel();
            // Edit is enabled according to SettingsProperties, so commands are re-evaluated
            // whenever that list is replaced.
            RefreshCommandsOnPropertyChange(nameof(SettingsProperties));
            NavigationConfiguration.NavigationType = NavigationType.Modal;
        }

        #endregion

        #region Properties

        public IList<IFactory> AvailableFactories
        {
            get => _availableFactories;
            set => SetValue(nameof(AvailableFactories),
                            _availableFactories != value,
                            value,
                            ref _availableFactories);
        }

        public IFactory? SelectedFactory
        {
            get => _selectedFactory;
            set => SetValue(nameof(SelectedFactory),
                            _selectedFactory != value,
                            value,
                            ref _selectedFactory);
        }

        public IEvaluatedPointsGroup? EvaluatedPointsGroup => _evaluatedPointsGroup;

        public bool CanChangeObservedValue { get; }

        public IProperty[]? SettingsProperties
        {
            get => _settingsProperties;
            set => SetValue(nameof(SettingsProperties),
                            _settingsProperties != value,
                            value,
                            ref _settingsProperties);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Keeps every factory that produces an IEvaluatedPointValue, except
        /// EvaluatedPointValueFactory instances that report they are incompatible with the group.
        /// Factories of other types are kept unconditionally. The result is sorted by ascending
        /// Preference, so preferences 3, 1, 2 come out as 1, 2, 3.
        /// </summary>
        public static IFactory<IEvaluatedPointValue>[] GetCompatibleFactories(
            Project.Project                                        project,
              ISceneNode<Vector3>?          evaluatedPointsGroup)
        {
            var factories = project.FactoryProvider.Factories
                                   .OfType<IFactory<IEvaluatedPointValue>>()
                                   .ToList();
            factories.Remove(f => f is EvaluatedPointValueFactory &&
                                 !(f as EvaluatedPointValueFactory).IsCompatible(evaluatedPointsGroup as IEvaluatedPointsGroup));
            factories.Sort((a, b) => a.Preference.CompareTo(b.Preference));
            return factories.ToArray();
        }

        /// <summary>
        /// Walks up from the view host to the enclosing PropertiesControl. Returns null when there
        /// is no host or control, when the control shows something else, or when the node found is
        /// not a group.
        /// </summary>
        public static IEvaluatedPointsGroup? EnsureEvaluatedPointsGroup(ViewHost? viewHost)
        {
            var parentPropertiesControl = viewHost?.FindParent<PropertiesControl>();
            if (parentPropertiesControl is not null)
            {
                if (parentPropertiesControl.Value is ISceneNode<Vector3>)
                {
                    return parentPropertiesControl.Value as IEvaluatedPointsGroup;
                }
                else if (parentPropertiesControl.Value is NodeBasePageData)
                {
                    // On a node wizard page, the group is the node held by the page's parent data.
                    return (parentPropertiesControl.Value as NodeBasePageData).ParentData.Node as IEvaluatedPointsGroup;
                }
            }
            return null;
        }

        protected override void InitCommands()
        {
            Commands.Add(OnEdit, OnCanEdit, "Edit", Resources.Edit);
        }

        protected override void DoOnPropertyChanged(string propertyName, object? newValue = null, object? oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(Model))
            {
                UpdateFromModel();
            }
            else if (propertyName == nameof(SelectedFactory))
            {
                // Acts only when the chosen factory's name differs from the model's Id.
                // UpdateFromModel selects the factory by that same name, so its selection never
                // replaces the model again. A null model always counts as different.
                if (newValue is IFactory factory && !factory.Name.Equals(Model?.Id))
                {
                    var project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
                    if (project is not null)
                    {
                        // Naming the transaction after the ObservedValue property makes the swap
                        // undo as a single property change; with no current project, the swap
                        // happens without a transaction.
                        var actionName = ActionStack.FormatPropertyChangedActionName(EvaluatedPointsGroups.Helper.ObservedValueProperty.NameWithMetadata());
                        using (project.ActionStack.BeginTransaction(actionName))
                        {
                            SetModelAndCopyProperties(factory);
                        }
                    }
                    else
                    {
                        SetModelAndCopyProperties(factory);
                    }
                }
            }
        }

        /// <summary>
        /// Edit is available only when at least one settings property exists.
        /// </summary>
        private bool OnCanEdit() => !(SettingsProperties).IsNullOrEmpty();

        private void OnEdit()
        {
            if (EvaluatedPointsGroup is null)
            {
                return;
            }

            // The group travels as the Tag so the hosted properties view can reach it alongside
            // the model.
            var viewModel = new ObjectPropertiesViewModel()
            {
                Properties = SettingsProperties,
                Model      = Model,
                Tag        = EvaluatedPointsGroup
            };
            NavigationService.Current.NavigateTo(viewModel, hosted: true);
        }

        private void UpdateFromModel()
        {
            IEvaluatedPointValue? model = Model;
            // Without a model or group, the previous factories, selection and settings are left
            // unchanged.
            if (model is null || EvaluatedPointsGroup is null)
            {
                return;
            }

            var project = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetCurrentProject() as Project.Project;
            if (project is not null && EvaluatedPointsGroup is not null)
            {
                AvailableFactories = GetCompatibleFactories(project, EvaluatedPointsGroup);
                // SelectedFactory becomes null when no factory name matches the model's Id.
                SelectedFactory    = AvailableFactories.FirstOrDefault(i => i.Name.Equals(model.Id));
            }

            // Settings are the model's properties whose group text equals the settings group
            // label; this runs even when there is no current project.
            SettingsProperties = model.AvailableProperties
                                      .Where(p => string.Equals(p.GetGroupText(), Resources.Group_Settings))
                                      .ToArray();
        }

        private void SetModelAndCopyProperties(IFactory factory)
        {
            // If the factory does not produce an IEvaluatedPointValue, model is null, no
            // properties are copied, and the model becomes null.
            var model    = factory.CreateObject() as IEvaluatedPointValue;
            var material = model?.Material;
            var oldMaterial = Model?.Material;
            if (oldMaterial is not null && material is not null)
            {
                foreach (var property in oldMaterial.Properties)
                {
                    // Old values are carried over only for properties the new material also
                    // contains, plus the font ratio property, which is copied either way.
                    if (material.Contains(property) || property == Helper.EvaluatedPointsFontRatioProperty)
                    {
                        // Update properties
                        material.SetValueFast(property, oldMaterial.GetValue(property, true));
                    }
                }
            }
            // Assigning Model leads DoOnPropertyChanged to call UpdateFromModel, which refreshes
            // the factories, selection and settings for the new value.
            Model = model;
        }

        #endregion
    }
}
