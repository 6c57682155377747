using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Connections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace LorsaRa.Products.Specifications
{
	/// <summary>
	/// Makes an appearance of a product from its specification (a model, a symbol).
	/// </summary>
	public interface IProductAppearanceFactory
	{
		IAppearance CreateAppearance(Product product);
	}

	/// <summary>
	/// The technical data of a specification, edited and saved with it.
	/// </summary>
	public abstract class Data : NotifyPropertyChange, ISerializable, IHaveAvailableProperties
	{
		public virtual IEnumerable<IProperty> AvailableProperties => Enumerable.Empty<IProperty>();

		public virtual void Serialize(ISerializationData data)
		{
		}

		public abstract class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public abstract object CreateObject(IDeserializationData data);

			public virtual void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The outline of a component: its size in m.
	/// </summary>
	public class ShapeDescription : NotifyPropertyChange
	{
		private double _width;
		private double _height;
		private double _depth;

		public double Width
		{
			get { return _width; }
			set { SetValue(nameof(Width), _width != value, value, ref _width); }
		}

		public double Height
		{
			get { return _height; }
			set { SetValue(nameof(Height), _height != value, value, ref _height); }
		}

		public double Depth
		{
			get { return _depth; }
			set { SetValue(nameof(Depth), _depth != value, value, ref _depth); }
		}
	}

	/// <summary>
	/// The description of a connection port: its place and direction on the component.
	/// </summary>
	public class PortData : NotifyPropertyChange
	{
		private LorsaRa.Math.LinearAlgebra.Vector3 _position;
		private LorsaRa.Math.LinearAlgebra.Vector3 _direction;

		public LorsaRa.Math.LinearAlgebra.Vector3 Position
		{
			get { return _position; }
			set { SetValue(nameof(Position), !_position.Equals(value), value, ref _position); }
		}

		public LorsaRa.Math.LinearAlgebra.Vector3 Direction
		{
			get { return _direction; }
			set { SetValue(nameof(Direction), !_direction.Equals(value), value, ref _direction); }
		}
	}

	/// <summary>
	/// What a product is technically (an actuator, a luminaire...): its data, and how it sets its
	/// owner product up (size, appearances).
	/// </summary>
	public abstract class Specification : NotifyPropertyChange
	{
		private Data _data;
		private Product _owner;

		public abstract string Name { get; }

		public Data Data
		{
			get { return _data; }
			set
			{
				if (SetValue(nameof(Data), _data != value, value, ref _data, true))
				{
					SetToOwner(true);
				}
			}
		}

		public Product Owner
		{
			get { return _owner; }
			set
			{
				if (SetValue(nameof(Owner), _owner != value, value, ref _owner))
				{
					SetToOwner(true);
				}
			}
		}

		protected virtual IEnumerable<IProductAppearanceFactory> AppearanceFactories => Enumerable.Empty<IProductAppearanceFactory>();

		/// <summary>
		/// Sets the owner up from the data; with <paramref name="updateAppearances"/> its
		/// appearances are made anew by <see cref="AppearanceFactories"/>. False when there is no owner.
		/// </summary>
		protected virtual bool SetToOwner(bool updateAppearances)
		{
			if (_owner == null)
			{
				return false;
			}
			if (updateAppearances)
			{
				var appearances = AppearanceFactories.Select(f => f.CreateAppearance(_owner)).Where(a => a != null).ToArray();
				if (appearances.Length > 0)
				{
					_owner.Appearances.Clear();
					_owner.Appearances.AddRange(appearances);
				}
			}
			return true;
		}

		protected override void OnSubChanged(object sender, EventArgs e, object data)
		{
			base.OnSubChanged(sender, e, data);
			if (sender == _data)
			{
				SetToOwner(false);
			}
		}

		protected override object DoClone(object context)
		{
			var clone = (Specification)base.DoClone(context);
			clone._owner = null;
			clone._data = _data.CloneOrDefault();
			clone.RegisterSubChange(true, clone._data, nameof(Data));
			return clone;
		}
	}

	/// <summary>
	/// A specification whose ports (one for each of <see cref="PortContexts"/>) are set up from its
	/// data.
	/// </summary>
	public abstract class SpecificationWithOwnPorts : Specification
	{
		protected virtual IEnumerable<MultiCultureContext<Guid>> PortContexts => Enumerable.Empty<MultiCultureContext<Guid>>();

		/// <summary>
		/// Sets the ports up, in the order of <see cref="PortContexts"/>; <paramref name="ownerPorts"/>
		/// tells that they are the ports of the owner product.
		/// </summary>
		protected abstract void SetupPorts(IConnectionPort[] ports, bool ownerPorts);
	}

	public static class Helper
	{
		public static void SetWidth(this Product product, double width) => product.SetValue(LorsaRa.Products.Helper.WidthProperty, width);

		public static void SetHeight(this Product product, double height) => product.SetValue(LorsaRa.Products.Helper.HeightProperty, height);

		public static void SetDepth(this Product product, double depth) => product.SetValue(LorsaRa.Products.Helper.DepthProperty, depth);
	}
}
