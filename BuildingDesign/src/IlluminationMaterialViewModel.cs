/*
 * Edits a lighting material through a colour and two up/down editors for transparency and
 * luminescence, and builds a new IlluminationMaterial whenever one of them changes. Each editor's
 * handler clamps its value to 0–1 and stores it in Transparency or Luminescence.
 * DoOnPropertyChanged then balances these against reflectance, replaces Model inside an
 * action-stack transaction and may copy the result to the selected scene nodes. Replacing Model
 * runs SetFromMaterial, which writes the material back into the properties and editors with
 * _skipPropertyChange set, so no second material is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Events;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.UI.WPF;

namespace BuildingDesign
{
	public class IlluminationMaterialViewModel : SimpleViewModelBase<IlluminationMaterial>
	{
		/// <summary>
		/// Starts as true; Setup clears it when the owner's nodes include walls or openings, or
		/// when the owner is a DynamicPropertiesPageData.
		/// </summary>
		private bool _transparencyEditorVisibile;

		/// <summary>
		/// While this is true, DoOnPropertyChanged returns at once, so this class's own writes to
		/// its properties or Model don't start another rebuild.
		/// </summary>
		private bool _skipPropertyChange;

		private double _transparency;

		private double _reflectance;

		private double _luminescence;

		private IColor _color;

		private ColorScRGB _reflectionColor;

		public IlluminationMaterialViewModel()
		{
			_transparencyEditorVisibile = true;
			// Both editors step by 0.05 and show two decimals. They reach this class only through
			// the handlers hooked here, which Clear unhooks.
			TransparencyViewModel = new UpDownDoubleViewModel();
			((UpDownViewModel<double>) TransparencyViewModel).Step = 0.05;
			((UpDownViewModel<double>) TransparencyViewModel).StringFormat = "F2";
			((NotifyPropertyChange) TransparencyViewModel).PropertyChanged += TransparencyViewModelPropertyChanged;
			LuminescenceViewModel = new UpDownDoubleViewModel();
			((UpDownViewModel<double>) LuminescenceViewModel).Step = 0.05;
			((UpDownViewModel<double>) LuminescenceViewModel).StringFormat = "F2";
			((NotifyPropertyChange) LuminescenceViewModel).PropertyChanged += OnLuminescenceViewModelPropertyChanged;
			SetValueToAllSelectedNodes = false;
			base.NavigationConfiguration.NavigationType = NavigationType.Document;
		}

		public UpDownDoubleViewModel TransparencyViewModel { get; private set; }

		public UpDownDoubleViewModel LuminescenceViewModel { get; private set; }

		public bool TransparencyEditorVisibile
		{
			get
			{
				return _transparencyEditorVisibile;
			}
			set
			{
				SetValue("TransparencyEditorVisibile", _transparencyEditorVisibile != value, value, ref _transparencyEditorVisibile);
			}
		}

		public double Reflectance
		{
			get
			{
				return _reflectance;
			}
			private set
			{
				SetValue("Reflectance", _reflectance != value, value, ref _reflectance);
			}
		}

		/// <summary>
		/// Setting Transparency or Luminescence directly bypasses the 0–1 clamp that the editor
		/// handlers apply.
		/// </summary>
		public double Transparency
		{
			get
			{
				return _transparency;
			}
			set
			{
				SetValue("Transparency", _transparency != value, value, ref _transparency);
			}
		}

		public double Luminescence
		{
			get
			{
				return _luminescence;
			}
			set
			{
				SetValue("Luminescence", _luminescence != value, value, ref _luminescence);
			}
		}

		public IColor Color
		{
			get
			{
				return _color;
			}
			set
			{
				SetValue("Color", _color != value, value, ref _color);
			}
		}

		public ColorScRGB ReflectionColor
		{
			get
			{
				return _reflectionColor;
			}
			private set
			{
				SetValue("ReflectionColor", !_reflectionColor.Equals(value), value, ref _reflectionColor);
			}
		}

		/// <summary>
		/// When this ends with the opening frame material property name, copies go to opening
		/// frames instead of geometry materials.
		/// </summary>
		public string MaterialPropertyName { get; set; }

		public bool SetValueToAllSelectedNodes { get; set; }

		public object PropertyControlItem { get; set; }

		/// <summary>
		/// After this both editors are null, so SetFromMaterial, which reads their Model, must not
		/// run again.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			if (TransparencyViewModel != null)
			{
				((SimpleViewModelBase<double>) TransparencyViewModel).Clear();
				((NotifyPropertyChange) TransparencyViewModel).PropertyChanged -= TransparencyViewModelPropertyChanged;
				TransparencyViewModel = null;
			}
			if (LuminescenceViewModel != null)
			{
				((SimpleViewModelBase<double>) LuminescenceViewModel).Clear();
				((NotifyPropertyChange) LuminescenceViewModel).PropertyChanged -= OnLuminescenceViewModelPropertyChanged;
				LuminescenceViewModel = null;
			}
		}

		protected override void OnModelChanged(IlluminationMaterial newValue, IlluminationMaterial oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			IlluminationMaterial illuminationMaterial = newValue;
			if (illuminationMaterial == null)
			{
				return;
			}
			SetFromMaterial(illuminationMaterial);
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			// Without this guard, replacing Model below would come back in through SetFromMaterial
			// and the property setters.
			if (_skipPropertyChange)
			{
				return;
			}
			if (base.Model == null)
			{
				return;
			}
			IDisposable disposable;
			if (propertyName == "Transparency")
			{
				_skipPropertyChange = true;
				// The new material and any copies to selected nodes form one action. The
				// transaction closes in finally, and ?. allows it to be null.
				disposable = BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ActionStack.FormatPropertyChangedActionName(LorsaRa.Lighting.Properties.Resources.Transparency));
				try
				{
					// Opacity is 1 - transparency; luminescence is lowered in 0.05 steps until the
					// reflectance is no more than the opacity plus 0.0001, or it reaches zero.
					double transparency = (double)newValue;
					double opacity = 1.0 - transparency;
					double luminescence = Luminescence;
					// Ends once the reflectance falls within the bound or luminescence reaches
					// zero, whichever comes first.
					while (luminescence > 0.0 && IlluminationMaterial.ComputeReflectance(IlluminationMaterial.UpdateUsingLuminescence(luminescence, base.Model.Color).ToVector()) > opacity + 0.0001)
					{
						// With transparency 0.6 (opacity 0.4) and luminescence 0.5, the loop tries
						// 0.45, 0.40 and so on until reflectance is at most 0.4001. Math.Max turns
						// a step such as 0.03 − 0.05 into 0, which ends the loop.
						luminescence = Math.Max(0.0, luminescence - 0.05);
					}
					// Mode, colour, mesh parameters and wire setting come from the current model.
					// Assigning Model runs SetFromMaterial while the flag is still set.
					base.Model = new IlluminationMaterial(base.Model.Mode, base.Model.Color, base.Model.MeshParameters, luminescence, opacity, base.Model.Wire);
					SetToAllSelectedNodes(base.Model);
				}
				finally
				{
					disposable?.Dispose();
				}
				_skipPropertyChange = false;
			}
			else if (propertyName == "Luminescence")
			{
				_skipPropertyChange = true;
				disposable = BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ActionStack.FormatPropertyChangedActionName(LorsaRa.Lighting.Properties.Resources.Brightness));
				try
				{
					// Unlike the transparency branch, this one reads the Color property, using
					// black when it is null, and lowers transparency instead of luminescence.
					IColor color = Color ?? Colors.Black;
					double transparency = Transparency;
					double reflectance = IlluminationMaterial.ComputeReflectance(IlluminationMaterial.UpdateUsingLuminescence(Luminescence, color.ToScRGB()).ToVector());
					// Keeps opacity at least as high as the reflectance: reflectance 0.7 with
					// transparency 0.5 gives transparency 0.3 and opacity 0.7.
					if (transparency > 1.0 - reflectance)
					{
						transparency = 1.0 - reflectance;
					}
					double opacity = 1.0 - transparency;
					base.Model = new IlluminationMaterial(base.Model.Mode, base.Model.Color, base.Model.MeshParameters, Luminescence, opacity, base.Model.Wire);
					SetToAllSelectedNodes(base.Model);
				}
				finally
				{
					disposable?.Dispose();
				}
				_skipPropertyChange = false;
			}
			else
			{
				if (!(propertyName == "Color"))
				{
					return;
				}
				_skipPropertyChange = true;
				IColor color2 = newValue as IColor;
				if (color2 != null)
				{
					ColorScRGB colorScRGB = color2.ToScRGB();
					disposable = BuildingDesignInitialization.BeginTransactionOnCurrentActionStack(ActionStack.FormatPropertyChangedActionName(LorsaRa.Common.Properties.Resources.Color));
					try
					{
						double opacity = 1.0 - Transparency;
						// Luminescence becomes the HSL lightness of the new colour, capped so that
						// luminescence plus transparency is at most 1; lightness 0.8 with
						// transparency 0.3 gives 0.7.
						double luminescence = new ColorHSL(colorScRGB).L;
						if (luminescence + Transparency > 1.0)
						{
							luminescence = 1.0 - Transparency;
						}
						base.Model = new IlluminationMaterial(base.Model.Mode, colorScRGB, base.Model.MeshParameters, luminescence, opacity, base.Model.Wire);
						SetToAllSelectedNodes(base.Model);
					}
					finally
					{
						disposable?.Dispose();
					}
				}
				_skipPropertyChange = false;
			}
		}

		protected override void InitCommands()
		{
		}

		/// <summary>
		/// Saves the flag, forces it on and then restores the saved value, so a call from inside
		/// DoOnPropertyChanged leaves it on. Luminescence and Transparency are not set here; they
		/// follow through the editor handlers.
		/// </summary>
		private void SetFromMaterial(IlluminationMaterial material)
		{
			if (material == null)
			{
				return;
			}
			bool skipPropertyChange = _skipPropertyChange;
			_skipPropertyChange = true;
			Color = material.Color;
			Reflectance = material.Reflectance;
			ReflectionColor = material.ReflectanceSpectrum.ToColor();
			double l = new ColorHSL(material.ReflectanceSpectrum.ToColor()).L;
			// The 1e-6 tolerance leaves an editor alone when only rounding separates the two
			// values, which spares a change event through its handler.
			if (!DoubleHelper.Equal(l, LuminescenceViewModel.Model, 1E-06))
			{
				LuminescenceViewModel.Model = l;
			}
			double transparency = 1.0 - material.Opacity;
			if (!DoubleHelper.Equal(transparency, TransparencyViewModel.Model, 1E-06))
			{
				TransparencyViewModel.Model = transparency;
			}
			_skipPropertyChange = skipPropertyChange;
		}

		private void OnLuminescenceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Clamps to 0–1, so an editor value of 1.3 stores 1.
			if (e.PropertyName == "Model")
			{
				Luminescence = Math.Min(1.0, Math.Max(0.0, LuminescenceViewModel.Model));
			}
		}

		private void TransparencyViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Model")
			{
				Transparency = Math.Min(1.0, Math.Max(0.0, TransparencyViewModel.Model));
			}
		}

		/// <summary>
		/// Takes the property name (null for a null property) and sets the editor's visibility. A
		/// scene node, or the scene nodes of a MultiItemProxy, are checked for walls and openings;
		/// a DynamicPropertiesPageData hides the editor; any other owner leaves it unchanged.
		/// </summary>
		public void Setup(object materialOwner, IProperty property)
		{
			MaterialPropertyName = property?.Name;
			if (materialOwner is ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>)
			{
				ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> node = materialOwner as ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>;
				TransparencyEditorVisibile = GetTransparencyViewModelVisibility(new ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>[1] { node });
			}
			else if (materialOwner is MultiItemProxy)
			{
				IEnumerable<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> nodes = (materialOwner as MultiItemProxy).Items.OfType<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>>();
				TransparencyEditorVisibile = GetTransparencyViewModelVisibility(nodes);
			}
			else if (materialOwner is BuildingDesign.Room.Wizard.DynamicPropertiesPageData)
			{
				TransparencyEditorVisibile = false;
			}
		}

		/// <summary>
		/// Returns false for null or when any node's wall semantic is Wall or Opening, and true
		/// otherwise, including for an empty sequence.
		/// </summary>
		public static bool GetTransparencyViewModelVisibility(IEnumerable<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> nodes)
		{
			if (nodes == null)
			{
				return false;
			}
			foreach (ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> item in nodes)
			{
				string text = Project.Helper.CheckWallSemantic(Project.Helper.Semantic(item));
				if ((text == "Wall" || text == "Opening") ? true : false)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs only when SetValueToAllSelectedNodes is on, which the constructor leaves off, and
		/// when the current project view model is a Project.ProjectViewModel.
		/// </summary>
		private void SetToAllSelectedNodes(IlluminationMaterial material)
		{
			if (!SetValueToAllSelectedNodes)
			{
				return;
			}
			Project.ProjectViewModel projectViewModel = AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.CurrentProjectViewModel as Project.ProjectViewModel;
			if (projectViewModel == null)
			{
				return;
			}
			if (MaterialPropertyName != null && MaterialPropertyName.EndsWith(Opening.Helper.OpeningFrameMaterialProperty.Name))
			{
				SetFrameMaterialToOpeningNodes(material, projectViewModel.SceneManager.SelectedNodes);
			}
			else
			{
				SetMaterialToGeometryNodes(material, projectViewModel.SceneManager.SelectedNodes);
			}
		}

		/// <summary>
		/// Factory nodes are replaced by their templates. Only Opening nodes with a frame for which
		/// IsNoFrame is false receive the material.
		/// </summary>
		public static void SetFrameMaterialToOpeningNodes(IlluminationMaterial material, IList<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> selectedNodes)
		{
			for (int i = 0; i < selectedNodes.Count; i++)
			{
				ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = selectedNodes[i];
				SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> factory = sceneNode as SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>;
				if (factory != null)
				{
					sceneNode = factory.Template;
				}
				if (!(Project.Helper.Semantic(sceneNode) != "Opening"))
				{
					Opening.OpeningFrame openingFrame = sceneNode.Value<Opening.OpeningFrame>(Opening.Helper.OpeningFrameProperty);
					if (openingFrame != null && !openingFrame.IsNoFrame())
					{
						sceneNode.SetValue(Opening.Helper.OpeningFrameMaterialProperty, material);
					}
				}
			}
		}

		public static void SetMaterialToGeometryNodes(IlluminationMaterial material, IList<ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3>> selectedNodes)
		{
			foreach (ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> selectedNode in selectedNodes)
			{
				IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3> geometryNode = selectedNode as IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>;
				if (geometryNode == null)
				{
					SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3> factory = selectedNode as SceneNodeFactory<LorsaRa.Math.LinearAlgebra.Vector3>;
					if (factory != null)
					{
						geometryNode = factory.Template as IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>;
					}
				}
				// Changes only nodes that already hold an IlluminationMaterial different from this
				// one, and changes walls only when Opacity is exactly 1.0. Factories count through
				// their templates.
				if (geometryNode != null && geometryNode.Material != material && (material.Opacity == 1.0 || !(Project.Helper.CheckWallSemantic(Project.Helper.Semantic(geometryNode)) == "Wall")) && geometryNode.Material is IlluminationMaterial)
				{
					geometryNode.Material = material;
				}
			}
		}
	}
}
