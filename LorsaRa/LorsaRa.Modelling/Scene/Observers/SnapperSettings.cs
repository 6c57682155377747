using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;

namespace LorsaRa.Modelling.Scene
{
	/// <summary>
	/// The kinds of points the cursor snaps to.
	/// </summary>
	[Flags]
	public enum SnapPointType
	{
		None = 0,

		/// <summary>
		/// The corners of the geometries.
		/// </summary>
		Vertex = 1,

		/// <summary>
		/// The points of the edges of the geometries.
		/// </summary>
		Edge = 2,

		/// <summary>
		/// The snap points of the working plane.
		/// </summary>
		Point = 4,

		/// <summary>
		/// The lines of the working plane through the point confirmed last.
		/// </summary>
		LineOnWorkingPlane = 8,

		/// <summary>
		/// The handles the factories put on the points of the nodes.
		/// </summary>
		Data = 16,

		All = Vertex | Edge | Point | LineOnWorkingPlane | Data,
	}

	/// <summary>
	/// What the cursor is moved onto: the nodes under it, the working plane, and which nodes count.
	/// </summary>
	public class SnapperSettings<V> : DynamicProperties
		where V : struct
	{
		public static readonly IProperty SnapToSceneNodesProperty = Property(nameof(SnapToSceneNodes));
		public static readonly IProperty SnapToWorkingPlaneProperty = Property(nameof(SnapToWorkingPlane));
		public static readonly IProperty HitTestSceneNodesProperty = Property(nameof(HitTestSceneNodes));
		public static readonly IProperty SnapDistanceProperty = Property(nameof(SnapDistance));

		bool _snapToSceneNodes = true;
		bool _snapToWorkingPlane = true;
		bool _hitTestSceneNodes = true;
		double _snapDistance = 10;

		static IProperty Property(string name)
		{
			return LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<SnapperSettings<V>>(name, true, false, new ResourceValue<string>(name));
		}

		/// <summary>
		/// True to snap to the corners and edges of the nodes.
		/// </summary>
		public bool SnapToSceneNodes
		{
			get => _snapToSceneNodes;
			set => SetValue(nameof(SnapToSceneNodes), value != _snapToSceneNodes, value, ref _snapToSceneNodes);
		}

		/// <summary>
		/// True to snap to the points of the working plane.
		/// </summary>
		public bool SnapToWorkingPlane
		{
			get => _snapToWorkingPlane;
			set => SetValue(nameof(SnapToWorkingPlane), value != _snapToWorkingPlane, value, ref _snapToWorkingPlane);
		}

		/// <summary>
		/// True to put the cursor onto the surfaces of the nodes under it; false to keep it on the
		/// working plane.
		/// </summary>
		public bool HitTestSceneNodes
		{
			get => _hitTestSceneNodes;
			set => SetValue(nameof(HitTestSceneNodes), value != _hitTestSceneNodes, value, ref _hitTestSceneNodes);
		}

		/// <summary>
		/// How near (in the units of the viewport) a point must be to the cursor to take it.
		/// </summary>
		public double SnapDistance
		{
			get => _snapDistance;
			set => SetValue(nameof(SnapDistance), value != _snapDistance, value, ref _snapDistance);
		}

		/// <summary>
		/// The nodes the cursor ignores (the nodes being moved).
		/// </summary>
		public HashSet<ISceneNode<V>> IgnoredNodes { get; } = new HashSet<ISceneNode<V>>();

		/// <summary>
		/// Tells the nodes the cursor may be put on; null for all.
		/// </summary>
		public Predicate<ISceneNode<V>> HitTestPredicate { get; set; }

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[]
		{
			SnapToSceneNodesProperty, SnapToWorkingPlaneProperty, HitTestSceneNodesProperty, SnapDistanceProperty,
		});

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_snapToSceneNodes, nameof(SnapToSceneNodes));
			data.AddValueType(_snapToWorkingPlane, nameof(SnapToWorkingPlane));
			data.AddValueType(_hitTestSceneNodes, nameof(HitTestSceneNodes));
			data.AddValueType(_snapDistance, nameof(SnapDistance));
		}

		public new class Activator : DynamicProperties.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SnapperSettings<V>();

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				var settings = (SnapperSettings<V>)item;
				settings._snapToSceneNodes = data.GetPropertyValue(nameof(SnapToSceneNodes), true);
				settings._snapToWorkingPlane = data.GetPropertyValue(nameof(SnapToWorkingPlane), true);
				settings._hitTestSceneNodes = data.GetPropertyValue(nameof(HitTestSceneNodes), true);
				settings._snapDistance = data.GetPropertyValue(nameof(SnapDistance), 10.0);
			}
		}
	}
}

namespace LorsaRa.Modelling.Scene.D3
{
	/// <summary>
	/// The settings of the snapper of the space.
	/// </summary>
	public class SnapperSettings : SnapperSettings<Vector3>
	{
		public new class Activator : SnapperSettings<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new SnapperSettings();
		}
	}
}
