/*
 * Shows isolines over an evaluated points group laid out as a surface grid, limited to one band of
 * values chosen by DisplayedValues. The static CreateTriangleMesh turns the grid nodes, and the
 * values the value getter returns for them, into a triangle mesh that carries a "Values" point
 * channel. The protected override supplies that mesh for the current scene node. GetIsoValues
 * picks the iso levels from the group's observed value and an application setting. The levels are
 * computed in the constructor and recomputed when a matching property of the scene node changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views.D3;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Viewers.D3D9;
using LorsaRa.Math.LinearAlgebra.Geometry;

namespace BuildingDesign.Views.D3D9
{
    public class EvaluationPointsIsolinesView : NodesToIsolinesView
    {
        /// <summary>
        /// Set once in the constructor. It selects which band GetIsoValues returns.
        /// </summary>
        private DisplayedValues _displayedValues;

        public EvaluationPointsIsolinesView(IEvaluatedPointsGroup group, IMaterial<Vector3> material, Func<IList<ISceneNode<Vector3>>, IList<double>> valueGetter,
            DisplayedValues dispValues, ISceneNodeViewer<Vector3> sceneNodeViewer, ISceneViewer<Vector3> sceneViewer)
            : base(group, material, valueGetter, null, sceneNodeViewer, sceneViewer)
        {
            _displayedValues = dispValues;
            UpdateIsoValues();
        }

        public DisplayedValues DisplayedValues
        {
            get
            {
                return _displayedValues;
            }
        }

        /// <summary>
        /// Children are consumed only by grid cells not in InvalidIndexes, walking i then j with
        /// cell index i * DepthCount + j, so the next valid cell takes child number p.Count.
        /// Example: WidthCount 3, DepthCount 2 and invalid index 3, which is cell (1,1), map cells
        /// (0,0), (0,1), (1,0), (2,0) and (2,1) to children 0 to 4. Both quads touch cell (1,1), so
        /// no triangles result. Returns null without a factory or when the getter returns null.
        /// </summary>
        public static TriangleMesh CreateTriangleMesh(GridNodeOnSurfaceFactory gridGroup, Func<IList<ISceneNode<Vector3>>, IList<double>> valueGetter)
        {
            if (gridGroup == null) return null;

            IList<ISceneNode<Vector3>> children = gridGroup.Children;
            int[,] ids = new int[gridGroup.WidthCount, gridGroup.DepthCount];
            HashSet<int> invalids = null;
            if (gridGroup.InvalidIndexes.Count > 0)
            {
                invalids = new HashSet<int>(gridGroup.InvalidIndexes);
            }

            List<Vector3> p = new List<Vector3>(gridGroup.WidthCount * gridGroup.DepthCount - gridGroup.InvalidIndexes.Count);
            List<ISceneNode<Vector3>> cTemp = new List<ISceneNode<Vector3>>(gridGroup.WidthCount * gridGroup.DepthCount - gridGroup.InvalidIndexes.Count);

            for (int i = 0; i < gridGroup.WidthCount; i++)
            {
                for (int j = 0; j < gridGroup.DepthCount; j++)
                {
                    // Once the children run out, the remaining cells are marked -1 rather than
                    // indexing past the list.
                    if (p.Count < children.Count)
                    {
                        if (invalids == null || !invalids.Contains(i * gridGroup.DepthCount + j))
                        {
                            int index = p.Count;

                            ISceneNode<Vector3> node = children[index];
                            cTemp.Add(node);

                            Vector3 point = Vector3.Zero;
                            if (node.Transformation != null)
                            {
                                node.Transformation.TransformPoint(ref point);
                            }

                            p.Add(point);

                            // A disabled or hidden node still keeps its point and value, so
                            // indices stay aligned. The -1 keeps it out of every triangle.
                            if (node.IsEnabled && node.IsVisible)
                            {
                                ids[i, j] = index;
                            }
                            else
                            {
                                ids[i, j] = -1;
                            }
                        }
                        else
                        {
                            ids[i, j] = -1;
                        }
                    }
                    else
                    {
                        ids[i, j] = -1;
                    }                
                }
            }

            // The getter receives the nodes in point order, so value k belongs to point k of the
            // mesh.
            IList<double> values = valueGetter(cTemp);
            if (values == null)
            {
                return null;
            }

            List<IndexTriangle> t = new List<IndexTriangle>(2 * (gridGroup.WidthCount - 1) * (gridGroup.DepthCount - 1));
            for (int i = 0; i < gridGroup.WidthCount - 1; i++)
            {
                for (int j = 0; j < gridGroup.DepthCount - 1; j++)
                {
                    int id0 = ids[i, j];
                    int id1 = ids[i + 1, j];
                    int id2 = ids[i + 1, j + 1];
                    int id3 = ids[i, j + 1];

                    // Only quads with all four corners usable are kept. Each is split along the
                    // diagonal from (i,j) to (i+1,j+1), and any missing corner drops the whole
                    // quad.
                    if (id0 >= 0 && id1 >= 0 && id2 >= 0 && id3 >= 0)
                    {
                        t.Add(new IndexTriangle(id0, id1, id2));
                        t.Add(new IndexTriangle(id0, id2, id3));
                    }                
                }
            }

            TriangleMesh trianMesh = new TriangleMesh(new ChannelList<Vector3, string>(p), t);
            trianMesh.PointsChannels.Add(new Channel<string, double>("Values", values.ToList()));

            return trianMesh;
        }

        /// <summary>
        /// Returns null without a group or observed value, or when the desired value is NaN. Good
        /// spans from the desired minimal value to the desired value, or is just the desired value
        /// when the minimum is not positive. Above and Below take the rest of the min to max range,
        /// kept 1E-12 off the desired limits. Any other DisplayedValues throws.
        /// </summary>
        public static double[] GetIsoValues(IEvaluatedPointsGroup group, DisplayedValues value)
        {
            if (group == null) return null;

            var observedValue = group.ObservedValue;
            if (observedValue == null) return null;

            double desValue = observedValue.GetDesiredValue(group);
            double desMinimalValue = observedValue.GetDesiredMinimalValue(group);

            if (double.IsNaN(desValue))
            {
                return null;
            }

            double min = observedValue.GetMinValue(group);
            double max = observedValue.GetMaxValue(group);
            double mid = observedValue.GetMidValue(group);

            // When this setting is on, Above and Below return null and Good uses fixed levels
            // instead of helper-computed spacing.
            bool onlyDesVal = ApplicationSettings.Instance.GetValue<bool>(Helper.DisplayOnlyDesiredValueIsoliniesProperty);

            switch (value)
            {
                case DisplayedValues.Good:
                    {
                        if (desMinimalValue > 0)
                        {
                            if (onlyDesVal)
                            {
                                IIlluminationPointValue illObserved = observedValue as IIlluminationPointValue;
                                if (TypeHelper.IsNull(illObserved) || LorsaRa.Common.Collections.Helper.IsNullOrEmpty(illObserved.IsoValues))
                                {
                                    return new double[] { desMinimalValue, desValue };
                                }
                                else
                                {
                                    // Configured iso values are deduplicated, sorted ascending and
                                    // kept only inside the desired band. For example, 100, 500,
                                    // 300, 300 with a band of 200 to 400 gives just 300.
                                    return illObserved.IsoValues.Distinct().OrderBy(v => v).Where(v => v >= desMinimalValue && v <= desValue).ToArray();
                                }
                            }
                            else
                            {
                                return EvaluatedPoints.Helper.GetIsoValues(group, desMinimalValue, desValue, mid);
                            }
                        }

                        return new double[] { desValue };
                    }
                case DisplayedValues.Above:
                    {
                        if(onlyDesVal) return null;

                        // Example: with min 100, max 900 and desired value 300, Above spans from
                        // 300 + 1E-12 to 900.
                        if (min < desValue)
                        {
                            min = desValue + 1E-12;
                        }

                        return EvaluatedPoints.Helper.GetIsoValues(group, min, max, mid);
                    }
                case DisplayedValues.Below:
                    {
                        if (onlyDesVal) return null;

                        if (max > desValue)
                        {
                            max = desValue - 1E-12;
                        }

                        // A positive desired minimal value replaces the upper limit with a value
                        // just below that minimum, overriding the previous cap.
                        if (desMinimalValue > 0)
                        {
                            max = desMinimalValue - 1E-12;
                        }

                        return EvaluatedPoints.Helper.GetIsoValues(group, min, max, mid);
                    }
                default:
                    {
                        throw new NotSupportedException("This part of code should not be reached!");
                    }
            }
        }

        protected override bool DoOnSceneNodePropertyChanged(object sender, PropertyChangedEventArgs e, string singlePropertyName)
        {
            if(base.DoOnSceneNodePropertyChanged(sender, e, singlePropertyName))
            {
                return true;
            }

            string propName = e.PropertyName;
            if(string.IsNullOrEmpty(propName))
            {
                return false;
            }

            // A matching name recomputes the iso levels and reports the change as handled. Any
            // other name returns false.
            if(propName.EndsWith("DesiredValue") || propName.Contains("IsoValues"))
            {
                UpdateIsoValues();
                return true;
            }

            return false;
        }

        //Protected methods
        protected override TriangleMesh CreateTriangleMesh()
        {
            // A scene node that is not a GridNodeOnSurfaceFactory becomes null here and yields a
            // null mesh.
            return CreateTriangleMesh(SceneNode as GridNodeOnSurfaceFactory, ValueGetter);
        }

        private void UpdateIsoValues()
        {
            // Assigns the base IsoValues. It can be null when GetIsoValues finds nothing to show.
            IsoValues = GetIsoValues(SceneNode as IEvaluatedPointsGroup, DisplayedValues);
        }
    }
}
