using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace LorsaRa.Modelling.Scene.Materials
{
	/// <summary>
	/// How the geometry of a node is drawn, and how it is meshed for drawing.
	/// </summary>
	public interface IMaterial<V> : ICloneable, INotifyPropertyChanged, ISerializable, IHaveAvailableProperties
	{
		IMeshParameters<V> MeshParameters { get; }
	}

	/// <summary>
	/// The base of the materials. A material is changed by making a changed copy of it, so that
	/// the nodes sharing it are not changed with it.
	/// </summary>
	public abstract class Material : NotifyPropertyChange, ISerializable, IHaveAvailableProperties
	{
		public virtual IEnumerable<IProperty> AvailableProperties => Enumerable.Empty<IProperty>();

		public abstract void Serialize(ISerializationData data);

		/// <summary>
		/// The values that make two materials of one type equal.
		/// </summary>
		protected abstract IEnumerable<object> Components { get; }

		public override bool Equals(object obj)
		{
			return ReferenceEquals(this, obj) || (obj is Material other && other.GetType() == GetType() && Components.SequenceEqual(other.Components));
		}

		public override int GetHashCode()
		{
			return Components.Aggregate(GetType().GetHashCode(), (hash, c) => hash * 31 + (c?.GetHashCode() ?? 0));
		}

		/// <summary>
		/// A copy of the material of the same type, changed by <paramref name="change"/>.
		/// </summary>
		protected T CloneWith<T>(Action<T> change)
			where T : Material
		{
			var clone = (T)Clone();
			change(clone);
			return clone;
		}

		public abstract class Activator : IObjectActivator
		{
			public virtual bool CanFillProperties => true;

			public abstract object CreateObject(IDeserializationData data);

			public virtual void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}
}
