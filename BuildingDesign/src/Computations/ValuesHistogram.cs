/*
 * Collects geometry nodes from visible rooms or areas and reads per-point values from each node's
 * illuminated mesh channel for every given mode. It then derives a lower and upper bound from
 * those values. GetRoomNodes or GetAreaNodes fill a caller's list, and GetValues turns that list
 * into scalars. GetMinMaxIllumination then cuts fractions off the sorted span, or GetMinMaxValue
 * uses a bucket histogram with tail margins, to produce the min/max pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Security.Cryptography;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting.Materials;
using LorsaRa.Lighting.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Project;



namespace BuildingDesign.Computations
{
    public static class ValuesHistogram
    {
	    /// <summary>
	    /// Appends to the caller's list without clearing it. The hash set removes duplicates only
	    /// within one room, because it is cleared after each room, so a node reached from two rooms
	    /// is added twice.
	    /// </summary>
	    public static void GetRoomNodes(ISceneNode<Vector3> scene, List<IGeometryNode<Vector3>> nodes)
	    {
		    var rooms = scene.FindSemanticPath("Room", true);
		    HashSet<IGeometryNode<Vector3>> hashNodes = new HashSet<IGeometryNode<Vector3>>();
		    foreach (Room.Room room in rooms)
		    {
			    if (room.IsVisibleInStructure())
			    {
				    room.FindSemanticPath("Floor", null, hashNodes, true, false);
				    room.FindSemanticPath("Ceiling", null, hashNodes, true, false);
				    room.FindSemanticPath("Wall", null, hashNodes, true, false);
				    room.FindSemanticPath("Object", null, hashNodes, true, true);
				    nodes.AddRange(hashNodes);
				    hashNodes.Clear();
			    }
		    }
	    }

	    /// <summary>
	    /// The hash set is cleared after every semantic, so a node matched by two semantics in one
	    /// area is appended twice.
	    /// </summary>
	    public static void GetAreaNodes(ISceneNode<Vector3> scene, string[] semantics, List<IGeometryNode<Vector3>> nodes)
	    {
		    var areas = scene.FindSemanticPath("Area", true);
		    HashSet<IGeometryNode<Vector3>> hashNodes = new HashSet<IGeometryNode<Vector3>>();
		    foreach (var area in areas)
		    {
			    if (area.IsVisibleInStructure())
			    {
				    foreach (string semantic in semantics)
				    {
					    area.FindSemanticPath(semantic, "Room", hashNodes, true, true);
					    nodes.AddRange(hashNodes);
					    hashNodes.Clear();
				    }
			    }
		    }
	    }

        /// <summary>
        /// The result is flat, with no marker of which node or mode a value came from. Nodes
        /// without an illuminated mesh or without the named channel add nothing.
        /// </summary>
        public static List<double> GetValues(List<IGeometryNode<Vector3>> nodes, string channelName, IList<Mode> modes, bool useLuminanceValues)
        {
            ValidationHelper.ValidateNonNullArgument(nodes, nameof(nodes));
            ValidationHelper.ValidateNonNullOrEmptyArgument(channelName, nameof(channelName));
            ValidationHelper.ValidateNonNullArgument(modes, nameof(modes));

            List<double> values = new List<double>();
            foreach(Mode mode in modes)
            {
                DynamicProperty illuminatedMeshProperty = LorsaRa.Lighting.Scene.Nodes.Helper.IlluminatedMeshProperty.ForContext(mode.Id);
                foreach(var geometryNode in nodes)
                {
                    PolygonMesh mesh = geometryNode.Value<PolygonMesh>(illuminatedMeshProperty);
                    if(mesh != null)
                    {
                        var channel = mesh.PointsChannel<Vector3>(channelName);

                        if(channel != null)
                        {
                            // Value is Luminance.
                            if(useLuminanceValues)
                            {
                                IIlluminationMaterial material = geometryNode.IlluminationMaterial();

                                if(material == null)
                                {
                                    // A single node without a material empties the whole result,
                                    // including values already gathered for earlier nodes and
                                    // modes.
                                    values.Clear();
                                    return values;
                                }

                                Vector3 spectralReflectance = material.ReflectanceSpectrum;

                                foreach(var value in channel.Data)
                                {
                                    // Each component is scaled by the material's reflectance
                                    // component before weighting, then divided by π. For example,
                                    // a value of (100,100,100) with reflectance (0.5,0.5,0.5)
                                    // gives 50/π ≈ 15.9.
                                    double averageValue = (0.21 * value.X1 * spectralReflectance.X1 + 0.72 * value.X2 * spectralReflectance.X2 + 0.07 * value.X3 * spectralReflectance.X3) / System.Math.PI;
                                    values.Add(averageValue);
                                }
                            }
                            else
                            {
                                foreach(var value in channel.Data)
                                {
                                    // Without luminance, the raw components get the same
                                    // 0.21/0.72/0.07 weighting.
                                    values.Add(0.21 * value.X1 + 0.72 * value.X2 + 0.07 * value.X3);
                                }
                            }
                        }

                    }
                }
            }
            return values;
        }

        /// <summary>
        /// low and high are fractions of the span to drop from the bottom and the top, with high
        /// counted from the top after the 1 − high step. For example, values 10..110 with low 0.1
        /// and high 0.9 give range 100 and the pair (20, 100).
        /// </summary>
        public static Tuple<double, double> GetMinMaxIllumination(List<double> values, double low, double high)
        {
            if(low > high)
            {
                LorsaRa.Common.Helper.Swap(ref low, ref high);
            }
            high = 1.0 - high;
            low = LorsaRa.Common.Helper.Clamp(low, 0.0, 0.999);
            high = LorsaRa.Common.Helper.Clamp(high, 0.0, 0.999);
            // This mutates the caller's list: an empty list gets a 0 appended, so the result is
            // (0, 0), and any other list is sorted in place.
            if(values.Count == 0)
                values.Add(0);
            else values.Sort();
            double range = values.Last() - values.First();
            return new Tuple<double, double>(range * low + values.First(), values.Last() - range * high);
        }

        /// <summary>
        /// The margins are fractions of the counted values to skip at each end, and each must lie
        /// in [0, 1). The bucket width starts at 5 and changes by factors of 4 until the bucket
        /// count suits the data.
        /// </summary>
        public static Tuple<double, double> GetMinMaxValue(List<double> values, double minimumValueMargin, double maximumValueMargin)
        {
            ValidationHelper.ValidateNonNullArgument(values, nameof(values));
            ValidationHelper.ValidateArgument(minimumValueMargin, 0.0, ComparisonOperators.GreaterOrEqual, nameof(minimumValueMargin));
            ValidationHelper.ValidateArgument(minimumValueMargin, 1.0, ComparisonOperators.Less, nameof(minimumValueMargin));
            ValidationHelper.ValidateArgument(maximumValueMargin, 0.0, ComparisonOperators.GreaterOrEqual, nameof(maximumValueMargin));
            ValidationHelper.ValidateArgument(maximumValueMargin, 1.0, ComparisonOperators.Less, nameof(maximumValueMargin));

            var histogram = new SortedDictionary<int, int>();
            double min = 0.0;
            double max = 0.0;
            int valuesCount = 0;
            int intervalRange = 5;

            bool first = false;
            while (true)
            {
                foreach (double value in values)
                {
                    // The cast truncates toward zero. With width 5, the value 12.7 gives key 10,
                    // and 3 gives key 0. Keys of zero or below stay in the histogram but are left
                    // out of valuesCount.
                    int key = (int)(value / intervalRange) * intervalRange;
                    if(key > 0)
                        valuesCount++;
                    if(histogram.ContainsKey(key))
                    {
                        histogram[key] += 1;
                    }
                    else
                    {
                        histogram[key] = 1;
                        // More than 1000 distinct buckets means the width is too fine. Counting
                        // restarts with a four times wider width.
                        if(histogram.Count > 1000)
                        {
                            valuesCount = 0;
                            histogram.Clear();
                            intervalRange *= 4;
                            first = true;
                            break;
                        }
                    }
                }

                // Fewer than 50 buckets means the width is too coarse. The width shrinks by 4 and
                // counting restarts.
                if(histogram.Count > 0 && histogram.Count < 50)
                {
                    intervalRange /= 4;
                    // Integer division takes 5 to 1 and then to 0. At that point the loop exits
                    // with the histogram from the last pass still filled.
                    if(intervalRange < 1)
                        break;
                    valuesCount = 0;
                    histogram.Clear();
                    continue;
                }
                if(first)
                {
                    first = false;
                    continue;
                }
                break;
            }

            FindMinAndMax(histogram, valuesCount, minimumValueMargin, maximumValueMargin, ref min, ref max);

            return new Tuple<double, double>(min, max);
        }

        // Find min and max in histogram on declared margins
        private static void FindMinAndMax(SortedDictionary<int, int> histogram, int valuesCount, double minimumValueMargin, double maximumValueMargin, ref double min, ref double max)
        {
            // Both loops stop at the first key whose preceding buckets already hold the margin's
            // share of valuesCount. For example, with {0:5, 5:10, 10:20, 15:5}, 35 counted values
            // and margins 0.1 (3.5 values), the minimum becomes 5 and the maximum becomes 10. An
            // empty histogram leaves both at 0.
            double minimumCount = valuesCount * minimumValueMargin;
            double maximumCount = valuesCount * maximumValueMargin;
            int sum = 0;
            foreach(var kvp in histogram)
            {
                min = kvp.Key;
                if(sum >= minimumCount)
                    break;
                sum += kvp.Value;
            }
            sum = 0;
            foreach(var kvp in histogram.Reverse())
            {
                max = kvp.Key;
                if(sum >= maximumCount)
                    break;
                sum += kvp.Value;
            }
        }

    }
}
