/*
 * Places copies of the template node of a luminaire, using the layout the polyline factory base
 * gives. The luminaire is not stored; it is read from the template's tag. The heights and
 * rotations of the placed children are offered through the UGR table data interface.
 */
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	/// <summary>
	/// Luminaires laid along a polyline at a regular step.
	/// </summary>
	public class LinearLuminaireGroup : PolylineNodeFactory<Vector3>, ILuminaireGroup, IUGRTableValueDataProvider
	{
		public Luminaire Luminaire
		{
			// With no template, or a template whose tag is not a luminaire, this is null.
			get => Template?.Tag as Luminaire;
			// The change flag compares references, so a distinct but equal luminaire object still
			// counts as a change; null clears the template.
			set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
			{
				if (v is null)
					Template = null;
				else
					GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
			});
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { Helper.LuminaireProperty });

		/// <summary>
		/// Null rather than an empty array while no luminaire is placed.
		/// </summary>
		public double[] GetLuminairesHeights() => Children.Count == 0 ? null : BuildingDesign.Helper.X2Offsets(Children);

		public (double x, double y, double z)[] GetLuminairesRotations() => Children.Count == 0 ? null : BuildingDesign.Helper.Rotations(Children);

		public override void OnActivated(IReader reader)
		{
			base.OnActivated(reader);
			RegisterSubChange(true, Luminaire, nameof(Luminaire));
		}

		public new class Activator : PolylineNodeFactory<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new LinearLuminaireGroup();
		}
	}
}
