/*
 * A view model for a model-import dialog that shows an imported 3D scene beside a processed copy
 * and lets the user scale, simplify and realign it before accepting or cancelling. The constructor
 * counts the original mesh elements and points, clones the imported node as the first preview and
 * gives each node its own SceneViewer. The Optimize command clones ImportedNode again and runs
 * ProcessNode on the background scheduler with the current Scale, SimplificationRatio and
 * AlignToLeftBottomCorner. Assigning the result to TransformedNode goes through
 * DoOnPropertyChanged, which recounts the transformed points and elements and rebinds the
 * transformed viewer. IsLoading is true while processing runs, which blocks both Optimize and OK.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math;
using LorsaRa.Math.Geometry;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BuildingDesign.Project;

namespace BuildingDesign.ModelImport
{
	public class ViewModel : WindowViewModelBase<object>
	{
		#region Dynamic Properties

		public static readonly IProperty ScaleIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ViewModel>(nameof(Scale), true, false,
			new ResourceValue<string>("Property_Scale_DisplayName"));
		public static readonly IProperty SimplificationRatioIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ViewModel>(nameof(SimplificationRatio), true, false,
			new ResourceValue<string>(nameof(SimplificationRatio)));
		public static readonly IProperty AlignToLeftBottomCornerProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<ViewModel>(nameof(AlignToLeftBottomCorner), true, false,
			new ResourceValue<string>(nameof(AlignToLeftBottomCorner)));

		#endregion

		#region Constructors

		static ViewModel()
		{
			// These rules validate user input in the property editor, and OnCanOptimize repeats
			// the same limits itself: Scale > 0 and 0 < SimplificationRatio <= 1.
			LorsaRa.Common.WPF.Metadata.ValidationRule[ScaleIProperty.Metadata] = Helper.GreaterThanZeroValidationRule;
			LorsaRa.Common.WPF.Metadata.ValidationRule[SimplificationRatioIProperty.Metadata] = Helper.ZeroToOneValidationRule;
		}

		public ViewModel(ISceneNode<Vector3> importedNode)
		{
			ValidationHelper.ValidateNonNullArgument(importedNode, nameof(importedNode));

			// Defaults of 1 mean that optimizing with untouched inputs keeps the size and aims for
			// the full triangle count.
			_scale = 1;
			_simplificationRatio = 1;

			// Original counts are taken only here, from the node passed in.
			OriginalElementsCount = GetElementCount(importedNode);
			OriginalPointsCount = GetPointsCount(importedNode);

			ImportedNode = importedNode;
			// The preview starts as a clone, so the two viewers first show the same scene.
			TransformedNode = importedNode.CloneOrDefault();

			WindowTitle = global::BuildingDesign.Properties.Resources.ModelImport;

			ImportedNodeViewer = new SceneViewer
			{
				Scene = ImportedNode,
			};

			TransformedNodeViewer = new SceneViewer
			{
				Scene = TransformedNode,
			};

			// Command availability is re-evaluated whenever IsLoading changes, so Optimize and OK
			// are disabled while processing runs and enabled again afterwards.
			RefreshCommandsOnPropertyChange(nameof(IsLoading));
		}

		#endregion

		#region Public Properties (Fields)

		public ISceneNode<Vector3> ImportedNode
		{
			get => _importedNode;
			set => SetValue(nameof(ImportedNode), !ReferenceEquals(_importedNode, value), value, ref _importedNode, true);
		}

		public ISceneNode<Vector3> TransformedNode
		{
			get => _transformedNode;
			set => SetValue(nameof(TransformedNode), !ReferenceEquals(_transformedNode, value), value, ref _transformedNode, true);
		}

		public double Scale
		{
			get => _scale;
			set => SetValue(nameof(Scale), _scale != value, value, ref _scale, true);
		}

		public double SimplificationRatio
		{
			get => _simplificationRatio;
			set => SetValue(nameof(SimplificationRatio), _simplificationRatio != value, value, ref _simplificationRatio, true);
		}

		public int OriginalPointsCount
		{
			get => _originalPointsCount;
			set => SetValue(nameof(OriginalPointsCount), _originalPointsCount != value, value, ref _originalPointsCount, true);
		}

		public int OriginalElementsCount
		{
			get => _originalElementsCount;
			set => SetValue(nameof(OriginalElementsCount), _originalElementsCount != value, value, ref _originalElementsCount, true);
		}

		public int TransformedPointsCount
		{
			get => _transformedPointsCount;
			set => SetValue(nameof(TransformedPointsCount), _transformedPointsCount != value, value, ref _transformedPointsCount, true);
		}

		public int TransformedElementsCount
		{
			get => _transformedElementsCount;
			set => SetValue(nameof(TransformedElementsCount), _transformedElementsCount != value, value, ref _transformedElementsCount, true);
		}

		public bool IsLoading
		{
			get => _isLoading;
			set => SetValue(nameof(IsLoading), _isLoading != value, value, ref _isLoading, true);
		}

		public SceneViewer ImportedNodeViewer { get; }
		public SceneViewer TransformedNodeViewer { get; }
		public bool AlignToLeftBottomCorner
		{
			get => _alignToLeftBottomCorner;
			set => SetValue(nameof(AlignToLeftBottomCorner), _alignToLeftBottomCorner != value, value, ref _alignToLeftBottomCorner, true);
		}

		#endregion

		#region Public Methods

		public override void Clear()
		{
			base.Clear();
			// Both viewers are created in the constructor and disposed here.
			ImportedNodeViewer.Dispose();
			TransformedNodeViewer.Dispose();
		}

		#endregion

		#region Public Properties

		public IEnumerable<IProperty> AvailableProperties
		{
			get
			{
				yield return ScaleIProperty;
				yield return SimplificationRatioIProperty;
				yield return AlignToLeftBottomCornerProperty;
			}
		}

		#endregion

		#region Non-Public Methods

		private bool OnCanOptimize() => !IsLoading && Scale > 0 && SimplificationRatio > 0 && SimplificationRatio <= 1 && ImportedNode != null;

		private async void OnOptimize()
		{
			IsLoading = true;
			// Processing replaces child nodes in the tree it is given, so it works on a fresh
			// clone; ImportedNode stays untouched and every run starts from the original rather
			// than the last result.
			TransformedNode = await ImportedNode.CloneOrDefault().ProcessAsync(ProcessNode, Scale, SimplificationRatio, AlignToLeftBottomCorner, BuildingDesignInitialization.Instance.BackgroundTaskScheduler);
			IsLoading = false;
		}

		protected override void InitCommands()
		{
			Commands.AddCancelCommand(OnCancel);
			Commands.AddOKCommand(OnOk, OnCanOk);
			
			Commands.Add(OnOptimize, OnCanOptimize, "Optimize", "Optimize");
		}

		private bool OnCanOk() => !IsLoading;

		private void OnOk() => NavigateBack(true);

		private void OnCancel() => NavigateBack(false);

		/// <summary>
		/// Sums mesh ChildrenCount over the whole subtree; nodes without a mesh add 0, but their
		/// children are still visited. GetPointsCount walks the tree the same way and sums
		/// Points.Count.
		/// </summary>
		private static int GetElementCount(ISceneNode<Vector3> sceneNode)
		{
			var count = 0;
			if (sceneNode is IGeometryNode geometryNode && geometryNode.Geometry is IMesh<Vector3> mesh)
				count += mesh.ChildrenCount;
			foreach (var child in sceneNode.Children)
				count += GetElementCount(child);
			return count;
		}

		private static int GetPointsCount(ISceneNode<Vector3> sceneNode)
		{
			var count = 0;
			if (sceneNode is IGeometryNode geometryNode && geometryNode.Geometry is IMesh<Vector3> mesh)
				count += mesh.Points.Count;
			foreach (var child in sceneNode.Children)
				count += GetPointsCount(child);
			return count;
		}

		protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if (propertyName == nameof(TransformedNode))
			{
				if (newValue is ISceneNode<Vector3> sceneNode)
				{
					TransformedElementsCount = GetElementCount(sceneNode);
					TransformedPointsCount = GetPointsCount(sceneNode);
				}
				else
				{
					TransformedElementsCount = 0;
					TransformedPointsCount = 0;
				}

				// The constructor sets TransformedNode before TransformedNodeViewer exists, so the
				// viewer can still be null here; it then takes its scene from its initializer.
				if (TransformedNodeViewer != null)
					TransformedNodeViewer.Scene = TransformedNode;
			}
		}

		private static ISceneNode<Vector3> ProcessNode(ISceneNode<Vector3> sceneNode, double scale, double simplificationRatio, bool alignToLeftBottomCorner)
		{
			if (sceneNode == null)
				return null;

			// The tree is flattened so that each node has an index that the parallel loop can
			// write to.
			var nodes = sceneNode.ThisAndAllChildren().ToArray();
			var newNodes = new ISceneNode<Vector3>[nodes.Length];
			// Each node is processed independently into its own slot; nodes that are not
			// triangle-mesh geometry give null and are left as they are.
			Parallel.For(0, nodes.Length, index =>
			{
				newNodes[index] = DoOptimize(nodes[index], simplificationRatio, scale);
			});

			// Replacement happens sequentially after the parallel loop, so parent Children lists
			// are never changed from several threads. Only nodes with a parent are swapped.
			for (var i = 0; i < nodes.Length; i++)
			{
				var oldNode = nodes[i];
				var newNode = newNodes[i];
				if (newNode != null && oldNode.Parent != null)
				{
					var index = oldNode.Parent.Children.IndexOf(oldNode);
					oldNode.Parent.Children[index] = newNode;
				}
			}

			if (alignToLeftBottomCorner)
			{
				if (sceneNode.BoundingBox is { } boundingBox)
				{
					// The offset takes X1 and X2 from the minimum corner and X3 from the maximum
					// corner. For a box from (2,3,-5) to (10,8,4) it is (2,3,4), so every direct
					// child moves by (-2,-3,-4).
					var translation = boundingBox.MinCorner;
					translation.X3 = boundingBox.MaxCorner.X3;
					foreach (var child in sceneNode.Children)
						child.Transform(MatrixD3.Translation(-translation));
				}
			}

			return sceneNode;
		}

		private static ISceneNode<Vector3> DoOptimize(ISceneNode<Vector3> parameter, double simplificationRatio, double scale)
		{
			// Only nodes whose geometry is a TriangleMesh are simplified.
			if (parameter is not IGeometryNode { Geometry: TriangleMesh triangleMesh } node)
				return null;

			// Apply scale.
			triangleMesh.TransformAndApplyWithoutNotification(MatrixD3.Scaling(scale));

			// The scaling above changes the mesh points in place, so simplification works on the
			// scaled coordinates.
			var meshSimplification = new QuadricMeshSimplification(triangleMesh.Points, triangleMesh.ChildrenIndexes);
			// The target is the current triangle count times the ratio, truncated: 1000 triangles
			// at ratio 0.25 gives 250.
			meshSimplification.SimplifyMesh((int)(triangleMesh.ChildrenIndexes.Count * simplificationRatio), 7);
			triangleMesh = meshSimplification.GetTriangleMesh();

			// The simplified triangles are merged into polygons and optimized. Invalid parts are
			// removed before and after the cache reset, so that a second pass sees freshly
			// computed values.
			var polygonMesh = triangleMesh.ToPolygons(Project.Helper.SimpleMeshParameters);
			polygonMesh.Optimize(_optimizationParameters2);
			polygonMesh.RemoveInvalidParts();
			polygonMesh.InvalidateCachedValues();
			polygonMesh.RemoveInvalidParts();

			// A second conversion with the default parameters follows. Points are then unshared so
			// that each polygon gets its own vertices before the normals are computed.
			var finalPolygonMesh = polygonMesh.ToPolygons(Project.Helper.DefaultMeshParameters);
			finalPolygonMesh.InvalidateCachedValues();
			finalPolygonMesh.EnsurePointsAreNotSharedAcrossPolygons();
			finalPolygonMesh.ComputeNormals();

			// The new node copies the material, name, tag, layer and DP values from the source
			// node so it can take that node's place in its parent.
			var newNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node(finalPolygonMesh, node.Material);
			newNode.Name = node.Name;
			newNode.Tag = node.Tag;
			newNode.Layer = node.Layer;
			var matrix = node.Transformation.ToMatrixD3();
			// The translation is scaled along with the geometry: an offset of (1,2,0) at scale 3
			// becomes (3,6,0), which keeps the node's position relative to its siblings.
			matrix.Offset *= scale;
			newNode.Transformation = matrix;
			node.DP.CopyTo(newNode.DP);
			return newNode;
		}

		#endregion

		#region Non-Public Fields

		private ISceneNode<Vector3> _importedNode;
		private ISceneNode<Vector3> _transformedNode;
		private bool _isLoading;
		private bool _alignToLeftBottomCorner;
		private int _transformedPointsCount;
		private int _transformedElementsCount;
		private int _originalElementsCount;
		private int _originalPointsCount;
		private double _scale;
		private double _simplificationRatio;
		/// <summary>
		/// These shared optimization parameters pass tolerances of 0.001 and one degree, converted
		/// to radians, to the polygon-mesh optimization in DoOptimize.
		/// </summary>
		private static readonly SurfaceMeshOptimizationParameters _optimizationParameters2 = new SurfaceMeshOptimizationParameters(true, true, new Tolerances(0.001, AngleHelper.DegreeToRadian(1), 0), true);

		#endregion
	}
}
