/*
 * Turns an evaluated-points group into a filled isoline surface for Direct3D 9, with each triangle
 * colored by how its value compares with the desired value. GetGeometryAndMaterial triangulates
 * the group's values, traces isoline segments at the iso values from GetIsoLinesValues, splits
 * each polygon along those segments and fills in values at the new points. It then re-triangulates
 * the mesh and attaches a per-vertex "Colors" channel from GetColors. GetColors scales the two
 * cached colors by the GetSufficient/GetInsufficientValueColorRatio results. GetGeometryData then
 * packs the points into a pooled vertex buffer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx;
using LorsaRa.Modelling.Sharpdx.Direct3D9;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;
using BuildingDesign.Views.D3D9;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;
using BaseEffect = SharpDX.Direct3D9.BaseEffect;
using DataStream = SharpDX.DataStream;
using PrimitiveType = SharpDX.Direct3D9.PrimitiveType;
using VertexDeclaration = LorsaRa.Modelling.Scene.Viewers.VertexDeclaration;

namespace BuildingDesign.Viewers.D3D9
{
	/// <inheritdoc />
	public class EvaluationPointsFilledIsolinesViewer : FilledGeometryViewer<Vector3>
	{
		/// <summary>
		/// Per-point double channel holding the evaluated value at each mesh point; it is read by
		/// name at every stage of the mesh conversion.
		/// </summary>
		public static readonly ChannelDeclaration<double, Vector3> ValuesChannel =
			new ChannelDeclaration<double, Vector3>("Values", ChannelBind.First, new DefaultValueFiller<Vector3, double>());

		/// <summary>
		/// Cached by UpdateFromSettings and read by GetColors for every triangle.
		/// </summary>
		private ColorScRGB _sufficientValueColor;
		private ColorScRGB _insufficientValueColor;

		/// <summary>
		/// Shared mesh parameters for the final polygon-to-triangle conversion, carrying both
		/// position and the values channel.
		/// </summary>
		private static readonly SurfaceMeshParameters<Vector3> _meshParametes;

		static EvaluationPointsFilledIsolinesViewer()
		{
			SimpleMesher mesher = SimpleMesher.FixedCount(10, 1);
			_meshParametes = new SurfaceMeshParameters<Vector3>(
				mesher, mesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position),
				new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, ValuesChannel), 100);
		}

		/// <inheritdoc />
		public EvaluationPointsFilledIsolinesViewer(string effectPath, int sortOrder) : base(effectPath, sortOrder, true,
			new VertexDeclaration(LorsaRa.Modelling.Sharpdx.Helper.PositionsElement, LorsaRa.Modelling.Sharpdx.Helper.ColorsElement))
		{
			// Colors must be loaded before the first GetColors call.
			UpdateFromSettings();
		}

		/// <summary>
		/// Call again after the color settings change; the geometry only picks up new colors when
		/// it is rebuilt.
		/// </summary>
		public void UpdateFromSettings()
		{
			_sufficientValueColor = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(Helper.SufficientValueColorProperty)).Color().ToScRGB();
			_insufficientValueColor = Project.Helper.CreateIsolineMaterial(ApplicationSettings.Instance.GetValue<IColor>(Helper.InsufficientValueProperty)).Color().ToScRGB();
		}

		/// <inheritdoc />
		public override bool IsCompatible(ISceneNodeView<Vector3> sceneNodeView)
		{
			return sceneNodeView is EvaluationPointsFilledIsolinesNodeViewer.View;
		}

		/// <inheritdoc />
		public override void UpdateParametersBlock(Mesh<Vector3> mesh, Effect effect)
		{
			// Only the world transform is set per mesh; colors come from vertex data.
			effect.SetValue(LorsaRa.Modelling.Sharpdx.Direct3D9.Helper.WorldHandle, GetTransformation(mesh));
		}

		/// <summary>
		/// Ratio falls with each isoline below the value, in steps of 1/(desiredIndex+1). With
		/// isolines [1,2,3,4,5] and desired index 2 the step is 1/3: value 0.5 gives index 0 and
		/// ratio 1, value 1.5 gives index 1 and ratio 2/3, and a value above every isoline returns
		/// the bare step 1/3.
		/// </summary>
		public static float GetInsufficientValueColorRatio(List<double> isoLineValues, int desiredValueIsoLineIndex,
			double value)
		{
			int indexAbove = isoLineValues.IndexOf(isoLineValue => isoLineValue > value);
			int desiredIndex = desiredValueIsoLineIndex;
			float colorRatio = 1f / (desiredIndex + 1);

			if (indexAbove < 0)
			{
				return colorRatio;
			}

			return 1f - (colorRatio * indexAbove);
		}

		/// <summary>
		/// Ratio grows with the last isoline below the value, spread over the isolines from the
		/// desired one on. With [1,2,3,4,5] and desired index 2 the step is 1/3: value 3.5 gives
		/// index 2 and ratio 1/3, and value 5.5 gives index 4 and ratio 1.
		/// </summary>
		public static float GetSufficientValueColorRatio(List<double> isoLineValues, int desiredValueIsoLineIndex,
			double value)
		{
			int indexBelow = isoLineValues.IndexOfLast(isoLineValue => isoLineValue < value);

			// When no isoline lies below the value, the first isoline is used.
			if (indexBelow < 0)
			{
				indexBelow = 0;
			}

			int desiredIndex = desiredValueIsoLineIndex;
			int remainingCount = isoLineValues.Count - desiredIndex;
			return (1f / remainingCount) * ((indexBelow - desiredIndex) + 1);
		}

		/// <inheritdoc />
		protected override void GetGeometryData(IGeometry geometry, IMaterial<Vector3> material,
			IMeshParameters<Vector3> meshParameters, ISceneViewer<Vector3> sceneViewer, out byte[] vertices,
			out int usedVerticesLength, out byte[] indices, out int usedIndicesLength, out int singleIndexSize,
			out PrimitiveType primitiveType)
		{
			TriangleMesh localMesh = (TriangleMesh)geometry;
			// ArrayPool may hand back a longer array, so usedVerticesLength records the real byte
			// count (point count times stride).
			usedVerticesLength = localMesh.Points.Count * VertexDeclaration.Stride;
			vertices = ArrayPool<byte>.Shared.Rent(usedVerticesLength);
			((IMesh<Vector3>)localMesh).UpdatePointsMethod(VertexDeclaration, vertices);
			localMesh.ChildrenIndexes.FillIndices(out indices, out usedIndicesLength, out singleIndexSize);
			primitiveType = PrimitiveType.TriangleList;
		}

		/// <inheritdoc />
		protected override void GetGeometryAndMaterial(ISceneNodeView<Vector3> view, out IGeometry geometry,
			out IMaterial<Vector3> material, out IMeshParameters<Vector3> meshParameters)
		{
			// Geometry is produced only for a computed IEvaluatedPointValue on a
			// GridNodeOnSurfaceFactory group; every other case falls through to null outputs.
			if (view.SceneNode is IEvaluatedPointsGroup group)
			{
				if (group is GridNodeOnSurfaceFactory rootFactory)
				{
					if (group.ObservedValue is IEvaluatedPointValue evaluatedPointValue &&
					    evaluatedPointValue.IsComputed(group))
					{
						TriangleMesh mesh = EvaluationPointsIsolinesView.CreateTriangleMesh(rootFactory,
							EvaluationPointsIsolinesViewer.GetValue);
						List<double> isoLinesValues = GetIsoLinesValues(group, out int indexOfDesiredIsoLine);
						IList<double> values = mesh.PointsChannelData<double>(ValuesChannel.Name);
						var isolines = new List<PointTuple<Vector3>>();

						// Accumulates every isoline's segments into one list.
						foreach (double value in isoLinesValues)
						{
							LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.GenerateIsoLine(mesh, values, value, isolines);
						}

						var polygonMesh = new PolygonMesh(mesh.Points,
							mesh.ChildrenIndexes.Select(t => new IndexPolygon(t.Index1, t.Index2, t.Index3)).ToList());

						// After this the point list changes, so the values channel is fetched
						// again.
						polygonMesh.EnsurePointsAreNotSharedAcrossPolygons();
						values = polygonMesh.PointsChannelData<double>(ValuesChannel.Name);

						var intersectionContext = new MeshIntersectionContext<Vector3>(new DelaunayTriangulation());
						var segmentCuts = new List<PointTuple<Vector3>>();
						var cuts = new List<PointIntersection<Vector3>>();
						var pointsCache = new List<Vector3>();
						var cachedValues = new List<double>();

						// Walking from the last polygon down means polygons added at the end by a
						// split lie beyond i and are not revisited.
						for (int i = polygonMesh.ChildrenCount - 1; i >= 0; i--)
						{
							IndexPolygon indexPolygon = polygonMesh.ChildrenIndexes[i];
							List<int> indexes = indexPolygon.Data;
							pointsCache.Clear();
							indexPolygon.GetValues(polygonMesh.Points, pointsCache);
							IIntersectable<Vector3> intersectable = Polygon.CreatePolygonIntersectable(pointsCache);
							Polyline.PolylineIntersectable polyIntersectable = Polygon.CreatePolylineIntersectable(pointsCache);

							segmentCuts.Clear();
							foreach (PointTuple<Vector3> isoline in isolines)
							{
								Polygon.SegmentIntersectionCuts(isoline.Point1, isoline.Point2, intersectable,
									polyIntersectable, cuts, 1e-06, segmentCuts);
							}

							if (segmentCuts.Count > 0)
							{
								// Values are captured in polygon corner order before splitting,
								// matching pointsCache, so edges can be interpolated afterwards.
								cachedValues.Clear();

								foreach (int index in indexes)
								{
									cachedValues.Add(values[index]);
								}

								intersectionContext.Clear();
								// The loop below treats polygons from this index to the end as the
								// pieces to fix up.
								int firstCut = Math.Max(0, polygonMesh.ChildrenIndexes.Count - 1);
								polygonMesh.SplitPolygon(intersectionContext, i, segmentCuts, true, false,
									1e-06);
								for (int j = firstCut; j < polygonMesh.ChildrenCount; j++)
								{
									foreach (int index in polygonMesh.ChildrenIndexes[j].Data)
									{
										// A value of exactly 0 is taken as unset. Such a point
										// gets a value interpolated along the original polygon
										// edge it lies on (tolerance 0.001). For example, with
										// edge values 2 and 6 and the point a quarter of the way
										// along, it gets 2 + 4 × 0.25 = 3.
										if (values[index] == 0)
										{
											Vector3 point = polygonMesh.Points[index];
											for (int pointIndex = 0; pointIndex < pointsCache.Count; pointIndex++)
											{
												// Wraps the last corner back to the first so the
												// closing edge is tested too.
												int secondIndex = pointIndex + 1 < pointsCache.Count ? pointIndex + 1 : 0;
												Vector3 point1 = pointsCache[pointIndex];
												Vector3 point2 = pointsCache[secondIndex];
												if (Line.Contains(point1, point2 - point1, LineTypes.Segment, point, 0.001))
												{
													double lenght =
														point1.Distance(point) / point1.Distance(point2);
													double value1 = cachedValues[pointIndex];
													double value2 = cachedValues[secondIndex];
													double pValue = value1 + (value2 - value1) * lenght;
													values[index] = pValue;
													break;
												}
											}
										}
									}
								}
							}
						}

						mesh = polygonMesh.ToTriangles(_meshParametes);
						// Unshared vertices let each triangle carry its own flat color in
						// GetColors without overwriting a neighbour's.
						mesh.EnsurePointsAreNotSharedAcrossTriangles();

						// Lower values count as sufficient only when the group's displayed-value
						// setting, defaulting to Above, is Below.
						var colors = GetColors(mesh.ChildrenIndexes, mesh.PointsChannelData<double>(ValuesChannel.Name),
							evaluatedPointValue.GetDesiredValue(group), isoLinesValues, indexOfDesiredIsoLine,
							EvaluationPointsGroupValuesViewer.GetDisplayedValue(DisplayedValues.Above,
									group.ObservedValue.Id) ==
								DisplayedValues.Below);

						mesh.PointsChannels.Add(new Channel<string, ColorScRGB>("Colors", colors));

						geometry = mesh;
						// No material: the technique draws from the per-vertex colors.
						material = null;
						meshParameters = Project.Helper.DefaultMeshParameters;
						return;
					}
				}
			}

			geometry = null;
			material = null;
			meshParameters = null;
		}

		/// <inheritdoc />
		protected override string GetTechniqueName(SharpDXControl sharpDXControl)
		{
			return "FilledIsolines";
		}

		private ColorScRGB[] GetColors(IList<IndexTriangle> triangles, IList<double> values,
			double desiredValue, List<double> isoLineValues, int indexOfDesiredValueIsoLine,
			bool lowerValuesAreSufficient)
		{
			ColorScRGB[] colors = new ColorScRGB[values.Count];

			for (int i = 0; i < triangles.Count; i++)
			{
				IndexTriangle triangle = triangles[i];

				double value1 = values[triangle.Index1];
				double value2 = values[triangle.Index2];
				double value3 = values[triangle.Index3];
				// Each triangle is colored by the mean of its three vertex values. With desired
				// value 10 and vertex values 8, 9 and 13 the mean is 10, which is sufficient
				// whichever direction applies, since both comparisons include equality.
				double centerOfGravity = (value1 + value2 + value3) / 3;
				ColorScRGB color;

				if (lowerValuesAreSufficient)
				{
					if (centerOfGravity <= desiredValue)
					{
						color = GetSufficientValueColorRatio(isoLineValues, indexOfDesiredValueIsoLine,
							centerOfGravity) * _sufficientValueColor;
					}
					else
					{
						color = GetInsufficientValueColorRatio(isoLineValues, indexOfDesiredValueIsoLine,
							centerOfGravity) * _insufficientValueColor;
					}
				}
				else if (centerOfGravity >= desiredValue)
				{
					color = GetSufficientValueColorRatio(isoLineValues, indexOfDesiredValueIsoLine,
						centerOfGravity) * _sufficientValueColor;
				}
				else
				{
					color = GetInsufficientValueColorRatio(isoLineValues, indexOfDesiredValueIsoLine,
						centerOfGravity) * _insufficientValueColor;
				}

				// Every vertex of the triangle gets the same color.
				colors[triangle.Index1] = color;
				colors[triangle.Index2] = color;
				colors[triangle.Index3] = color;
			}

			return colors;
		}

		private static List<double> GetIsoLinesValues(IEvaluatedPointsGroup group, out int indexOfDesiredIsoLine)
		{
			double[] valuesDown = EvaluationPointsIsolinesView.GetIsoValues(group, DisplayedValues.Below);
			double[] valuesGood = EvaluationPointsIsolinesView.GetIsoValues(group, DisplayedValues.Good);
			double[] valuesUp = EvaluationPointsIsolinesView.GetIsoValues(group, DisplayedValues.Above);
			List<double> isoLinesValues = new List<double>();

			if (valuesDown != null)
			{
				isoLinesValues.AddRange(valuesDown);
			}

			// The desired isoline is the first Good value, at the index after all Below values.
			// With 3 Below, 2 Good and 2 Above values it is 3. Missing arrays are skipped.
			indexOfDesiredIsoLine = isoLinesValues.Count;

			if (valuesGood != null)
			{
				isoLinesValues.AddRange(valuesGood);
			}

			if (valuesUp != null)
			{
				isoLinesValues.AddRange(valuesUp);
			}

			return isoLinesValues;
		}
	}
}
