using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;

namespace BuildingDesign.EvaluatedPoints
{
	/// <summary>
	/// One point of an evaluated points group: its transformation places it, and the values observed
	/// over the group are kept on it as dynamic properties.
	/// </summary>
	public class EvaluatedPoint : SceneNode<Vector3>
	{
		private EvaluatedPoint()
		{
		}

		public EvaluatedPoint(ISceneNodeLayer layer)
		{
			Project.Helper.SetSemantic(this, nameof(EvaluatedPoint));
			Layer = layer;
		}

		public new class Activator : SceneNode<Vector3>.Activator
		{
			public override object CreateObject(IDeserializationData data) => new EvaluatedPoint();
		}
	}
}
