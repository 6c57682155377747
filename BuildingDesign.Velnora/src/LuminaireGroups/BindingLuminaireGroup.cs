using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	/// <summary>
	/// A custom luminaire group whose luminaires are bound by symmetries: moving one moves the
	/// luminaires bound to it.
	/// </summary>
	public class BindingLuminaireGroup : CustomLuminaireGroup, IBindingNode
	{
		private NotifyChangeList<BindingType> _bindingTypes = new NotifyChangeList<BindingType>();

		private BindingLuminaireGroup()
		{
		}

		public BindingLuminaireGroup(string name, ISceneNodeLayer layer)
			: base(name, layer)
		{
		}

		public IEnumerable<ISceneNode<Vector3>> BindingNodes => Children;

		public NotifyChangeList<BindingType> BindingTypes => _bindingTypes;

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(_bindingTypes, nameof(BindingTypes));
		}

		public new class Activator : CustomLuminaireGroup.Activator
		{
			public override object CreateObject(IDeserializationData data) => new BindingLuminaireGroup();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				(item as BindingLuminaireGroup)._bindingTypes = data.GetPropertyValue(nameof(BindingTypes), new NotifyChangeList<BindingType>());
			}
		}
	}

	/// <summary>
	/// A luminaire of a grid group, as older files store it.
	/// </summary>
	public class GridLuminaireGroupItem : GroupNode<Vector3>
	{
		public new class Activator : GroupNode<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GridLuminaireGroupItem();
		}
	}

	/// <summary>
	/// A luminaire of a custom group, as older files store it.
	/// </summary>
	public class CustomLuminaireGroupItem : GroupNode<Vector3>
	{
		public new class Activator : GroupNode<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new CustomLuminaireGroupItem();
		}
	}
}
