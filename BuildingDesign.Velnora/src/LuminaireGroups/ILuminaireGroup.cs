using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products.Electrical;

namespace BuildingDesign.Velnora.LuminaireGroups
{
	/// <summary>
	/// A group of luminaires of one type: its children are copies of the template node, the 3D
	/// model of <see cref="Luminaire"/>.
	/// </summary>
	public interface ILuminaireGroup : ISceneNode<Vector3>
	{
		Luminaire Luminaire { get; set; }

		ISceneNode<Vector3> Template { get; set; }
	}
}
