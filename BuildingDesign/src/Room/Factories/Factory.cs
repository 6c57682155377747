/*
 * Shared base for the room factories, under the "Room" category. It owns the RoomHeight property,
 * its defaults and its persisted user setting. CreateNode asks the subclass for an extruded
 * geometry and its transformation, then wraps them in a Room with a general illumination material.
 * AddNodeToParent and CopyNodeProperties decide how a room enters the scene and what carries over
 * when a room node is replaced.
 */
using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign;
using BuildingDesign.Project;
using System.Windows.Media.Media3D;
using BuildingDesign.Node.Factories;
using LorsaRa.Common.UserSettings;

namespace BuildingDesign.Room.Factories
{
	public abstract class Factory : BuildingDesign.Node.Factories.Factory
	{
		public Factory(string name, string description = null)
			: base("Room", name, description)
		{
		}

        public static readonly IProperty RoomHeightProperty;

		public abstract bool MoveByOthers { get; }
		public override string UserSettingsId => "RoomFactory";

		static Factory()
		{
			var prop = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Factory>(nameof(RoomHeight), true, false);
			RoomHeightProperty = prop;
			LorsaRa.Common.Metadata.Name[prop.Metadata] = LorsaRa.Common.Properties.Resources.Height;
			LorsaRa.Common.Metadata.Group[prop.Metadata] = LorsaRa.Common.Properties.Resources.Height;
			LorsaRa.Common.Metadata.Quality[prop.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[prop.Metadata] = BuildingDesign.Helper.GreaterThanZeroValidationRule;
		}

		public override IEnumerable<IProperty> NodeProperties
		{
			get
			{
				yield return RoomHeightProperty;
			}
		}

        private double _roomHeight;
		public double RoomHeight
		{
			get { return _roomHeight; }
			set
			{
				// Values that are not greater than zero are rejected before SetValue runs.
				ValidationHelper.ValidateArgument(value, 0.0, ComparisonOperators.Greater, nameof(RoomHeight));
                bool valueChanged = value != _roomHeight;
				SetValue(nameof(RoomHeight), valueChanged, value, ref _roomHeight);
			}
		}

		public override void GetUserSettings(List<IUserSettings> userSettings)
		{
			base.GetUserSettings(userSettings);
			userSettings.Add(nameof(RoomHeight), _roomHeight);
		}

		/// <summary>
		/// The height falls back in three steps: the current field if it is non-zero, otherwise
		/// 2.8, and a stored RoomFactory user setting overrides both. A new factory with no stored
		/// setting gets 2.8. A stored value of 3.0 gives 3.0.
		/// </summary>
		public override void SetDefaultValues()
		{
			var height = _roomHeight != 0 ? _roomHeight : 2.8;
			var userSettings = AppInitialization<BuildingDesignInitialization>.Instance.TryGetUserSettings(UserSettingsId);

			if (userSettings != null)
			{
				var heightSettings = userSettings.GetSettings<ValueUserSettings<double>>(nameof(RoomHeight));

				if (heightSettings != null)
				{
					height = heightSettings.Value;
				}
			}
			_roomHeight = height;
		}
		
		protected abstract ExtrudedGeometryVector CreateRoomGeometry(out ITransformation<Vector3, double> roomTransformation);

        /// <summary>
        /// After the room data is copied, child materials are matched by index. A material is
        /// copied only where both rooms have a geometry node at the same position. Extra children
        /// on either side are left alone.
        /// </summary>
        public override void CopyNodeProperties(ISceneNode<Vector3> oldNode, ISceneNode<Vector3> newNode)
        {
            Room newRoom = newNode as Room;
            Room oldRoom = oldNode as Room;
            newRoom.Name = oldRoom.Name;
            newRoom.Description = oldRoom.Description;

            oldRoom.CopyTo(newRoom);

            if (oldRoom.HasChildren && newRoom.HasChildren)
            {
                for (int i = 0; i <= oldRoom.Children.Count - 1; i++)
                {
                    IGeometryNode<Vector3> oldGeometryNode = oldRoom.Children[i] as IGeometryNode<Vector3>;

                    if (oldGeometryNode != null && i <= newRoom.Children.Count - 1)
                    {
                        IGeometryNode<Vector3> newGeometryNode = newRoom.Children[i] as IGeometryNode<Vector3>;

                        if (newGeometryNode != null)
                        {
                            newGeometryNode.Material = oldGeometryNode.Material;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rooms that are moved by others are inserted through AddAndMoveByOthers. That call uses
        /// the initial wall thickness and the x direction.
        /// </summary>
        public override void AddNodeToParent(ISceneNode<Vector3> nodeParent, ISceneNode<Vector3> sceneNode, int index = -1)
		{
			if (MoveByOthers)
			{
                sceneNode.AddAndMoveByOthers(nodeParent, nodeParent, BuildingDesign.Helper.InitialWallThickness, Vector3.E1, index, nameof(Room));
			}
			else
			{
                base.AddNodeToParent(nodeParent, sceneNode, index);
			}
		}

        /// <summary>
        /// A null geometry from the subclass means invalid input, so no node is created.
        /// </summary>
        protected override ISceneNode<Vector3> CreateNode()
		{
			ITransformation<Vector3, double> roomTransformation;
            ExtrudedGeometryVector geometry = CreateRoomGeometry(out roomTransformation);

			if (geometry == null)
			{
				return null;
			}

			var mat = BuildingDesign.Project.Helper.CreateGeneralObjectIlluminationMaterial();
			return new Room(geometry, mat) { Transformation = roomTransformation };
		}
	}
}
