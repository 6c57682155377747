using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.Velnora.Computations
{
	/// <summary>
	/// The settings of the artificial lighting computation of a room.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// How finely the luminous areas of the luminaires are divided: the mesh step of a
		/// luminous surface seen from a distance is the distance divided by this factor.
		/// </summary>
		public static readonly DynamicProperty DivisionFactorProperty;

		static Helper()
		{
			DivisionFactorProperty = DynamicProperty.Register<double>(
				name: "DivisionFactor",
				defaultValue: 10d,
				jobTransferable: true,
				coerceWriteValueCallback: null,
				appHasToBeRestartedAfterSettingChange: false);
			Metadata.Name.SetValue(DivisionFactorProperty.Metadata, new ResourceValue<string>("DivisionFactor"), default, default);
			((IMetadataKey<string, object>)Metadata.Group).SetValue(DivisionFactorProperty.Metadata, BuildingDesign.Helper.ComputationGroup, null, null);
			Project.Helper.AddNodeFactoryProperty(DivisionFactorProperty);
		}

		public static double DivisionFactor(this ISceneNode<Vector3> room)
		{
			return room.Value<double>(DivisionFactorProperty);
		}

		public static void SetDivisionFactor(this ISceneNode<Vector3> room, double divisionFactor)
		{
			room.SetValue(DivisionFactorProperty, divisionFactor);
		}
	}
}
