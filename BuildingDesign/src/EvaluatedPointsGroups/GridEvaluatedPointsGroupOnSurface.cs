/*
 * Keeps a grid of evaluated points on a surface node, linked to one observed value that the points
 * report. During regeneration, the base grid builds the inner points first. If the surroundings
 * option is on, extra points are then placed at a fixed step along the surface outline, pushed
 * outward. Finally, every child is renumbered. Changes to the observed value arrive through
 * OnSubChanged and are raised as "ObservedValue.Material". The CreateInitialized factories build
 * the group with notifications suppressed and only then apply a configuration through
 * Helper.Configure.
 */
namespace BuildingDesign.EvaluatedPointsGroups;

using BuildingDesign.Computations;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class GridEvaluatedPointsGroupOnSurface : GridNodeOnSurfaceFactory, IEvaluatedPointsGroup
{
    static GridEvaluatedPointsGroupOnSurface()
    {
        Metadata.IsEnabled.SetValue(GridEvaluatedPointsGroupInRoom.TemplateProperty.Metadata, false, typeof(GridEvaluatedPointsGroupInRoom));
        Metadata.Name.SetValue(TransformationProperty.Metadata, Properties.Resources.NodeFactoryRotation, typeof(GridEvaluatedPointsGroupOnSurface));
        Metadata.Group.SetValue(TransformationProperty.Metadata, LorsaRa.Modelling.Properties.Resources.Group_GridNodeFactoryProperties, typeof(GridEvaluatedPointsGroupOnSurface));
    }

    /// <summary>
    /// Called by the Activator during deserialization; FillProperties sets the observed value
    /// afterwards.
    /// </summary>
    private GridEvaluatedPointsGroupOnSurface()    
    {
    }

    public GridEvaluatedPointsGroupOnSurface(IEvaluatedPointValue observedValue) : base(Vector3.E1, Vector3.E3Negated)
    {
        ValidationHelper.ValidateNonNullArgument(observedValue, nameof(observedValue));
        _observedValue = observedValue;
        // Registering the value routes its changes to OnSubChanged. FillProperties and DoClone
        // repeat this because they set the field directly.
        RegisterSubChange(true, _observedValue, "ObservedValue");
        observedValue.OnObservedValueChanged(this);
    }

    #region IEvaluationPointsGroup Implementation

    /// <summary>
    /// Each of the observed value's report properties is wrapped as a sub-property of
    /// ObservedValueProperty and appended to the group's own properties.
    /// </summary>
    public IEnumerable<IProperty> ReportProperties =>
      AvailableProperties.Concat(
        ObservedValue.ReportProperties.Select(
          p => Helper.ObservedValueProperty.SubProperty(p)));

    public IEnumerable<EvaluatedPoint> EvaluatedPoints => Children.OfType<EvaluatedPoint>();


    /// <summary>
    /// Can't be null.
    /// </summary>
    public IEvaluatedPointValue ObservedValue
    {
        get => _observedValue;
        set
        {
            ValidationHelper.ValidateNonNullArgument(value, nameof(ObservedValue));
            // Interface values compare by reference here, so assigning the current instance again
            // passes false as the changed flag.
            SetValue("ObservedValue", value != _observedValue, value, ref _observedValue);
        }
    }
    private IEvaluatedPointValue _observedValue;

    #endregion IEvaluationPointsGroup Implementation

    #region Overrides

    public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(Helper.ObservedValueProperty, Helper.ObservedValueMaterialProperty, Helper.PointsProperty);

    #endregion Overrides

    #region CreateInitialized

    /// <summary>
    /// Setters inside the using block raise no notifications. Configure runs after the block, so
    /// the configured spacing is applied with notifications back on.
    /// </summary>
    public static GridEvaluatedPointsGroupOnSurface CreateInitialized(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer, ConfigurationData configuration, IGeometryNode<Vector3> sceneNode, bool skipRegeneration = false)
    {
        GridEvaluatedPointsGroupOnSurface result = new(observedValue);
        using (result.SuppressChangeNotifications())
        {
            result.SkipRegeneration = skipRegeneration;
            BuildingDesign.Project.Helper.SetSemantic(result, "EvaluatedPointsGroup");
            result.Template = new EvaluatedPoint(sceneNodeLayer);
            result.Layer = sceneNodeLayer;
            result.SurfaceNode = sceneNode;
        }
        result.Configure(configuration);
        return result;
    }

    /// <summary>
    /// This overload sets no surface and applies no configuration. A null layer goes straight to
    /// the point template.
    /// </summary>
    public static GridEvaluatedPointsGroupOnSurface CreateInitialized(IEvaluatedPointValue observedValue, ISceneNodeLayer sceneNodeLayer = null, bool skipRegeneration = false)
    {
        GridEvaluatedPointsGroupOnSurface result = new(observedValue);
        using (result.SuppressChangeNotifications())
        {
            result.SkipRegeneration = skipRegeneration;
            BuildingDesign.Project.Helper.SetSemantic(result, "EvaluatedPointsGroup");
            result.Template = new EvaluatedPoint(sceneNodeLayer);
            result.Layer = sceneNodeLayer;
        }
        return result;
    }
    #endregion CreateInitialized

    #region Serialization

    public override void Serialize(ISerializationData data)
    {
        base.Serialize(data);
        data.Add(ObservedValue, "ObservedValue");
    }


    public class Activator : GridNodeOnSurfaceFactory.Activator
    {
        public override object CreateObject(IDeserializationData data) => new GridEvaluatedPointsGroupOnSurface();

        public override void FillProperties(IDeserializationData data, object item)
        {
            base.FillProperties(data, item);
            GridEvaluatedPointsGroupOnSurface thisGrid = item as GridEvaluatedPointsGroupOnSurface;
            thisGrid._observedValue = data.GetPropertyValue("ObservedValue") as IEvaluatedPointValue;
            thisGrid.RegisterSubChange(true, thisGrid._observedValue, "ObservedValue");
        }
    }

    #endregion Serialization

    #region Regeneration

    /// <summary>
    /// Half the surrounding width becomes the distance from the border. Naming runs last, so a base
    /// grid of 12 points plus 8 surrounding points is numbered 1 to 20.
    /// </summary>
    protected override void DoRegenerate()
    {
        base.DoRegenerate();
        if (this.Value<bool>(BuildingDesign.Helper.ComputeSurroundingsProperty))
            GenerateSurroundingPoint(this.Value<double>(BuildingDesign.Helper.SurroundingWidthProperty) / 2, this.Value<double>(BuildingDesign.Helper.SurroundingPointsStepProperty));
        int index = 1;
        foreach (ISceneNode<Vector3> child in Children)
           child.Name = $"{Properties.Resources.Point} {index++}";
    }

    /// <summary>
    /// Only polygon or rectangle surfaces produce points; any other geometry, or no surface node,
    /// adds none.
    /// </summary>
    private void GenerateSurroundingPoint(double distanceFromBorder, double step)
    {
        List<Vector3> bounds = [];
        Vector3 normal;
        if (SurfaceNode?.Geometry is Polygon poly)
        {
            bounds.AddRange(poly.Points);
            normal = poly.PlaneNormal;
        }
        else if (SurfaceNode?.Geometry is Rectangle rect)
        {
            bounds.AddRange(rect.TransformedCorners);
            normal = rect.PlaneNormal;
        }
        else
        {
            return;
        }

        MatrixD3 worldToTmp = BuildingDesign.Helper.TmpToWorldTransformation(SurfaceNode).ToMatrixD3();
        // One matrix maps surface coordinates into the group's local frame. It applies the surface
        // transformation, then the inverse of the TmpToWorld matrix, then the inverse of the
        // group's own transformation, then a lift of Height along Y. Points and normal share it,
        // so Extend works in one frame.
        MatrixD3 surfaceToTmp = SurfaceNode.Transformation.ToMatrixD3();
        surfaceToTmp.Append(worldToTmp.Inverse);
        surfaceToTmp.Append(Transformation.ToMatrixD3().Inverse);
        surfaceToTmp.Append(MatrixD3.Translation(0, Height, 0));
        surfaceToTmp.TransformPoints(bounds);
        surfaceToTmp.TransformVector(ref normal);
        // Extend bounds in local space
        Polygon.Extend(bounds, normal, distanceFromBorder);
        // Repeating the first corner makes the loop also walk the closing edge.
        bounds.Add(bounds[0]);
        // This holds the offset along the current edge where the next point goes. It carries
        // across corners, so the spacing is measured along the perimeter.
        double currentDifference = 0;
        SceneNodeCloningContext context = new();
        for (int i = 0; i < bounds.Count - 1; i++)
        {
            Vector3 start = bounds[i];
            Vector3 direction = bounds[i + 1] - start;
            // Zero-length edges are skipped without touching the carried offset.
            if (direction.IsZero)
                continue;

            Vector3 normalizedDir = direction.Normalized;
            double segmentLength = direction.Norm;

            if (segmentLength < currentDifference)
            {
                // An edge shorter than the pending offset gets no point. For example, 1.5 pending
                // over an edge of 1 leaves 0.5 for the next edge.
                currentDifference -= segmentLength;
                if (i != 0)
                    continue;

                ISceneNode<Vector3> evalPoint = CloneTemplate(context);
                if (ItemRotation != null)
                    evalPoint.Transformation = ItemRotation.Append(MatrixD3.Translation(start));
                else
                    evalPoint.Transformation = MatrixD3.Translation(start);
                evalPoint.DP.SetValueFast(Helper.IsSurroundingPointProperty, true);
                Children.Add(evalPoint);
                continue;
            }

            // Points go at every offset strictly below the edge length, so a point exactly at the
            // far corner is left for the next edge.
            while (currentDifference < segmentLength)
            {
                ISceneNode<Vector3> evalPoint = CloneTemplate(context);
                if (ItemRotation != null)
                    evalPoint.Transformation = ItemRotation.Append(MatrixD3.Translation(start + normalizedDir * currentDifference));
                else
                    evalPoint.Transformation = MatrixD3.Translation(start + normalizedDir * currentDifference);
                evalPoint.DP.SetValueFast(Helper.IsSurroundingPointProperty, true);
                Children.Add(evalPoint);
                currentDifference += step;
            }
            // The last placed point sits at currentDifference - step, and step minus the leftover
            // length gives the offset into the next edge. With step 2 and an edge of 5, points
            // land at 0, 2 and 4, the loop stops at 6, and the next edge starts at 2 - (5 - 4) =
            // 1. An offset equal to the edge length gives 0, which places a point on the next
            // corner.
            currentDifference = step - (segmentLength - (currentDifference - step));
        }
    }

    protected override void DoOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        base.DoOnPropertyChanged(e);
        BuildingDesign.EvaluatedPoints.Helper.DoOnPropertyChanged(this, e);
    }

    protected override void DoOnPropertyChanged(DynamicProperty property, object newValue, object oldValue)
    {
        base.DoOnPropertyChanged(property, newValue, oldValue);
        // These settings are only read in DoRegenerate, so changing any of them rebuilds the
        // points.
        if (property == BuildingDesign.Helper.ComputeSurroundingsProperty
            || property == BuildingDesign.Helper.SurroundingPointsStepProperty
            || property == BuildingDesign.Helper.SurroundingWidthProperty)
            Regenerate();
    }
    #endregion Regeneration

    #region Clone

    protected override object DoClone(object context)
    {
        GridEvaluatedPointsGroupOnSurface ret = base.DoClone(context) as GridEvaluatedPointsGroupOnSurface;
        // The clone registers its own copy of the value, so edits to that copy notify the clone
        // rather than this group.
        ret._observedValue = ObservedValue.CloneOrDefault();
        ret.RegisterSubChange(true, ret._observedValue, "ObservedValue");
        return ret;
    }

    protected override void OnSubChanged(object sender, EventArgs e, object data)
    {
        base.OnSubChanged(sender, e, data);
        // Any change from the observed value is raised under this one name, whatever part of the
        // value changed.
        if (sender == _observedValue)
        {
            OnPropertyChanged("ObservedValue.Material");
        }
    }
    #endregion Clone

    /// <summary>
    /// The standard distance is clamped to each side of the usable size. For a 3 by 8 area and a
    /// standard distance of 5, WidthStep becomes 3 and DepthStep 5. A NaN size leaves the grid
    /// unchanged.
    /// </summary>
    public void DeployByStandard()
    {
        Size2 size = UsableRectangle;
        if (size.IsNaN)
            return;
        // Get Standard MaxPointsDistance that is closest to the surface surfaceSize needed
        double steps = BuildingDesign.EvaluatedPoints.Helper.GetStandardMaxPointsDistance(size.Width, size.Height);

        bool skipState = SkipRegeneration;
        // Regeneration is held off while steps and counts change, then restored to its previous
        // setting before a single Regenerate call.
        SkipRegeneration = true;
        WidthStep = steps > size.Width ? size.Width : steps;
        DepthStep = steps > size.Height ? size.Height : steps;
        ComputeCountFromStep(true, true, true);
        SkipRegeneration = skipState;

        Regenerate();
    }
}
