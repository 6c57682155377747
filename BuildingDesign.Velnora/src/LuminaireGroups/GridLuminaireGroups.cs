/*
 * Defines three luminaire grid groups (in a room, on a surface, or free) that share the same
 * luminaire handling. The luminaire is the Tag of the group's template node. Setting it rebuilds
 * that template from the luminaire's model factory, or clears it on null. Each group also supplies
 * the heights and rotations of its child luminaires for the UGR table, returning null for both
 * when it has no children. After activation, each group registers for sub-changes of its
 * luminaire. Initialize sets the luminaire group semantic and the layer with change notifications
 * suppressed.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Products.Electrical;
using BuildingDesign.Project;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	/// <summary>
	/// A grid of luminaires laid out over the floor (or another surface) of a room.
	/// </summary>
	public class GridLuminaireGroupInRoom : GridNodeOnSurfaceInRoomFactory, ILuminaireGroup, IUGRTableValueDataProvider
	{
		public Luminaire Luminaire
		{
			// A missing template, or a template whose Tag is not a Luminaire, reads as no
			// luminaire.
			get => Template?.Tag as Luminaire;
			// The change test compares against the getter's current value by reference, so
			// assigning the luminaire already set does nothing and the template is not rebuilt.
			set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
			{
				if (v is null)
					Template = null;
				else
					SetLuminaireNodeAsTemplateValue(this, v);
			});
		}

		/// <summary>
		/// Adds the luminaire property to those the base grid offers.
		/// </summary>
		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new IProperty[] { Helper.LuminaireProperty });

		/// <summary>
		/// Makes the 3D model of <paramref name="luminaire"/> and sets it as the template of the
		/// group, so that the group's luminaires are copies of it.
		/// </summary>
		public static void SetLuminaireNodeAsTemplateValue(ILuminaireGroup group, Luminaire luminaire)
		{
			// The template is built by the model factory chosen for this luminaire and placed in
			// the group's layer, which is null for groups created without one.
			group.Template = Helper.GetLuminaireModelFactory(luminaire).CreateLuminaireNode(group.Layer, luminaire);
		}

		public static GridLuminaireGroupInRoom CreateInitialized(ISceneNodeLayer layer)
		{
			var group = new GridLuminaireGroupInRoom();
			Initialize(group, layer);
			return group;
		}

		internal static void Initialize(SceneNode<Vector3> group, ISceneNodeLayer layer)
		{
			using (group.SuppressChangeNotifications())
			{
				group.SetSemantic(Helper.LuminaireGroupSemantic);
				group.Layer = layer;
			}
		}

		/// <summary>
		/// The illuminance the grid is laid out for.
		/// </summary>
		public void SetRequiredIlluminance(double value) => this.SetValueFast((LorsaRa.Common.Collections.DynamicProperty)Helper.RequiredIlluminanceProperty, value);

		/// <summary>
		/// Returns null rather than an empty array for a group without luminaires, so callers must
		/// handle null.
		/// </summary>
		public double[] GetLuminairesHeights() => Children.Count == 0 ? null : BuildingDesign.Helper.X2Offsets(Children);

		public (double x, double y, double z)[] GetLuminairesRotations() => Children.Count == 0 ? null : BuildingDesign.Helper.Rotations(Children);

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			// Registered after the base activation, using the luminaire as read from the template
			// at that point.
			RegisterSubChange(true, Luminaire, nameof(Luminaire));
		}

		public new class Activator : GridNodeOnSurfaceInRoomFactory.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GridLuminaireGroupInRoom();
		}
	}

	/// <summary>
	/// A grid of luminaires laid out over any surface node.
	/// </summary>
	public class GridLuminaireGroupOnSurface : GridNodeOnSurfaceFactory, ILuminaireGroup, IUGRTableValueDataProvider
	{
		/// <summary>
		/// Private, so instances come only from CreateInitialized or the Activator.
		/// </summary>
		private GridLuminaireGroupOnSurface()
		{
		}

		public Luminaire Luminaire
		{
			get => Template?.Tag as Luminaire;
			set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
			{
				if (v is null)
					Template = null;
				else
					GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
			});
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new IProperty[] { Helper.LuminaireProperty });

		public static GridLuminaireGroupOnSurface CreateInitialized()
		{
			var group = new GridLuminaireGroupOnSurface();
			// Reuses the room grid's setup, with no layer.
			GridLuminaireGroupInRoom.Initialize(group, null);
			return group;
		}

		public double[] GetLuminairesHeights() => Children.Count == 0 ? null : BuildingDesign.Helper.X2Offsets(Children);

		public (double x, double y, double z)[] GetLuminairesRotations() => Children.Count == 0 ? null : BuildingDesign.Helper.Rotations(Children);

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			RegisterSubChange(true, Luminaire, nameof(Luminaire));
		}

		public new class Activator : GridNodeOnSurfaceFactory.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GridLuminaireGroupOnSurface();
		}
	}

	/// <summary>
	/// A free grid of luminaires: counts and steps along the width and the depth.
	/// </summary>
	public class GridLuminaireGroup : GridNodeFactory, ILuminaireGroup, IUGRTableValueDataProvider
	{
		private GridLuminaireGroup()
		{
		}

		public Luminaire Luminaire
		{
			get => Template?.Tag as Luminaire;
			set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
			{
				if (v is null)
					Template = null;
				else
					GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
			});
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new IProperty[] { Helper.LuminaireProperty });

		/// <summary>
		/// Like the surface grid, this group starts with no layer.
		/// </summary>
		public static GridLuminaireGroup CreateInitialized()
		{
			var group = new GridLuminaireGroup();
			GridLuminaireGroupInRoom.Initialize(group, null);
			return group;
		}

		public double[] GetLuminairesHeights() => Children.Count == 0 ? null : BuildingDesign.Helper.X2Offsets(Children);

		public (double x, double y, double z)[] GetLuminairesRotations() => Children.Count == 0 ? null : BuildingDesign.Helper.Rotations(Children);

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			RegisterSubChange(true, Luminaire, nameof(Luminaire));
		}

		public new class Activator : GridNodeFactory.Activator
		{
			public override object CreateObject(IDeserializationData data) => new GridLuminaireGroup();
		}
	}
}
