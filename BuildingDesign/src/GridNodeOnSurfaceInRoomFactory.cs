/*
 * Keeps a grid-node-on-surface factory bound to a Room, with its SurfaceNode tied to one of that
 * room's children. Setting Parent to a room sets Room. A Room change moves the Exploded
 * subscription from the old room to the new one and re-resolves SurfaceNode, and each Exploded
 * event re-resolves it too. The surface node's semantic, exploded index and name are cached
 * whenever SurfaceNode changes or the object is activated, and re-resolution looks for a child
 * matching those cached keys.
 */
using System;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.Project;
using BuildingDesign.Room;
using BuildingDesign.Properties;
using LorsaRa.Modelling.Scene.Nodes;
namespace BuildingDesign
{
	public class GridNodeOnSurfaceInRoomFactory : GridNodeOnSurfaceFactory
	{
		public static readonly IProperty RoomProperty;
		private Room.Room _room;
		private string _surfaceNodeSemantic;
		private string _surfaceNodeName;
		private int _surfaceNodeExplodedNodeIndex;
		public Room.Room Room
		{
			get => _room;
			private set => SetValue(nameof(Room), value != _room, value, ref _room);
		}
		static GridNodeOnSurfaceInRoomFactory()
		{
			// Registers Room as a property and gives it the display name Resources.Room.
			var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceInRoomFactory>(nameof(Room));
			RoomProperty = property;
			LorsaRa.Common.Metadata.Name[property.Metadata] = Resources.Room;
		}

		public GridNodeOnSurfaceInRoomFactory()
			: base(Vector3.E1, Vector3.E3Negated)
		{
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.Add(Room, "Room", SerializationType.Reference);
		}

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			if (Room != null)
			{
				// The Activator sets the field directly, so no change event fires then and the
				// Exploded handler has to be attached here.
				Room.Exploded += OnRoomExploded;
			}
			CacheSurfaceNodeData();
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == "Room")
			{
				if (newValue is Room.Room room)
				{
					room.Exploded += OnRoomExploded;
				}
				if (oldValue is Room.Room room2)
				{
					room2.Exploded -= OnRoomExploded;
				}
				UpdateSurfaceNode();
			}
			else if (propertyName == "Parent")
			{
				// Any parent that is not a Room clears Room, which in turn clears SurfaceNode.
				if (newValue is Room.Room room3)
				{
					Room = room3;
				}
				else
				{
					Room = null;
				}
			}
			else if (propertyName == "SurfaceNode")
			{
				CacheSurfaceNodeData();
			}
		}

		protected override object DoClone(object context)
		{
			var clone = base.DoClone(context) as GridNodeOnSurfaceInRoomFactory;
			// Cleared through the field, so no change event fires and the clone holds no Exploded
			// subscription; it gets a Room once its Parent is set.
			clone._room = null;
			return clone;
		}

		protected override bool ShouldRecomputeOnSurfaceNodeChange()
		{
			if (base.ShouldRecomputeOnSurfaceNodeChange())
			{
				return Room?.Parent != null;
			}
			return false;
		}

		private void UpdateSurfaceNode()
		{
			using (BuildingDesignInitialization.SuppressCurrentActionStack())
			{
				if (Room.IsNull())
				{
					SurfaceNode = null;
					return;
				}
				// A surface node that already lies below this room is kept as it is.
				if (SurfaceNode != null &&
				    SurfaceNode.FindParent((IParent<ISceneNode<Vector3>> p) => p == Room) != null)
				{
					return;
				}
				// Lookup by exploded index and semantic comes first; a child with matching name
				// and semantic is the fallback when that finds nothing.
				if (_surfaceNodeExplodedNodeIndex >= 0)
				{
					SurfaceNode = Room.Children.FirstOrDefault((n) =>
						Helper.ExplodedNodeIndex(n) == _surfaceNodeExplodedNodeIndex &&
						n.Semantic() == _surfaceNodeSemantic) as IGeometryNode<Vector3>;
				}
				else
				{
					SurfaceNode = null;
				}
				if (SurfaceNode == null && !string.IsNullOrEmpty(_surfaceNodeName))
				{
					SurfaceNode =
						Room.Children.FirstOrDefault((n) => n.Name == _surfaceNodeName && n.Semantic() == _surfaceNodeSemantic) as
							IGeometryNode<Vector3>;
				}
			}
		}

		private void OnRoomExploded(object sender, EventArgs e)
		{
			UpdateSurfaceNode();
		}

		private void CacheSurfaceNodeData()
		{
			// With no surface node the earlier keys stay in place, so a later re-resolution can
			// still find the old match.
			if (SurfaceNode != null)
			{
				_surfaceNodeSemantic = SurfaceNode.Semantic();
				_surfaceNodeExplodedNodeIndex = Helper.ExplodedNodeIndex(SurfaceNode);
				_surfaceNodeName = SurfaceNode.Name;
			}
		}

		public new class Activator : GridNodeOnSurfaceFactory.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				return new GridNodeOnSurfaceInRoomFactory();
			}

			public override void FillProperties(IDeserializationData data, object item)
			{
				base.FillProperties(data, item);
				(item as GridNodeOnSurfaceInRoomFactory)._room = data.GetPropertyValue("Room", (Room.Room)null);
			}
		}
	}
}
