using System;
using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3
{
	/// <summary>
	/// The view of the isolines of values of the children of a node: the values are spread over a
	/// triangle mesh and the isolines of <see cref="IsoValues"/> are its geometry.
	/// </summary>
	public class NodesToIsolinesView : GeometryNodeView<Vector3>
	{
		/// <summary>
		/// The parameters of the polylines of the isolines: the value of each in the part channel
		/// "IsoValues".
		/// </summary>
		public static readonly ICurveMeshParameters<Vector3> CurveMeshParameters = new CurveMeshParameters<Vector3>(new UniformParametricCurveMesher(1),
			new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.IsoValues), 100.0);

		double[] _isoValues;

		public NodesToIsolinesView(ISceneNode<Vector3> sceneNode, IMaterial<Vector3> material, Func<IList<ISceneNode<Vector3>>, IList<double>> valueGetter, double[] isoValues, ISceneNodeViewer<Vector3> sceneNodeViewer, ISceneViewer<Vector3> sceneViewer)
			: base(sceneNode, null, material, sceneNodeViewer, sceneViewer)
		{
			ValueGetter = valueGetter;
			_isoValues = isoValues;
		}

		/// <summary>
		/// The values of the children.
		/// </summary>
		public Func<IList<ISceneNode<Vector3>>, IList<double>> ValueGetter { get; }

		/// <summary>
		/// The values of the isolines; a change makes the isolines again.
		/// </summary>
		public double[] IsoValues
		{
			get => _isoValues;
			set
			{
				_isoValues = value;
				InitGeometry(null);
				SceneViewer?.EnqueViewUpdate(this);
			}
		}

		/// <summary>
		/// The triangle mesh over the children with their values in the point channel "Values";
		/// null when there is none.
		/// </summary>
		protected virtual TriangleMesh CreateTriangleMesh()
		{
			return null;
		}

		protected override void DoUpdateViews()
		{
			if (Geometry == null && _isoValues != null)
			{
				var mesh = CreateTriangleMesh();
				if (mesh != null)
				{
					var polylines = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.CreatePolylineMesh(CurveMeshParameters);
					LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.FromDoubleChannelIsolines(polylines, mesh, CurveMeshParameters, "Values", _isoValues);
					InitGeometry(polylines);
				}
			}
			base.DoUpdateViews();
		}
	}
}
