using System;
using LorsaRa.Common.Factories;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.EvaluatedPoints
{
	/// <summary>
	/// Makes an observed value and tells the groups, and the group factories under a parent node,
	/// that it can be observed over.
	/// </summary>
	public class EvaluatedPointValueFactory : DelegateFactory<IEvaluatedPointValue>
	{
		private readonly Func<IEvaluatedPointsGroup, bool> _isCompatible;
		private readonly Func<Node.Factories.Factory, ISceneNode<Vector3>, bool> _isCompatibleWithGroupFactory;

		/// <param name="isCompatible">Whether a group may observe the value; every group when null.</param>
		/// <param name="isCompatibleWithGroupFactory">Whether the groups a factory makes under a parent
		/// node may observe the value; every factory when null.</param>
		public EvaluatedPointValueFactory(string name, string description, Func<IEvaluatedPointValue> create,
			Func<IEvaluatedPointsGroup, bool> isCompatible = null,
			Func<Node.Factories.Factory, ISceneNode<Vector3>, bool> isCompatibleWithGroupFactory = null,
			int preference = 0)
			: base(name, create, description, preference)
		{
			_isCompatible = isCompatible;
			_isCompatibleWithGroupFactory = isCompatibleWithGroupFactory;
		}

		public bool IsCompatible(IEvaluatedPointsGroup group) => _isCompatible == null || _isCompatible(group);

		public bool IsCompatible(Node.Factories.Factory groupFactory, ISceneNode<Vector3> parent) =>
			_isCompatibleWithGroupFactory == null || _isCompatibleWithGroupFactory(groupFactory, parent);
	}
}
