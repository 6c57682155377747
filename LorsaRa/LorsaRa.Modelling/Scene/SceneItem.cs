using System;
using System.Collections.Generic;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// An item of a scene with a name.
	/// </summary>
	public interface ISceneItem
	{
		string Name { get; }

		/// <summary>
		/// Data of the program attached to the item.
		/// </summary>
		object Tag { get; }
	}

	/// <summary>
	/// An item of a scene: dynamic properties with a name and a description.
	/// </summary>
	public abstract class SceneItem : DynamicProperties, ISceneItem
	{
		public static readonly IProperty NameProperty;
		public static readonly IProperty DescriptionProperty;

		string _name;
		string _description;
		object _tag;

		static SceneItem()
		{
			NameProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneItem>(nameof(Name), true, false, new ResourceValue<string>("Name"));
			DescriptionProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SceneItem>(nameof(Description), true, false, new ResourceValue<string>("Description"));
		}

		public string Name
		{
			get => _name;
			set => SetValue(nameof(Name), value != _name, value, ref _name);
		}

		public string Description
		{
			get => _description;
			set => SetValue(nameof(Description), value != _description, value, ref _description);
		}

		public object Tag
		{
			get => _tag;
			set => SetValue(nameof(Tag), !Equals(value, _tag), value, ref _tag);
		}

		public override IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				yield return NameProperty;
				yield return DescriptionProperty;
				foreach (var property in base.AvailableProperties)
				{
					yield return property;
				}
			}
		}

		/// <summary>
		/// Sets the name without notifying the change.
		/// </summary>
		protected void SetNameFast(string name)
		{
			_name = name;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			if (_name != null)
			{
				data.Add(_name, nameof(Name));
			}
			if (_description != null)
			{
				data.Add(_description, nameof(Description));
			}
			// Only a tag that can be written is kept; a tag of the running program is not.
			if (_tag is string || _tag is ISerializable || (_tag != null && (_tag.GetType().IsPrimitive || _tag.GetType().IsEnum || _tag is Guid)))
			{
				data.Add(_tag, nameof(Tag));
			}
		}

		public new abstract class Activator : DynamicProperties.Activator
		{
			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var sceneItem = (SceneItem)item;
				sceneItem._name = data.GetPropertyValue<string>(nameof(Name));
				sceneItem._description = data.GetPropertyValue<string>(nameof(Description));
				sceneItem._tag = data.GetPropertyValue<object>(nameof(Tag));
			}
		}
	}
}
