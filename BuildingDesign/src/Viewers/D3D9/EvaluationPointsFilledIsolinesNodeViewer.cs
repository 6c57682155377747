/*
 * Selects evaluated points groups whose observed value has a material for which
 * Helper.ViewFilledIsoLines returns true. CreateView wraps the node in a View that adds nothing to
 * SceneNodeViewBase, so any drawing comes from the base view or from elsewhere.
 */
using System.Diagnostics.CodeAnalysis;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using SharpDX.Mathematics.Interop;

namespace BuildingDesign.Viewers.D3D9
{
	/// <summary>
	/// Represents a <see cref="EvaluationPointsFilledIsolinesNodeViewer"/> that handles <see cref="IEvaluatedPointsGroup"/> nodes.
	/// </summary>
	public class EvaluationPointsFilledIsolinesNodeViewer : SceneNodeViewer<Vector3>
	{
		#region Methods

		/// <inheritdoc/>
		public override bool IsCompatible(ISceneNode<Vector3> sceneNode)
		{
			// The null-conditional chain gives null for nodes that are not IEvaluatedPointsGroup,
			// or whose ObservedValue or Material is null. Each of these cases returns false below.
			var materialNode = (sceneNode as IEvaluatedPointsGroup)?.ObservedValue?.Material;
			if (materialNode == null)
			{
				return false;
			}
			// The final decision rests on the material alone.
			return Helper.ViewFilledIsoLines(materialNode);
		}

		/// <inheritdoc/>
		public override ISceneNodeView<Vector3> CreateView(ISceneNode<Vector3> node, ISceneViewer<Vector3> sceneViewer)
		{
			// IsCompatible is not rechecked here; a View is built for whatever node is passed.
			return new View(node, this, sceneViewer);
		}

		#endregion

		#region Nested Types

		/// <summary>
		/// Represents a <see cref="EvaluationPointsFilledIsolinesNodeViewer"/> view.
		/// </summary>
		public class View : SceneNodeViewBase<Vector3>
		{
			#region Constructors

			/// <summary>
			/// Initializes a new instance of the <see cref="View"/> class.
			/// </summary>
			public View(ISceneNode<Vector3> sceneNode, ISceneNodeViewer<Vector3> sceneNodeViewer, ISceneViewer<Vector3> sceneViewer)
				: base(sceneNode, sceneNodeViewer, sceneViewer)
			{

			}

			#endregion
		}

		#endregion
	}
}
