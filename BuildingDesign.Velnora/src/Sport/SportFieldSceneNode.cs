/*
 * Registers the dynamic properties a sport field node carries: its sport requirements, their
 * read-only note and a switch for the field lines, all grouped under the Sport resource.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using Resx = BuildingDesign.Velnora.Properties.Resources;

namespace BuildingDesign.Velnora.Sport
{
	/// <summary>
	/// A sport field: the node that holds the sport's requirements, their note and whether the
	/// field lines are shown.
	/// </summary>
	public class SportFieldSceneNode : GroupNode<Vector3>
	{
		/// <summary>
		/// Holds the chosen sport's requirements object, labelled by the "Sport" resource.
		/// </summary>
		public static readonly IProperty<ISportRequirements> SportRequirementsProperty
			= DynamicProperty.Register<ISportRequirements>("SportRequirements")
				.SetName(new ResourceValue<string>("Sport"))
				.SetGroup(Resx.Sport);

		/// <summary>
		/// Marked read-only, so the note is shown but not edited.
		/// </summary>
		public static readonly IProperty<string> SportRequirementsNoteProperty
			= DynamicProperty.Register<string>("SportRequirementsNote")
				.SetName(new ResourceValue<string>("Note"))
				.SetGroup(Resx.Sport)
				.SetIsReadOnly();

		/// <summary>
		/// Defaults to true, so a field shows its lines until switched off.
		/// </summary>
		public static readonly IProperty<bool> ShowLinesGeometriesProperty
			= DynamicProperty.Register<bool>("ShowLinesGeometries", true)
				.SetName(new ResourceValue<string>("ShowLinesGeometries"))
				.SetGroup(Resx.Sport);

		/// <summary>
		/// New nodes are named with the same Sport text that heads the property group.
		/// </summary>
		public override string DefaultName => Resx.Sport;
	}
}
