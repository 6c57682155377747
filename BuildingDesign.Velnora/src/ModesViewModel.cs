using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Project;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The table of the computation modes of luminaires: a row a luminaire or luminaire group
	/// (<see cref="SelectedLuminaires"/>, or all luminaire groups of the project), a column its
	/// name and a column a computation mode with the luminaire's value in it (% of its flux; 0 is
	/// switched off).
	/// </summary>
	public class ModesViewModel : PageViewModelBase<IList<ISceneNode<Vector3>>>
	{
		private readonly ObservableCollection<IProperty> _itemsProperties = new();

		public ModesViewModel()
		{
			Header = BuildingDesign.Properties.Resources.ComputationModes;
		}

		/// <summary>
		/// The luminaires and luminaire groups shown; null shows all luminaire groups of the
		/// project.
		/// </summary>
		public ISceneNode<Vector3>[] SelectedLuminaires { get; set; }

		public IList<ISceneNode<Vector3>> Items => Model;

		public ObservableCollection<IProperty> ItemsProperties => _itemsProperties;

		public override void Clear()
		{
			base.Clear();
			Model = null;
		}

		protected override object GetRegenerationData()
		{
			return Tuple.Create(ProjectViewModel?.Model, SelectedLuminaires);
		}

		protected override object DoRegenerate(object inputData)
		{
			var data = (Tuple<BuildingDesign.Project.Project, ISceneNode<Vector3>[]>)inputData;
			var project = data.Item1;
			IList<ISceneNode<Vector3>> items = data.Item2;
			if (items == null)
			{
				var scene = project?.Scene();
				items = scene == null ? new List<ISceneNode<Vector3>>() : scene.FindSemanticPath("LuminaireGroup").Where(g => g.IsEnabledInStructure).ToList();
			}
			var modes = project?.ComputationModes();
			return Tuple.Create(items, modes == null ? new Mode[0] : modes.ToArray());
		}

		protected override void ProcessRegenerationResult(object result)
		{
			var data = (Tuple<IList<ISceneNode<Vector3>>, Mode[]>)result;
			_itemsProperties.Clear();
			_itemsProperties.Add(SceneItem.NameProperty);
			foreach (var mode in data.Item2)
			{
				_itemsProperties.Add(CreateModeStateProperty(mode));
			}
			Model = data.Item1;
		}

		protected virtual ModeStateProperty CreateModeStateProperty(Mode mode)
		{
			return new ModeStateProperty(mode, false);
		}

		/// <summary>
		/// The value of a luminaire or luminaire group in a computation mode, in %: the luminaire's
		/// own value, or else its group's.
		/// </summary>
		public class ModeStateProperty : Property
		{
			private readonly bool _isReadOnly;

			public ModeStateProperty(Mode mode, bool isReadOnly)
				: base("Mode_" + mode.Id, null, typeof(ISceneNode<Vector3>), new MetadataCollection())
			{
				Mode = mode;
				_isReadOnly = isReadOnly;
				LorsaRa.Common.Metadata.Name[Metadata] = mode.Name.Current;
			}

			public Mode Mode { get; }

			protected override bool GetIsReadOnly(object owner) => _isReadOnly;

			protected override Type GetValueType(object owner) => typeof(double);

			protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
			{
				if (owner is not ISceneNode<Vector3> node)
				{
					if (throwExceptionIfNotFound)
					{
						throw new InvalidOperationException($"{owner?.GetType()} has no property {Name}.");
					}
					value = null;
					return false;
				}
				if (!Mode.HasValue(node) && node.Semantic() != "LuminaireGroup" && node.FindSemanticParent("LuminaireGroup") is ISceneNode<Vector3> group)
				{
					value = Mode.GetValue(group, true);
				}
				else
				{
					value = Mode.GetValue(node, true);
				}
				return true;
			}

			protected override void SetValue(object owner, object value)
			{
				Mode.SetValue((ISceneNode<Vector3>)owner, Convert.ToDouble(value));
			}
		}
	}
}
