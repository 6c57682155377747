/*
 * Dialog control for editing the project's list of safe isolation distances for one area, with
 * add, remove and close commands. The constructor takes the list from the project and creates and
 * stores an empty one when none exists, so every edit lands in the project's own list.
 * SelectedDistance tracks the current row; it decides what Remove deletes and is moved after each
 * add or remove. DistancesProperties supplies the column set shared by all instances.
 */
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;
using System.Windows.Controls;
using System.Windows;
using LorsaRa.Common.Collections;
using System.Windows.Input;
using System.Windows.Threading;
using LorsaRa.Common.Qualities;
using System.Collections.ObjectModel;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.Common.WPF;
using System.Windows.Markup;
using LorsaRa.Common.Text;
using System;
using LorsaRa.UI.WPF;
using LorsaRa.Common;
using LorsaRa.UI.WPF.UserSettings;

namespace BuildingDesign.Evtatec
{
	public class SafeIsolationDistancesEditor : global::System.Windows.Controls.Control
	{
		///<summary> Die Property des <see cref="SelectedDistance"/> Felds </summary>
		public static readonly global::System.Windows.DependencyProperty SelectedDistanceProperty;
		
		private NotifyChangeList<SafeIsolationDistance> _safeIsolationDistances;
		private ISceneNode<Vector3> _area;
		/// <summary>
		/// Static and filled once, so every editor instance shares the same column set.
		/// </summary>
		private static ObservableCollection<IProperty> _distancesProperties;
		
		static SafeIsolationDistancesEditor() 
		{
			SafeIsolationDistancesEditor.SelectedDistanceProperty = DependencyProperty.Register("SelectedDistance", 
				typeof(SafeIsolationDistance), typeof(SafeIsolationDistancesEditor));
			// Lets a theme style keyed on this type supply the control's template.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(global::BuildingDesign.Evtatec.SafeIsolationDistancesEditor), 
				new FrameworkPropertyMetadata(typeof(global::BuildingDesign.Evtatec.SafeIsolationDistancesEditor)));
			// Column order: name, protection level, leakage count, leakage length, material and
			// the computed safe distance.
			_distancesProperties = new ObservableCollection<IProperty>();
			_distancesProperties.Add(NameDescription.NameProperty);
			_distancesProperties.Add(SafeIsolationDistance.ProtectionLevelProperty);
			_distancesProperties.Add(SafeIsolationDistance.LeakageCountProperty);
			_distancesProperties.Add(SafeIsolationDistance.LeakageLengthProperty);
			_distancesProperties.Add(SafeIsolationDistance.IsolationMaterialProperty);
			_distancesProperties.Add(SafeIsolationDistance.SafeDistanceProperty);
			// The last argument is the same string this editor uses as its control path.
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly.SetValue(NameDescription.NameProperty.Metadata, 
				true, null, "SafeIsolationDistancesEditor");
		}
		
		public SafeIsolationDistancesEditor(BuildingDesign.Project.Project project, ISceneNode<Vector3> currentArea) 
		{
			ValidationHelper.ValidateNonNullArgument(project, "project");
			ValidationHelper.ValidateNonNullArgument(currentArea, "currentArea");
			LorsaRa.UI.WPF.UserSettings.Helper.SetControlPath(this, "SafeIsolationDistancesEditor");
			this.CommandBindings.Add(new CommandBinding(LorsaRa.UI.WPF.CommandHelper.AddCommand, this.OnAdd));
			this.CommandBindings.Add(new CommandBinding(LorsaRa.UI.WPF.CommandHelper.RemoveCommand, this.OnRemove, this.OnCanRemove));
			this.CommandBindings.Add(new CommandBinding(LorsaRa.UI.WPF.CommandHelper.CloseCommand, this.OnClose));
			this._area = currentArea;
			// Taken by reference from the project, so adding and removing here changes project
			// data directly.
			this._safeIsolationDistances = project.Value<NotifyChangeList<SafeIsolationDistance>>(BuildingDesign.Evtatec.Helper.SafeIsolationDistancesProperty);
			if (TypeHelper.IsNull(_safeIsolationDistances))
			{
				_safeIsolationDistances = new NotifyChangeList<global::BuildingDesign.Evtatec.SafeIsolationDistance>();
				LorsaRa.Common.Collections.Helper.SetValue(project, BuildingDesign.Evtatec.Helper.SafeIsolationDistancesProperty, _safeIsolationDistances);
			}
		}

		public NotifyChangeList<SafeIsolationDistance> SafeIsolationDistances
		{
			get
			{
				return _safeIsolationDistances;
			}
		}

		public SafeIsolationDistance SelectedDistance
		{
			get
			{
				return (SafeIsolationDistance)this.GetValue(global::BuildingDesign.Evtatec.SafeIsolationDistancesEditor.SelectedDistanceProperty);
			}
			set
			{
				SetValue(global::BuildingDesign.Evtatec.SafeIsolationDistancesEditor.SelectedDistanceProperty, value);
			}
		}

		public static ObservableCollection<IProperty> DistancesProperties
		{
			get
			{
				return _distancesProperties;
			}
		}

		/// <summary>
		/// Removal is enabled only when a distance is selected and the list is not empty.
		/// </summary>
		private void OnCanRemove(System.Object sender, CanExecuteRoutedEventArgs e) 
		{
			e.CanExecute = (!TypeHelper.IsNull(SelectedDistance) && !this.SafeIsolationDistances.IsNullOrEmpty());
		}

		private void OnRemove(System.Object sender, ExecutedRoutedEventArgs e) 
		{
			// After removal the previous row is selected; removing the first row selects the new
			// first row, so removing index 0 of three selects the former second item. If the list
			// becomes empty, SelectedDistance keeps the removed object, and OnCanRemove then
			// disables Remove.
			var index = this.SafeIsolationDistances.IndexOf(this.SelectedDistance);
			this.SafeIsolationDistances.RemoveAt(index);
			if (index > 0)
			{
				SelectedDistance = SafeIsolationDistances[index - 1];
			}
			else if (SafeIsolationDistances.Count > 0)
			{
				SelectedDistance = SafeIsolationDistances[index];
			}
		}

		private void OnAdd(System.Object sender, ExecutedRoutedEventArgs e) 
		{
			// The new distance is bound to this editor's area and named with the resource text
			// plus the current count plus one, so the third item added to an empty list is
			// numbered 3.
			var safeIsolationDistance = new SafeIsolationDistance(_area);
			safeIsolationDistance.Name = $"{LorsaRa.Common.Properties.Resources.Distance} {_safeIsolationDistances.Count + 1}";
			this.SafeIsolationDistances.Add(safeIsolationDistance);
			this.SelectedDistance = safeIsolationDistance;
		}

		private void OnClose(System.Object sender, ExecutedRoutedEventArgs e) 
		{
			// Closes with true, while the specification editor closes with null.
			this.CloseParentWindow(true);
		}
	}
}
