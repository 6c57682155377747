/*
 * Computes, for each evaluated point under an Area, whether an EasatNode in that Area protects it,
 * and stores the results as dynamic properties on the point. UpdateGroup and UpdatePoint gather
 * the Area's EasatNode children and pass each point to DoEvaluatePoint. DoEvaluatePoint scores
 * every candidate through GetProtectionOverlap, keeps one, recomputes that one, and writes
 * protected radius, horizontal distance, overlap, height, overheight and the protected flag. Clear
 * and IsComputed reset and read the same properties. Serialize and the nested Activator round-trip
 * only the material, under the key "Material".
 */
using System.Collections.Generic;
using System.Linq;

using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;

using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;

using BuildingDesign.Evtatec.Easat;

namespace BuildingDesign.Evtatec
{
    public class ObservedValue : NotifyPropertyChange, IEvaluatedPointValue
    {
        /// <summary>
        /// Vertical clearance the EasatNode top must have over a point before the point can count
        /// as protected. With the top at 10.0, a point at 8.0001 fails (10.0 - 1.9999 &lt;=
        /// 8.0001), while a point at 8.0 can still pass.
        /// </summary>
        public const double MinHeightDifference = 1.9999;
        #region Activator 

        /// <summary>
        /// Deserialization factory. It reports that it cannot fill properties, so the whole object
        /// is built in CreateObject from the stored "Material" child.
        /// </summary>
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties
            {
                get
                {
                    return false;
                }
            }

            public object CreateObject(IDeserializationData data)
            {
                var material = data.GetPropertyValue("Material", (EvaluatedPointValueMaterial)null);

                // Uses the private constructor, so the view helper calls made by the public
                // constructor are not run on a deserialized instance.
                return new ObservedValue(material);
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                throw new System.NotImplementedException();
            }
        }

        #endregion

        private EvaluatedPointValueMaterial _material;

        private ObservedValue(EvaluatedPointValueMaterial material)
        {
            _material = material;
        }

        /// <summary>
        /// A fresh instance gets a new material with evaluation points and names switched on for
        /// viewing.
        /// </summary>
        public ObservedValue()
        { 
            _material = new EvaluatedPointValueMaterial();

            BuildingDesign.Helper.SetViewEvaluationPoints(_material, true);
            BuildingDesign.Helper.SetViewNames(_material, true);
        }

        #region Implementacion de IEvaluatedPointsValue

        public string Id
        {
            get
            {
                return "EvtatecObservedValue";
            }
        }


        public string Name
        {
            get
            {
                return Properties.Resources.ObservedValueName;
            }
        }


        /// <summary>
        /// The point property that stands for this value is the protected flag.
        /// </summary>
        public DynamicProperty Property
        {
            get
            {
                return Helper.IsProtectedProperty;
            }
        }


        public bool NeedsUpdate
        {
            get
            {
                return false;
            }
        }


        public IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                yield break;
            }
        }


        public EvaluatedPointValueMaterial Material
        {
            get
            {
                return _material;
            }
        }


        public IEnumerable<IProperty> ReportProperties
        {
            get { throw new System.NotImplementedException(); }
        }

        public IValuesProvider ValuesProvider
        {
            get { return null; }
        }


        /// <summary>
        /// Resets every child of the group: the five computed properties are cleared, and the
        /// protected flag is stored as false rather than removed.
        /// </summary>
        public void Clear(IEvaluatedPointsGroup group, bool clearDesiredValue)
        {
            foreach (var point in group.Children)
            {
                var dp = point.DP;
                dp.ClearValue(Helper.ProtectedRadiusProperty);
                dp.ClearValue(Helper.RealRadiusProperty);
                dp.ClearValue(Helper.OverlapProperty);
                dp.ClearValue(Helper.HeightProperty);
                dp.ClearValue(Helper.OverHeightProperty);
                dp.SetValue(Helper.IsProtectedProperty, false);
            }
        }


        /// <summary>
        /// This value has no desired target, so the desired getters return zero and the statistic
        /// getters below return NaN.
        /// </summary>
        public double GetDesiredValue(IEvaluatedPointsGroup group)
        {
            return 0.0;
        }

        public double GetDesiredMinimalValue(IEvaluatedPointsGroup group)
        {
            return 0.0;
        }


        public double GetMaxValue(IEvaluatedPointsGroup group)
        {
            return double.NaN;
        }


        public double GetMidValue(IEvaluatedPointsGroup group)
        {
            return double.NaN;
        }


        public double GetMinValue(IEvaluatedPointsGroup group)
        {
            return double.NaN;
        }


        public double GetSurroundingsDesiredValue(IEvaluatedPointsGroup group)
        {
            return double.NaN;
        }


        /// <summary>
        /// A group counts as computed once any child carries OverlapProperty, which DoEvaluatePoint
        /// writes whenever it chooses an EasatNode for a point. An empty group is never computed.
        /// </summary>
        public bool IsComputed(IEvaluatedPointsGroup group)
        {
            foreach (var point in group.Children)
            {
                if (point.DP.Contains(Helper.OverlapProperty))
                {
                    return true;
                }
            }

            return false;
        }
        public void Serialize(ISerializationData data)
        {
            // This key must match the one Activator.CreateObject reads back.
            data.Add(this.Material, "Material", SerializationType.Child);
        }


        /// <summary>
        /// Expects the group to sit under an Area. The EasatNode list is gathered once and shared
        /// by every direct EvaluatedPoint child, and afterwards the group is told that its
        /// available properties changed.
        /// </summary>
        public void UpdateGroup(IEvaluatedPointsGroup group)
        {
            var area = group.FindSemanticParent("Area");
            var easats = area.FindSemanticChildren(Helper.EasatSemantic).OfType<EasatNode>().ToArray();
            foreach (var point in group.FindDirectSemanticChildren("EvaluatedPoint"))
            {
                DoEvaluatePoint(point, area, easats);
            }
            group.DP.NotifyAvailablePropertiesChanged();
        }


        public void UpdatePoint(ISceneNode<Vector3> evaluatedPointNode)
        {
            // A point with no Area ancestor is left untouched.
            var area = evaluatedPointNode.FindSemanticParent("Area");
            if (area == null)
            {
                return;
            }

            var easats = area.FindSemanticChildren(Helper.EasatSemantic).OfType<EasatNode>().ToArray();
            DoEvaluatePoint(evaluatedPointNode, area, easats);
        }



        #endregion

        public virtual void OnObservedValueChanged(IEvaluatedPointsGroup group)
        {
        }

        /// <summary>
        /// Picks one EasatNode for the point and writes its results. If there are no candidates, or
        /// none has an Easat, all results are cleared and the flag is stored as false.
        /// </summary>
        private static void DoEvaluatePoint(ISceneNode<Vector3> nodePoint, ISceneNode<Vector3> area, EasatNode[] easats)
        {
            if (easats.IsNullOrEmpty())
            {
                nodePoint.ClearValue(Helper.ProtectedRadiusProperty);
                nodePoint.ClearValue(Helper.RealRadiusProperty);
                nodePoint.ClearValue(Helper.OverlapProperty);
                nodePoint.ClearValue(Helper.OverHeightProperty);
                nodePoint.SetValue(Helper.IsProtectedProperty, false);
            }

            // Each candidate's out values land in these inside the loop, so after the loop they
            // hold the last candidate's figures, not the chosen one's.
            double protection = 0.0;
            double realRadius = 0.0;
            double overlap = 0.0;
            double overheight = 0.0;

            // The point's global position is its local origin passed through its global
            // transformation, and X2 of that position is stored as the point's height.
            Vector3 v = Vector3.Zero;
            if (nodePoint.GlobalTransformation != null)
            {
                nodePoint.GlobalTransformation.TransformPoint(ref v);
            }

            double height = v.X2;
            // Starting at double.MinValue lets the first candidate pass the protection comparison
            // below.
            double bestOverlap = double.MinValue;
            double bestProtection = double.MinValue;
            EasatNode bestEasat = null;
            bool bestIsProtected = false;

            foreach (var easat in easats)
            {
                // A terminal with no product has no advance time, so it protects nothing.
                if (easat.Easat == null)
                    continue;

                bool isProtected = GetProtectionOverlap(easat, nodePoint, out protection, out realRadius, out overheight, out overlap);

                // A protecting candidate is never replaced by a non-protecting one. Among
                // protecting candidates the larger overlap wins, and a later candidate with equal
                // overlap replaces the earlier one. A zero-overlap candidate is taken only if its
                // protected radius is at least the best so far. For example, protected overlaps of
                // 1.2 and then 0.8 keep the first.
                if (!isProtected && bestIsProtected)
                    continue;

                if (isProtected && bestIsProtected && overlap < bestOverlap)
                    continue;

                if (overlap == 0.0 && protection < bestProtection)
                    continue;

                bestEasat = easat;
                bestOverlap = overlap;
                bestProtection = protection;
                // Records whether the chosen terminal protects the point; the real flag is
                // recomputed below.
                bestIsProtected = isProtected;
            }

            if (bestEasat.IsNull())
            {
                nodePoint.ClearValue(Helper.ProtectedRadiusProperty);
                nodePoint.ClearValue(Helper.RealRadiusProperty);
                nodePoint.ClearValue(Helper.OverlapProperty);
                nodePoint.ClearValue(Helper.OverHeightProperty);
                nodePoint.ClearValue(Helper.HeightProperty);
                nodePoint.SetValue(Helper.IsProtectedProperty, false);
                return;
            }
            else
            {
                // Recomputed because later candidates overwrote the out variables during the loop.
                // This call also gives the final protected flag.
                bestIsProtected = GetProtectionOverlap(bestEasat, nodePoint, out protection, out realRadius, out overheight, out overlap);
                nodePoint.SetValue(Helper.ProtectedRadiusProperty, protection);
                nodePoint.SetValue(Helper.RealRadiusProperty, realRadius);
                nodePoint.SetValue(Helper.OverlapProperty, overlap);
                nodePoint.SetValue(Helper.HeightProperty, height);
                nodePoint.SetValue(Helper.OverHeightProperty, overheight);
                nodePoint.SetValue(Helper.IsProtectedProperty, bestIsProtected);
            }
        }

        /// <summary>
        /// Returns true only when the point has an Area ancestor, lies at least MinHeightDifference
        /// below the EasatNode top, and falls inside the protected radius.
        /// </summary>
        private static bool GetProtectionOverlap(EasatNode easat, ISceneNode<Vector3> nodePoint, out double protectedRadius, out double calculatedRadius, out double overheight, out double overlap)
        {
            var isProtected = true;
            var area = nodePoint.FindSemanticParent("Area");
            if (area.IsNull())
            {
                isProtected = false;
            }

            // The reference point is the EasatNode's local origin raised by its geometry height,
            // then carried into global coordinates.
            double easatHeight = easat.Geometry.Height;
            Vector3 easatPointRelative = Vector3.Zero;
            easatPointRelative.X2 += easatHeight;
            ITransformation<Vector3, double> easatGlobalTransformation = easat.GlobalTransformation;
            if (!easatGlobalTransformation.IsNull())
                easatGlobalTransformation.TransformPoint(ref easatPointRelative);


            Vector3 pointRelative = Vector3.Zero;
            ITransformation<Vector3, double> globalTransformation = nodePoint.GlobalTransformation;
            if (!globalTransformation.IsNull())
                globalTransformation.TransformPoint(ref pointRelative);


            if (easatPointRelative.X2 - MinHeightDifference <= pointRelative.X2)
                isProtected = false;

            // Vertical gap from the point up to the EasatNode top. It is negative when the point
            // is higher than the top.
            overheight = easatPointRelative.X2 - pointRelative.X2;

            // The rolling sphere radius comes from the Area, the advance time from the attached
            // Easat, and the reduction flag from the EasatNode itself. Helper.GetProtectionRadius
            // combines these with the overheight to give the radius.
            var airportRollingSphereRadius = area.Value<double>(Helper.RollingSphereRadiusProperty);
            var easatAdvanceTime = ((DynamicProperties)easat.Easat).Value<double>(Helper.AdvanceTimeProperty);
            var easatProtectedRadiusReduction = ((DynamicProperties)easat).Value<bool>(Helper.ProtectedRadiusReductionProperty);

            protectedRadius = Helper.GetProtectionRadius(overheight, airportRollingSphereRadius, easatAdvanceTime, easatProtectedRadiusReduction);
            protectedRadius = System.Math.Round(protectedRadius, 2);
            // Horizontal distance in the X1-X3 plane, rounded to two decimals like the radius.
            // Offsets of 3 and 4 give 5.00.
            calculatedRadius = System.Math.Round(System.Math.Sqrt((easatPointRelative.X1 - pointRelative.X1) * (easatPointRelative.X1 - pointRelative.X1) + (easatPointRelative.X3 - pointRelative.X3) * (easatPointRelative.X3 - pointRelative.X3)), 2);

            // How far the point sits inside the radius, floored at zero. A radius of 7.50 at
            // distance 5.00 gives 2.50; at distance 9.00 it gives 0.
            overlap = System.Math.Max(protectedRadius - calculatedRadius, 0.0);

            if (overlap <= 0.0)
                isProtected = false;

            return isProtected;
        }
    }
}
