/*
 * Keeps a named layer with a Guid identity, a visibility flag and a tag. Each setter goes through
 * SetValue, which is told whether the value differs. The layer is written to serialization data
 * and read back by its Activator, which makes an empty layer with the private constructor and then
 * sets the fields directly, raising no change notifications.
 */
using System;
using System.ComponentModel;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Common.XML;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// A layer of scene nodes: the nodes of a hidden layer are not visible in the structure.
	/// </summary>
	public interface ISceneNodeLayer : IId<Guid>, INotifyPropertyChanged, ICloneable, ISerializable, ISuppressChangeNotifications
	{
		string Name { get; set; }

		bool IsVisible { get; set; }

		/// <summary>
		/// Data of the program that made the layer, such as the document it comes from.
		/// </summary>
		object Tag { get; set; }
	}

	public class SceneNodeLayer : NotifyPropertyChange, ISceneNodeLayer
	{
		Guid _id;
		string _name;
		bool _isVisible = true;
		object _tag;

		/// <summary>
		/// Only the Activator uses this; FillProperties sets every field afterwards.
		/// </summary>
		SceneNodeLayer()
		{
		}

		public SceneNodeLayer(Guid id, string name, bool isVisible)
		{
			_id = id;
			_name = name;
			_isVisible = isVisible;
		}

		/// <summary>
		/// Makes a visible layer with a new Guid.
		/// </summary>
		public SceneNodeLayer(string name)
			: this(Guid.NewGuid(), name, true)
		{
		}

		public Guid Id => _id;

		public string Name
		{
			get => _name;
			set => SetValue(nameof(Name), value != _name, value, ref _name);
		}

		public bool IsVisible
		{
			get => _isVisible;
			set => SetValue(nameof(IsVisible), value != _isVisible, value, ref _isVisible);
		}

		public object Tag
		{
			get => _tag;
			// Equals rather than != compares boxed values by value, so setting an equal value does
			// not count as a change.
			set => SetValue(nameof(Tag), !Equals(value, _tag), value, ref _tag);
		}

		public override string ToString() => _name;

		public virtual void Serialize(ISerializationData data)
		{
			data.AddValueType(_id, nameof(Id));
			data.Add(_name, nameof(Name));
			data.AddValueType(_isVisible, nameof(IsVisible));
			// Only a string tag is written, so any other tag reads back as null.
			if (_tag is string)
			{
				data.Add(_tag, nameof(Tag));
			}
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public virtual object CreateObject(IDeserializationData data) => new SceneNodeLayer();

			public virtual void FillProperties(IDeserializationData data, object item)
			{
				var layer = (SceneNodeLayer)item;
				// A missing Id reads back as Guid.Empty, and a missing visibility as visible.
				layer._id = data.GetPropertyValue(nameof(Id), Guid.Empty);
				layer._name = data.GetPropertyValue<string>(nameof(Name));
				layer._isVisible = data.GetPropertyValue(nameof(IsVisible), true);
				layer._tag = data.GetPropertyValue<object>(nameof(Tag));
			}
		}
	}
}
