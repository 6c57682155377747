// ReSharper disable StandardHeader
using LorsaRa.Common;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Node.Factories;
using BuildingDesign.Project;
using BuildingDesign.Properties;
// ReSharper restore StandardHeader

namespace BuildingDesign.EvaluatedPointsGroups.Factories
{
	/// <summary>
	/// Common base for evaluated-points group factories: it fixes the node category passed to the
	/// node factory base, and every derived factory shares one user-settings key.
	/// </summary>
	public abstract class Factory : BuildingDesign.Node.Factories.Factory
	{
		/// <summary>
		/// The category string is fixed, so subclasses vary only the display name and the optional
		/// description.
		/// </summary>
		public Factory(string name, string description = null) : base("EvaluatedPointsGroup", name, description)
		{
		}

		public override string UserSettingsId => "EvaluatedPointsGroupFactory";
	}
}
