/*
 * Lays out a grid of copies of a template on a planar surface node. The surface geometry is
 * rotated by a transformation built from its plane normal so that the plane lies in X1–X3, and the
 * bounding box there gives a usable rectangle (width along X1, depth along X3). Grid positions are
 * offset from that rectangle's corner by the left and front paddings. Step, count and padding stay
 * consistent because DoOnPropertyChanged routes each change through Recompute, with _skipChange
 * and SkipRegeneration stopping the derived assignments from feeding back. A subscription to the
 * surface node clears the cached rectangle and transformation, rebuilds this factory's
 * Transformation and regenerates, and RemoveInvalidChildren then drops children whose sample
 * points do not hit the surface along its normal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM.Validation;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;
using BuildingDesign.Project;
using Polygon = LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon;
using Point = LorsaRa.Math.LinearAlgebra.Geometry.D3.Point;

namespace BuildingDesign
{
    public class GridNodeOnSurfaceFactory : GridNodeFactory
    {
        /// <summary>
        /// Creates instances during deserialization. CreateObject uses the protected constructor,
        /// and FillProperties writes stored values straight into the fields. No setter runs, so no
        /// regeneration, height translation or Recompute happens while loading.
        /// </summary>
        public new class Activator : GridNodeFactory.Activator
        {
            public override object CreateObject(IDeserializationData data)
            {
                return new GridNodeOnSurfaceFactory();
            }

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                GridNodeOnSurfaceFactory daigramGroup = item as GridNodeOnSurfaceFactory;
                // The casts expect the paddings, surface and height to be present and stored with
                // these types. RecomputeOnChange falls back to true when absent, matching what
                // both constructors set.
                daigramGroup._leftPadding = (double) data.GetPropertyValue(LeftPaddingProperty.Name);
                daigramGroup._frontPadding = (double) data.GetPropertyValue(FrontPaddingProperty.Name);
                daigramGroup._surfaceNode =
                    (IGeometryNode<Vector3>) data.GetPropertyValue(SurfaceNodeProperty.Name);
                daigramGroup._height = (double) data.GetPropertyValue(HeightProperty.Name);
                daigramGroup._recomputeOnChange = data.GetPropertyValue("RecomputeOnChange", true);

                // DoOnPropertyChanged is what normally subscribes to a new surface node, and it
                // was bypassed above, so the handler is attached here.
                if (daigramGroup._surfaceNode != null)
                    daigramGroup._surfaceNode.PropertyChanged +=
                        daigramGroup.OnSurfaceNodePropertyChanged;
            }
        }

        /// <summary>
        /// Descriptors filled in by the static constructor. SurfaceOrigin, SurfaceNodeName and
        /// ChildrenCount are exposed as read-only metadata.
        /// </summary>
        public static readonly IProperty LeftPaddingProperty;
        public static readonly IProperty FrontPaddingProperty;
        public static readonly IProperty ChildrenCountProperty;
        public static readonly IProperty SurfaceNodeProperty;
        public static readonly IProperty HeightProperty;
        public static readonly IProperty SurfaceOriginProperty;
        public static readonly IProperty SurfaceNodeNameProperty;

        /// <summary>
        /// Offset of the grid along its local Y axis. The Height setter and UpdateTransformation
        /// turn it into a translation.
        /// </summary>
        private double _height;
        private double _leftPadding;
        private double _frontPadding;
        private IGeometryNode<Vector3> _surfaceNode;
        /// <summary>
        /// Cached rotation that brings the surface plane into X1–X3. Null means it has not been
        /// computed yet or was invalidated.
        /// </summary>
        private ITransformation<Vector3, double> _surfaceNormalTransformation;
        /// <summary>
        /// Enabled-children count taken in PrepareRegeneration, so AfterRegeneration can tell
        /// whether to raise a ChildrenCount change.
        /// </summary>
        private int _previousChildrenCount;
        /// <summary>
        /// Cached surface size in the rotated frame. NaN marks it stale, and Zero means no usable
        /// planar surface.
        /// </summary>
        private Size2 _usableRectangle = Size2.NaN;
        private bool _recomputeOnChange;
        /// <summary>
        /// Re-entrancy guard. It is true while Recompute or UpdateFromSurfaceNodeChange assign
        /// derived values, so those assignments do not start another Recompute.
        /// </summary>
        private bool _skipChange;

        static GridNodeOnSurfaceFactory()
        {
            // Each block registers a descriptor by property name and attaches a resource display
            // name and a group. Some blocks also mark the property read-only or give it a quality.
            PropertyWithDescriptor propertyWithDescriptor = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "LeftPadding");
            IProperty property = propertyWithDescriptor;
            LeftPaddingProperty = propertyWithDescriptor;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Group_GridNodeFactoryPaddingLeft"));
            Metadata.Group[property.Metadata] = Properties.Resources.Group_GridNodeFactoryPadding;

            PropertyWithDescriptor propertyWithDescriptor1 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "FrontPadding");
            property = propertyWithDescriptor1;
            FrontPaddingProperty = propertyWithDescriptor1;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Group_GridNodeFactoryPaddingFront"));
            Metadata.Group[property.Metadata] = Properties.Resources.Group_GridNodeFactoryPadding;

            PropertyWithDescriptor propertyWithDescriptor2 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "SurfaceNode");
            property = propertyWithDescriptor2;
            SurfaceNodeProperty = propertyWithDescriptor2;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Surface"));
            Metadata.Group[property.Metadata] = Resources.Group_GridNodeFactoryProperties;

            PropertyWithDescriptor propertyWithDescriptor3 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "Height");
            property = propertyWithDescriptor3;
            HeightProperty = propertyWithDescriptor3;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Height"));
            Metadata.Group[property.Metadata] = Properties.Resources.Group_GridNodeFactoryPadding;
            // Height is edited and shown as a length in meters.
            Metadata.Quality[property.Metadata] = SI.Base.Meter;

            PropertyWithDescriptor propertyWithDescriptor4 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<GridNodeOnSurfaceFactory>(
                "ChildrenCount", new ResourceValue<string>("Count"));
            property = propertyWithDescriptor4;
            ChildrenCountProperty = propertyWithDescriptor4;
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Group[property.Metadata] = Properties.Resources.Group_Design;
            // Relabels the inherited Transformation property only for this type, through the type
            // argument, without changing the base factory's label.
            Metadata.Name.SetValue(GridNodeFactory.TransformationProperty.Metadata,
                new ResourceValue<string>("NodeFactoryRotation"), typeof(GridNodeOnSurfaceFactory));
            PropertyWithDescriptor propertyWithDescriptor5 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "SurfaceOrigin");
            property = propertyWithDescriptor5;
            SurfaceOriginProperty = propertyWithDescriptor5;
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Origin"));
            Metadata.Group[property.Metadata] = Properties.Resources.Group_Design;

            PropertyWithDescriptor propertyWithDescriptor6 = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<GridNodeOnSurfaceFactory>(
                "SurfaceNodeName");
            property = propertyWithDescriptor6;
            SurfaceNodeNameProperty = propertyWithDescriptor6;
            Metadata.IsReadOnly[property.Metadata] = true;
            Metadata.Name.SetValue(property.Metadata,
                new ResourceValue<string>("Surface"));
            Metadata.Group[property.Metadata] = Properties.Resources.Group_Design;

            // The inherited step properties get a range rule. The minimum comes from application
            // settings at type initialization and there is no finite maximum, so steps too small
            // for the grid are rejected by validation.
            Metadata.ValueValidator[WidthStepProperty.Metadata] = new RangeValidationRule<double>(
                ApplicationSettings.Instance.GetValue<double>(
                    Helper.MinGridNodeStepProperty),
                double.PositiveInfinity, true, false, SI.Base.Meter,
                ApplicationSettings.Instance.GetValue<IQuality>(Helper.LenghtQualityProperty));
            Metadata.ValueValidator[DepthStepProperty.Metadata] = new RangeValidationRule<double>(
                ApplicationSettings.Instance.GetValue<double>(
                    Helper.MinGridNodeStepProperty),
                double.PositiveInfinity, true, false, SI.Base.Meter,
                ApplicationSettings.Instance.GetValue<IQuality>(Helper.LenghtQualityProperty));
        }

        /// <summary>
        /// Used by the Activator. Fields other than RecomputeOnChange are filled in afterwards by
        /// FillProperties.
        /// </summary>
        protected GridNodeOnSurfaceFactory()
        {
            _recomputeOnChange = true;
        }

        public GridNodeOnSurfaceFactory(Vector3 widthDirection, Vector3 depthDirection) : base(widthDirection,
            depthDirection)
        {
            _recomputeOnChange = true;
        }

        public double LeftPadding
        {
            get => _leftPadding;
            // SetValue receives the inequality test already computed, so assigning the current
            // value is passed as "no change".
            set => SetValue(LeftPaddingProperty.Name, value != _leftPadding, value,
                ref _leftPadding);
        }

        public double FrontPadding
        {
            get => _frontPadding;
            set => SetValue(FrontPaddingProperty.Name, value != _frontPadding,
                value, ref _frontPadding);
        }

        public double Height
        {
            get => _height;
            set
            {
                // An exact comparison. Any other value moves the whole factory by the difference
                // along its local Y.
                if (_height == value)
                    return;

                double oldHeight = _height;
                _height = value;
                // The translation is applied with the current action stack suppressed, so only the
                // Height change raised below is reported.
                using (ActionStack.SuppressCurrent())
                {
                    // For example, raising Height from 0.5 to 0.8 builds (0, 0.3, 0). The current
                    // Transformation rotates it into the parent frame, so the move follows the
                    // tilted surface normal instead of world Y.
                    Vector3 translation = new Vector3(0, value - oldHeight, 0);
                    Transformation?.TransformVector(ref translation);
                    MatrixD3 matrix = MatrixD3.Translation(translation);
                    Transform(matrix);
                }

                OnPropertyChanged(HeightProperty.Name, value, oldHeight);
            }
        }

        public IGeometryNode<Vector3> SurfaceNode
        {
            get => _surfaceNode;
            set => SetValue(SurfaceNodeProperty.Name, value != _surfaceNode, value,
                ref _surfaceNode);
        }

        /// <summary>
        /// Counts enabled children only. Disabled slots kept by regeneration are excluded.
        /// </summary>
        public int ChildrenCount => Children.Count(child => child.IsEnabled);

        public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(
            LeftPaddingProperty,
            FrontPaddingProperty,
            HeightProperty, ChildrenCountProperty, SurfaceNodeNameProperty, SurfaceOriginProperty);

        public Size2 UsableRectangle
        {
            get
            {
                // Computed lazily and cached until InvalidateCachedValues,
                // InvalidateUsableRectangle or a clone resets it to NaN.
                if (_usableRectangle.IsNaN)
                {
                    if (SurfaceNode != null
                        && SurfaceNode.Geometry is ISurface<Vector3> surface
                        && surface.IsValidSurface
                        && SurfaceNormalTransformation != null)
                    {
                        // The geometry is cloned so the rotation into the X1–X3 plane does not
                        // alter the surface node itself.
                        IGeometry<Vector3> geometry = SurfaceNode.Geometry.Clone() as IGeometry<Vector3>;

                        geometry.Transform(SurfaceNormalTransformation);
                        IBoundingBox<Vector3> boundingBox = geometry.BoundingBox;
                        // For example, a rotated bounding box spanning 4 along X1 and 2 along X3
                        // gives Width 4 and Height 2. X2 is the thickness along the normal and is
                        // ignored.
                        _usableRectangle = new Size2(boundingBox.Size.X1, boundingBox.Size.X3);
                    }
                    else
                        _usableRectangle = Size2.Zero;
                }

                return _usableRectangle;
            }
        }

        public ITransformation<Vector3, double> SurfaceNormalTransformation
        {
            get
            {
                // Only planar geometry yields a normal. For any other geometry this stays null,
                // which in turn makes UsableRectangle Zero.
                if (_surfaceNormalTransformation == null
                    && SurfaceNode != null
                    && SurfaceNode.Geometry is IPlanarGeometry geometry)
                {
                    var normal = geometry.PlaneNormal;
                    _surfaceNormalTransformation = CreateSurfaceNodeTransfomation(normal);
                }

                return _surfaceNormalTransformation;
            }
        }

        public bool RecomputeOnChange
        {
            get => _recomputeOnChange;
            set => SetValue(nameof(RecomputeOnChange), value != _recomputeOnChange, value,
                ref _recomputeOnChange);
        }

        public Vector3 SurfaceOrigin
        {
            get
            {
                Size2 rectangle = UsableRectangle;
                // The rectangle corner where left and front paddings are measured from, in the
                // factory's local frame. For a 4 by 2 rectangle this is (-2, 0, 1), then moved
                // into the parent frame when a transformation exists.
                Vector3 point = new Vector3(-rectangle.Width / 2, 0, rectangle.Height / 2);

                if (HasTransformation)
                    Transformation.TransformPoint(ref point);

                return point;
            }
        }

        public string SurfaceNodeName
        {
            get
            {
                var surfaceNode = SurfaceNode;

                if (surfaceNode == null)
                    return null;

                return surfaceNode.Name;
            }
        }

        public void ForceRegenerate()
        {
            // Public entry point to the protected regeneration, for callers outside the factory
            // hierarchy.
            Regenerate();
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            // The names written here are the ones FillProperties reads back. The surface node is
            // stored as a reference, not by value.
            data.AddValueType(_height, "Height");
            data.AddValueType(_leftPadding, "LeftPadding");
            data.AddValueType(_frontPadding, "FrontPadding");
            data.AddValueType(RecomputeOnChange, "RecomputeOnChange");
            data.AddReferenceType(_surfaceNode, "SurfaceNode");
        }

        public void Deploy(int count)
        {
            // Fits count items on the surface, then pads so that no item overhangs the edge.
            // Returns early without changes when the rectangle is NaN, there is no template, or
            // count is negative.
            Size2 surfaceSize = UsableRectangle;

            if (surfaceSize.IsNaN)
                return;

            if (Template == null)
                return;

            if (count < 0)
                return;

            var boundingBox = Template.BoundingBox;

            // The template's box is rotated on a clone, so the footprint matches how items are
            // actually placed.
            if (ItemRotation != null)
                boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.TransformClone(boundingBox, ItemRotation);

            var barSize = new Size2(boundingBox.Size.X1, boundingBox.Size.X3);

            DoDeploy(count, surfaceSize, barSize, true);

            // Each padding is the larger of half the item footprint and the centering padding. For
            // example, width 10, WidthStep 2 and WidthCount 4 give (10 - 6) / 2 = 2; with a
            // footprint of 1 the padding stays 2.
            double leftPadding = System.Math.Max(barSize.Width / 2,
                ComputePadding(surfaceSize.Width, WidthStep, WidthCount));
            double frontPadding = System.Math.Max(barSize.Height / 2,
                ComputePadding(surfaceSize.Height, DepthStep, DepthCount));

            // Both paddings are set while regeneration is skipped, so the single Regenerate below
            // rebuilds the grid once with both values. The previous flag is restored rather than
            // forced to false.
            bool skipRegeneration = SkipRegeneration;
            SkipRegeneration = true;
            LeftPadding = leftPadding;
            FrontPadding = frontPadding;
            SkipRegeneration = skipRegeneration;
            // Active only for this one regeneration, then switched off again.
            ForgetPropertiesOnRegeneration = true;
            Regenerate();
            ForgetPropertiesOnRegeneration = false;
        }

        /// <summary>
        /// Keeps count and step and sets the chosen padding so the grid is centered on that axis.
        /// ComputePadding returns 0 when the grid is wider than the surface.
        /// </summary>
        public void CenterPadding(bool frontPadding)
        {
            Size2 surfaceSize = UsableRectangle;

            if (surfaceSize.IsNaN)
                return;

            if (frontPadding)
                FrontPadding = ComputePadding(surfaceSize.Height, DepthStep, DepthCount);

            else
                LeftPadding = ComputePadding(surfaceSize.Width, WidthStep, WidthCount);
        }

        /// <summary>
        /// The opposite of CenterPadding: it keeps the padding and count and derives the step. For
        /// example, count 3, length 10 and padding 1 give (10 - 2) / 2 = 4.
        /// </summary>
        public void CenterValuedPadding(bool frontPadding)
        {
            Size2 surfaceSize = UsableRectangle;

            if (surfaceSize.IsNaN)
                return;

            if (frontPadding)
                DepthStep = ComputeStepByPadding(DepthCount, surfaceSize.Height, FrontPadding);
            else
                WidthStep = ComputeStepByPadding(WidthCount, surfaceSize.Width, LeftPadding);
        }

        public void MinimizePadding(bool frontPadding)
        {
            // Without a template or its bounding box, the padding becomes 0. The template box is
            // used as is, without ItemRotation.
            Vector3 barSize = Vector3.Zero;

            if (Template != null && Template.BoundingBox != null)
                barSize = Template.BoundingBox.Size;

            if (frontPadding)
                FrontPadding = barSize.X3 / 2;
            else
                LeftPadding = barSize.X1 / 2;
        }

        public void ComputeCountFromStep(bool widthCount, bool depthCount, bool recalculatePadding)
        {
            // Both NaN and Zero rectangles are rejected, because the count math would divide a
            // meaningless size.
            if (UsableRectangle.IsNaN || UsableRectangle == Size2.Zero)
                return;

            bool oldSkipPropertyChange = SkipRegeneration;
            // Setters below run with regeneration skipped, and the one Regenerate at the end
            // applies all changes. The flag is restored before that call so it is not suppressed.
            SkipRegeneration = true;

            if (widthCount && WidthStep > 0)
            {
                double step = WidthStep;

                if (recalculatePadding)
                {
                    // The count is fitted to the whole width and the padding is then centered. For
                    // example, width 10 and step 3 give count 3 and padding (10 - 6) / 2 = 2.
                    WidthCount = ComputeCount(UsableRectangle.Width, step);
                    LeftPadding = ComputePadding(UsableRectangle.Width, step, WidthCount);
                }
                else
                {
                    double availableSpace = UsableRectangle.Width - LeftPadding;
                    // The padding is kept and as many items as fit after it are counted, at least
                    // 1. For example, width 10, padding 1 and step 3 give (int)3 + 1 = 4.
                    WidthCount = System.Math.Max(1, (int)(availableSpace / step) + 1);
                }
            }

            if (depthCount && DepthStep > 0)
            {
                double step = DepthStep;

                if (recalculatePadding)
                {
                    DepthCount = ComputeCount(UsableRectangle.Height, step);
                    FrontPadding = ComputePadding(UsableRectangle.Height, step, DepthCount);
                }
                else
                {
                    double availableSpace = UsableRectangle.Height - FrontPadding;
                    DepthCount = System.Math.Max(1, (int)(availableSpace / step) + 1);
                }
            }

            SkipRegeneration = oldSkipPropertyChange;

            Regenerate();
        }

        /// <summary>
        /// Non-positive input yields 1. Rounding to four decimals before truncating absorbs
        /// floating error: 2.99999 becomes 3, while 3.6 still truncates to 3.
        /// </summary>
        public static int ComputeCount(double distance, double step)
        {
            if (distance <= 0 || step <= 0)
                return 1;

            return System.Math.Max(1,
                (int)System.Math.Round(distance / step, 4));
        }

        /// <summary>
        /// Splits the space left after count - 1 gaps evenly between both sides. For example, (10,
        /// 3, 4) gives (10 - 9) / 2 = 0.5, and (10, 3, 5) gives -1, clamped to 0.
        /// </summary>
        public static double ComputePadding(double distance, double step, int count)
        {
            if (distance <= 0 || count <= 0 || step <= 0)
                return 0;

            double padding = (distance - step * (count - 1)) / 2;

            return System.Math.Max(0, padding);
        }

        /// <summary>
        /// Count 0 leaves the step unchanged, and count 1 uses half the size. Otherwise count - 1
        /// gaps fill the space between both paddings; if that is not positive, only one padding is
        /// subtracted. For example, size 10 and count 4 give step 2 with padding 2, and (10 - 6) /
        /// 3 ≈ 1.33 with padding 6.
        /// </summary>
        public static void RecomputeStep(int count, double size, ref double step, double padding)
        {
            switch (count)
            {
                case 0:
                    break;
                case 1:
                    step = size / 2;
                    break;
                default:
                    {
                        double testStep = (size - (padding * 2)) / System.Math.Max(count - 1, 1);

                        if (testStep > 0)
                            step = testStep;
                        else
                            step = (size - padding) / System.Math.Max(count - 1, 1);
                    }
                    break;
            }
        }

        public void ComputeStepFromCount(bool depthCount, bool canChangePadding)
        {
            // The rectangle is read into a local only for the guard. The later reads go through
            // the cached property.
            Size2 rectangle = UsableRectangle;

            if (rectangle.IsNaN || UsableRectangle == Size2.Zero)
                return;

            // Properties cannot be passed by ref, so values are copied to locals, recomputed and
            // assigned back. Here SkipRegeneration is not raised, so each assignment goes through
            // its setter's normal change handling.
            if (depthCount)
            {
                if (canChangePadding)
                {
                    double depthStep = DepthStep;
                    double frontEndStartPadding = FrontPadding;
                    RecomputeStepAndPadding(DepthCount, UsableRectangle.Height, ref depthStep,
                        ref frontEndStartPadding);
                    DepthStep = depthStep;
                    FrontPadding = frontEndStartPadding;
                }
                else
                {
                    double depthStep = DepthStep;
                    RecomputeStep(DepthCount, UsableRectangle.Height, ref depthStep, FrontPadding);
                    DepthStep = depthStep;
                }
            }
            else
            {
                if (canChangePadding)
                {

                    double widthStep = WidthStep;
                    double leftPadding = LeftPadding;
                    RecomputeStepAndPadding(WidthCount, UsableRectangle.Width, ref widthStep, ref leftPadding);
                    WidthStep = widthStep;
                    LeftPadding = leftPadding;

                }
                else
                {
                    double widthStep = WidthStep;
                    RecomputeStep(WidthCount, UsableRectangle.Width, ref widthStep, LeftPadding);
                    WidthStep = widthStep;
                }
            }
        }

        /// <summary>
        /// Derives the count from the preferred step and the current padding, then refits the step
        /// so the count spans the surface exactly. For example, height 10, padding 1 and preferred
        /// step 3 give round(8 / 3) = 3 and step (10 - 2) / 2 = 4. Callers pass a positive
        /// preferred step; zero gives an infinite or NaN quotient, which Convert.ToInt32 rejects
        /// with OverflowException.
        /// </summary>
        public void ComputeCountFromPaddingAndPreferedStep(bool depth, double prefferedStep)
        {
            Size2 rectangle = UsableRectangle;

            // Only Zero is checked here. A NaN rectangle passes this check.
            if (rectangle == Size2.Zero)
                return;

            if (depth)
            {
                int count = System.Math.Max(1, Convert.ToInt32(System.Math.Round((rectangle.Height - (FrontPadding * 2)) / prefferedStep)));
                DepthCount = count;
                RecomputeStep(DepthCount, UsableRectangle.Height, ref prefferedStep, FrontPadding);
                DepthStep = prefferedStep;
            }
            else
            {
                int count = System.Math.Max(1, Convert.ToInt32(System.Math.Round((rectangle.Width - (LeftPadding * 2)) / prefferedStep)));
                WidthCount = count;
                RecomputeStep(WidthCount, UsableRectangle.Width, ref prefferedStep, LeftPadding);
                WidthStep = prefferedStep;

            }
        }

        /// <summary>
        /// The preferred padding only chooses the count; the padding actually stored is recomputed
        /// to center the grid. For example, height 10, step 3 and preferred 1 give round(8 / 3) =
        /// 3, then padding (10 - 6) / 2 = 2. Nothing changes when the step is not positive.
        /// </summary>
        public void ComputeCountFromStepAndPreferedPadding(bool depthCount, double prefferedPadding)
        {
            if (UsableRectangle.IsNaN || UsableRectangle == Size2.Zero)
                return;

            if (depthCount)
            {
                double depthStep = DepthStep;

                if (depthStep > 0)
                {
                    DepthCount =
                        System.Math.Max(1,
                            (int)System.Math.Round((UsableRectangle.Height - (prefferedPadding * 2)) / depthStep));
                    FrontPadding = ComputePadding(UsableRectangle.Height, depthStep, DepthCount);
                }
            }
            else
            {
                double widthStep = WidthStep;

                if (widthStep > 0)
                {
                    WidthCount = System.Math.Max(1,
                        (int)System.Math.Round((UsableRectangle.Width - (prefferedPadding * 2)) / widthStep));
                    LeftPadding = ComputePadding(UsableRectangle.Width, widthStep, WidthCount);
                }
            }
        }

        public override void OnActivated(IReader reader)
        {
            base.OnActivated(reader);

            // Data written by readers older than version 7 gets its transformation and child
            // layout rebuilt from the surface node.
            if (reader.Version < 7)
                UpdateLayout();

            RemoveTemporalToWorldTransformation();
        }


        public void UpdateTransformationFromSurfaceNode()
        {
            // Passes false, so a surface node without a parent still drives the transformation,
            // which the private default would refuse.
            UpdateTransformation(false);
        }

        public override void InvalidateCachedValues()
        {
            // Also drops this factory's two lazy caches, so the next read recomputes them from the
            // current surface.
            base.InvalidateCachedValues();
            _usableRectangle = Size2.NaN;
            _surfaceNormalTransformation = null;
        }

        /// <summary>
        /// When the helper reports a temporary to-world transformation on the surface node, its
        /// inverse is applied to the node and both helper properties are cleared. A node without
        /// one is left as is.
        /// </summary>
        public void RemoveTemporalToWorldTransformation()
        {
            if (!(SurfaceNode is {} surfaceNode))
                return;

            if (Helper.TmpToWorldTransformation(surfaceNode) is { } transformation)
            {
                surfaceNode.Transform(transformation.Inverse);
                surfaceNode.DP.ClearValueFast(Helper.InteractiveFactoryProperty);
                surfaceNode.DP.ClearValueFast(Helper.TmpTransformationProperty);
            }
        }

        /// <summary>
        /// Grid coordinates start at the padded rectangle corner, not the center. With width 10,
        /// left padding 2 and x = 0, the first column lands at -5 + 2 = -3.
        /// </summary>
        public override ITransformation<Vector3, double> CreateTransformation(double x, double y)
        {
            Size2 rect = UsableRectangle;
            x += -rect.Width / 2 + LeftPadding;
            y += -rect.Height / 2 + FrontPadding;

            return base.CreateTransformation(x, y);
        }

        /// <summary>
        /// Returns a rotation that takes the surface plane into X1–X3 with the normal along E2. For
        /// axis-aligned normals it rotates the normal onto E3 and then E3 onto E2.
        /// </summary>
        public static MatrixD3 CreateSurfaceNodeTransfomation(Vector3 normal)
        {
            MatrixD3 transformation;

            if (normal.IsAxisAligned())
            {
                transformation = MatrixD3.Identity;
                transformation.Append(MatrixD3.Rotation(normal, Vector3.E3, Vector3.Zero));
                transformation.Append(MatrixD3.Rotation(Vector3.E3, Vector3.E2, Vector3.Zero));

                return transformation;
            }

            // For other normals, the inverse of the rotation from E3 to the normal is followed by
            // the same E3 to E2 turn.
            var transformationItemOnRectangle = MatrixD3.RotationFromE3(normal).Inverse;
            transformationItemOnRectangle.Append(MatrixD3.Rotation(Vector3.E3, Vector3.E2, Vector3.Zero));

            var secondNormal = normal;

            // The horizontal part of the normal decides an extra half turn about E2. It applies
            // only when the normal has a vertical component, its horizontal part is not axis
            // aligned, and |X1| <= |X3|. For example, (0.3, 0.5, 0.8) has positive X3, so it is
            // rotated by -π.
            normal.X2 = 0;

            if (!normal.IsZero)
            {
                if (!normal.IsAxisAligned() && !DoubleHelper.Equal0(secondNormal.X2))
                {
                    normal.Normalize();

                    if (!(System.Math.Abs(normal.X1) > System.Math.Abs(normal.X3)))
                    {
                        if (normal.X3 > 0)
                            transformationItemOnRectangle.Rotate(Vector3.E2, -System.Math.PI);
                        else
                            transformationItemOnRectangle.Rotate(Vector3.E2, System.Math.PI);
                    }
                }
            }

            return transformationItemOnRectangle;

        }

        /// <summary>
        /// Builds a rotation about center that turns originalDirection toward desiredDirection,
        /// using the helper's angle between them.
        /// </summary>
        public static MatrixD3 Rotation(Vector3 originalDirection, Vector3 desiredDirection, Vector3 center)
        {
            // Calculate the rotation axis as the cross product of the original and desired directions.
            Vector3 axis = originalDirection.CrossProduct(desiredDirection);

            // If the cross product is too small, the directions are parallel or antiparallel.
            if (axis.NormSquared <= 1e-20)
                axis = originalDirection.Perpendicular;


            // Create the rotation transformation around the calculated axis.
            double angle = LorsaRa.Math.LinearAlgebra.Helper.Angle(originalDirection, desiredDirection);
            // MatrixD3.Rotation receives the negated angle, and the cross-product order fixes the
            // axis sense. Changing either one reverses the turn.
            var transformation = MatrixD3.Rotation(axis, -angle, center);

            return transformation;
        }

        /// <summary>
        /// Splits the grid into one single-row factory per depth row, each a clone moved by i
        /// steps. For example, FrontPadding 2 and DepthStep 3 give rows at 2, 5 and 8.
        /// </summary>
        public override GridNodeFactory<Vector3>[] ToRows()
        {
            GridNodeFactory<Vector3>[] factories = new GridNodeFactory<Vector3>[DepthCount];

            for (int i = 0; i < DepthCount; i++)
            {
                GridNodeOnSurfaceFactory daigramGroup = Clone() as GridNodeOnSurfaceFactory;
                // Turned off first, so setting the count and padding on the clone does not trigger
                // Recompute, which would refit step and padding and undo the offset.
                daigramGroup.RecomputeOnChange = false;
                daigramGroup.DepthCount = 1;
                daigramGroup.FrontPadding += i * daigramGroup.DepthStep;
                factories[i] = daigramGroup;
            }

            return factories;
        }

        /// <summary>
        /// Same as ToRows along the width axis. Each clone holds one column, shifted by i *
        /// WidthStep in LeftPadding.
        /// </summary>
        public override GridNodeFactory<Vector3>[] ToColumns()
        {
            GridNodeFactory<Vector3>[] factories = new GridNodeFactory<Vector3>[WidthCount];

            for (int i = 0; i < WidthCount; i++)
            {
                GridNodeOnSurfaceFactory daigramGroup = Clone() as GridNodeOnSurfaceFactory;
                daigramGroup.RecomputeOnChange = false;
                daigramGroup.WidthCount = 1;
                daigramGroup.LeftPadding += i * daigramGroup.WidthStep;
                factories[i] = daigramGroup;
            }

            return factories;
        }

        public override void GrowBoundingBoxByThisNode(ref Vector3 minCorner, ref Vector3 maxCorner,
            ITransformation<Vector3, double> transformation)
        {
            base.GrowBoundingBoxByThisNode(ref minCorner, ref maxCorner, transformation);

            // A template with no box or a zero half size would add nothing for each child.
            // Instead, each enabled child's origin is grown by a size of half the step, at least
            // 0.001, in X1 and X3.
            if (Template != null &&
                (Template.BoundingBox == null || Template.BoundingBox.HalfSize.IsZero))
            {
                Vector3 size = new Vector3(System.Math.Max(0.001, WidthStep / 2), 0,
                    System.Math.Max(0.001, DepthStep / 2));

                foreach (ISceneNode<Vector3> child in Children)
                {
                    if (!child.IsEnabled)
                        continue;

                    Vector3 t = Vector3.Zero;
                    // The child's origin is taken through its own transformation and then through
                    // the caller's, so the box is in the caller's frame.
                    child.Transformation?.TransformPoint(ref t);

                    if (transformation != null)
                    {
                        transformation.TransformPoint(ref t);
                    }

                    var box = LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox.CreateCorners(t, size);
                    LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper.Grow(box, ref minCorner, ref maxCorner, null);
                }
            }
        }

        protected int PreviousChildrenCount => _previousChildrenCount;

        protected override bool PrepareRegeneration()
        {
            // Records the count before the base rebuild. When the base declines, it is reset to 0
            // so AfterRegeneration does not compare against a stale value.
            _previousChildrenCount = ChildrenCount;

            if (base.PrepareRegeneration() == false)
            {
                _previousChildrenCount = 0;

                return false;
            }

            return true;
        }

        protected override void AfterRegeneration()
        {
            base.AfterRegeneration();

            // Raises ChildrenCount only when regeneration changed the number of enabled children,
            // passing the new and old values.
            if (PreviousChildrenCount != ChildrenCount)
                OnPropertyChanged(nameof(ChildrenCount), ChildrenCount,
                    PreviousChildrenCount);
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);

            switch (propertyName)
            {
                case nameof(LeftPadding):
                case nameof(FrontPadding):
                    // Padding changes move every item, so the grid is rebuilt without recording
                    // actions.
                    RegenerateWithSuppresedActionsStack();
                    break;
                case nameof(SurfaceNode):
                    // Moves the surface subscription from the old node to the new one before
                    // recomputing from the new surface.
                    if (oldValue is IGeometryNode<Vector3> oldNode)
                        oldNode.PropertyChanged -= OnSurfaceNodePropertyChanged;
                    if (newValue is IGeometryNode<Vector3> newNode)
                        newNode.PropertyChanged += OnSurfaceNodePropertyChanged;

                    UpdateFromSurfaceNodeChange();
                    break;
                case nameof(GlobalTransformation):
                    // Regenerates only when the surface sits under a different parent, since then
                    // a move of this factory changes where children land relative to the surface.
                    if (!TypeHelper.IsNull(SurfaceNode) && Parent != SurfaceNode.Parent)
                        RegenerateWithSuppresedActionsStack();
                    break;
                case nameof(Parent) when Parent != null:
                    RegenerateWithSuppresedActionsStack();
                    break;
                case nameof(ItemRotation):
                    RegenerateWithSuppresedActionsStack();
                    break;
            }

            // Recompute derives the other grid values from the changed one. _skipChange stops the
            // chain: WidthCount sets WidthStep, which would otherwise call ComputeCountFromStep
            // and reset WidthCount.
            if (!SkipRegeneration && !_skipChange && RecomputeOnChange)
                Recompute(this, ref _skipChange, propertyName);
        }

        /// <summary>
        /// Removes children that are not fully over the surface. The surface is made intersectable
        /// in the frame given by the inverse of its temporary to-world transformation, and the
        /// plane normal is brought into that same frame as the test direction.
        /// </summary>
        protected override void RemoveInvalidChildren()
        {
            if (SurfaceNode?.Geometry == null)
                return;

            MatrixD3 toParentMatrix;

            // When the surface has no parent but this factory does, child positions are taken back
            // out of the factory parent's global frame before testing.
            if (TypeHelper.IsNull(SurfaceNode.Parent) && Parent != null)
                toParentMatrix = Parent.InverseGlobalTransformation.ToMatrixD3();
            else
                toParentMatrix = MatrixD3.Identity;

            var surfaceNodeTransformationInverted =
                (Helper.TmpToWorldTransformation(SurfaceNode)).ToMatrixD3().Inverse;

            var surfaceNodeIntersectable =
                ((IIntersectableSource<Vector3>) SurfaceNode).CreateIntersectable(
                    surfaceNodeTransformationInverted);

            var direction = LorsaRa.Modelling.Scene.Nodes.D3.Helper.WorldSpacePlaneNormal(SurfaceNode);

            surfaceNodeTransformationInverted.TransformVector(ref direction);

            List<Vector3> testedPoints = new List<Vector3>();

            // Iterates from the end so that RemoveAt does not shift children not yet visited. This
            // records indexes in descending order.
            for (int i = Children.Count - 1; i >= 0; --i)
            {
                ISceneNode<Vector3> node = Children[i];

                // The list is cleared and refilled for each child, then moved into the test frame
                // in place.
                AddTestedPoints(node, testedPoints);

                (node.GlobalTransformation.ToMatrixD3() * toParentMatrix).TransformPoints(testedPoints);

                if (!AllPointsIntersect(testedPoints, direction, surfaceNodeIntersectable))
                {
                    Children.RemoveAt(i);
                    InvalidIndexes.Add(i);
                }
            }

            // Reversed so the recorded indexes end up in ascending order.
            InvalidIndexes.Reverse();
        }

        protected virtual void UpdateLayout()
        {
            // Clears the caches and rebuilds Transformation from the surface before regenerating.
            InvalidateUsableRectangle();
            UpdateTransformation();

            ISceneNode<Vector3>[] originalsChildren = Children.ToArray();

            Regenerate();

            // Only when regeneration produced the same number of children are the original child
            // objects kept, taking the new placements. Otherwise the regenerated children remain.
            if (originalsChildren.Length != Children.Count)
                return;

            for (int i = 0; i < Children.Count; i++)
            {
                originalsChildren[i].Transformation = Children[i].Transformation;
                Children[i] = originalsChildren[i];
            }
        }

        protected override object DoClone(object context)
        {
            GridNodeOnSurfaceFactory clone = base.DoClone(context) as GridNodeOnSurfaceFactory;

            // A surface without a parent is cloned along with the factory and subscribed to the
            // clone's handler. A parented surface stays shared, and the clone's existing reference
            // gets the clone's handler.
            if (SurfaceNode != null)
            {

                if (SurfaceNode.Parent == null)
                {
                    clone._surfaceNode = SurfaceNode.Clone() as IGeometryNode<Vector3>;
                    clone._surfaceNode.PropertyChanged += clone.OnSurfaceNodePropertyChanged;

                }
                else
                    clone._surfaceNode.PropertyChanged += clone.OnSurfaceNodePropertyChanged;

            }

            // Caches are reset so the clone computes them from its own surface reference.
            clone._surfaceNormalTransformation = null;
            clone._usableRectangle = Size2.NaN;

            return clone;
        }

        /// <summary>
        /// Count 1 places the single item in the middle (step = half the length). Otherwise the
        /// gaps fill the length between both paddings, clamped at 0. For example, count 5, length
        /// 10 and padding 1 give 8 / 4 = 2.
        /// </summary>
        protected static double ComputeStepByPadding(int count, double lenght, double padding)
        {
            if (count == 1)
                return lenght / 2;
            return System.Math.Max(0, (lenght - (2 * padding)) / (count - 1));
        }

        protected void RegenerateWithSuppresedActionsStack()
        {
            // Skipped when the parent reports a copy id, so nothing is regenerated while in that
            // state.
            if (this.Parent != null && this.Parent.ContainsCopyId())
                return;

            using (BuildingDesignInitialization.SuppressCurrentActionStack())
                Regenerate();
        }

        /// <summary>
        /// Like RecomputeStep, but it may also move the padding: count 1 centers with padding and
        /// step both at half the size. When both paddings leave no room, the padding is halved. For
        /// example, size 10, padding 6 and count 3 give step (10 - 6) / 2 = 2 and padding 3.
        /// </summary>
        protected virtual void RecomputeStepAndPadding(int count,
            double size, ref double step, ref double padding)
        {
            switch (count)
            {
                case 0:
                    break;
                case 1:
                    padding = size / 2;
                    step = size / 2;
                    break;
                default:
                    {
                        double testStep = (size - (padding * 2)) / System.Math.Max(count - 1, 1);

                        if (testStep > 0)
                            step = testStep;
                        else
                        {
                            testStep = (size - padding) / System.Math.Max(count - 1, 1);
                            step = testStep;
                            padding = padding / 2;
                        }

                    }

                    break;
            }
        }

        protected virtual bool ShouldRecomputeOnSurfaceNodeChange()
        {
            // Reads the base flag directly, so surface changes recompute counts only when
            // regeneration is not suppressed and RecomputeOnChange is on.
            return base.SkipRegeneration == false && _recomputeOnChange;
        }

        private void UpdateTransformation(bool surfaceNodeMustHaveParent = true)
        {
            // Returns without change when there is no surface, or when a parent is required and
            // the surface has none.
            if (TypeHelper.IsNull(SurfaceNode))
                return;

            if (surfaceNodeMustHaveParent && TypeHelper.IsNull(SurfaceNode.Parent))
                return;

            IGeometry<Vector3> surfaceGeometry = SurfaceNode.Geometry;


            if (surfaceGeometry is IPlanarGeometry && (surfaceGeometry as ISurface<Vector3>).IsValidSurface &&
                SurfaceNormalTransformation != null)
            {
                // The inverse normal rotation takes the rotated rectangle frame back to the
                // plane's orientation, then translates it to the surface bounding box position.
                Vector3 position = (surfaceGeometry as IPlanarGeometry).BoundingBox.Position;

                ITransformation<Vector3, double> transformation = SurfaceNormalTransformation.Inverse;
                transformation = transformation.Append(MatrixD3.Translation(position));

                // A parented surface is taken into world space through its global transformation
                // and then into this factory's parent space. An unparented surface uses only its
                // local transformation.
                if (!TypeHelper.IsNull(SurfaceNode.Parent))
                {
                    if (SurfaceNode.GlobalTransformation != null)
                        transformation = transformation.Append(SurfaceNode.GlobalTransformation);

                    if (Parent != null && Parent.GlobalTransformation != null)
                        transformation = transformation.Append(Parent.InverseGlobalTransformation);
                }
                else if (SurfaceNode.Transformation != null)
                    transformation = transformation.Append(SurfaceNode.Transformation);

                // Transformation is assigned with regeneration skipped and the previous flag
                // restored, so only the explicit Regenerate below rebuilds children.
                bool oldSkipRegeneration = SkipRegeneration;
                SkipRegeneration = true;
                // The height offset from 0 to Height is appended, so a non-zero Height keeps the
                // grid lifted along the normal.
                Transformation = transformation.Append(GetHeightChangeTransformation(0, Height));
                SkipRegeneration = oldSkipRegeneration;

                Regenerate();
            }
        }

        private MatrixD3 GetHeightChangeTransformation(double oldHeight, double newHeight)
        {
            // Equal heights give the identity. Otherwise the Y offset is rotated by the current
            // Transformation, the one in place before any new assignment.
            if (oldHeight == newHeight)
                return MatrixD3.Identity;

            Vector3 translation = new Vector3(0, newHeight - oldHeight, 0);

            Transformation?.TransformVector(ref translation);

            return MatrixD3.Translation(translation);
        }

        private void InvalidateUsableRectangle()
        {
            // Clears both caches together, since the rectangle is computed through the normal
            // transformation.
            _surfaceNormalTransformation = null;
            _usableRectangle = Size2.NaN;
        }

        private void OnSurfaceNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The surface moved, so the rectangle and this factory's placement are rebuilt.
                case nameof(Transformation):
                    InvalidateUsableRectangle();
                    UpdateTransformation();
                    break;
                case nameof(Parent):
                    // Reacts only when the surface gained a parent. Losing one is ignored.
                    if (SurfaceNode.Parent != null)
                        UpdateFromSurfaceNodeChange();
                    break;
                default:
                    // Any property whose name starts with Geometry changes the shape. Counts are
                    // refitted, and then the grid is regenerated.
                    if (e.PropertyName.StartsWith("Geometry"))
                    {
                        UpdateFromSurfaceNodeChange();
                        Regenerate();
                    }

                    break;
            }
        }

        private void UpdateFromSurfaceNodeChange()
        {
            // Does nothing when the parent reports a copy id, matching
            // RegenerateWithSuppresedActionsStack.
            if (Parent != null && Parent.ContainsCopyId())
                return;

            InvalidateUsableRectangle();
            UpdateTransformation();

            if (ShouldRecomputeOnSurfaceNodeChange())
            {
                _skipChange = true;
                // Refits both counts from the current steps, keeping paddings. _skipChange keeps
                // the resulting count changes from running Recompute.
                ComputeCountFromStep(true, true, false);
                _skipChange = false;
            }
        }

        /// <summary>
        /// Maps the changed property to the dependent values. A count change refits the step and
        /// may move padding. A step change refits the count and centers the padding. A padding
        /// change refits only the step. The ref flag is the group's _skipChange, raised around each
        /// call and without action recording.
        /// </summary>
        private static void Recompute(GridNodeOnSurfaceFactory group, ref bool skipPropertyChange,
            string propertyName)
        {
            switch (propertyName)
            {
                case nameof(WidthCount):
                    skipPropertyChange = true;

                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeStepFromCount(false, true);


                    skipPropertyChange = false;
                    break;
                case nameof(DepthCount):
                    skipPropertyChange = true;

                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeStepFromCount(true, true);


                    skipPropertyChange = false;
                    break;
                case nameof(WidthStep):
                    skipPropertyChange = true;

                    // The first two arguments select the axis: a WidthStep change recomputes only
                    // WidthCount, and a DepthStep change (below) only DepthCount.
                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeCountFromStep(true, false, true);

                    skipPropertyChange = false;
                    break;
                case nameof(DepthStep):
                    skipPropertyChange = true;

                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeCountFromStep(false, true, true);

                    skipPropertyChange = false;
                    break;
                case nameof(LeftPadding):
                    skipPropertyChange = true;

                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeStepFromCount(false, false);

                    skipPropertyChange = false;
                    break;
                case nameof(FrontPadding):
                    skipPropertyChange = true;

                    using (BuildingDesignInitialization.SuppressCurrentActionStack())
                        group.ComputeStepFromCount(true, false);

                    skipPropertyChange = false;
                    break;
            }
        }

        protected static void AddTestedPoints(ISceneNode<Vector3> node, List<Vector3> testedPoints)
        {
            // Collects, for a child and all its descendants, sample points of each geometry in the
            // child's frame. Lines give their ends, boxes and ellipses their transformed corners,
            // and polylines and polygons their points.
            testedPoints.Clear();

            foreach (var geometryNode in node.ThisAndAllChildren().OfType<IGeometryNode<Vector3>>())
            {
                int index = testedPoints.Count;
                IGeometry<Vector3> geometry = geometryNode.Geometry;

                if (geometry is Line line)
                {
                    testedPoints.Add(line.Start);
                    testedPoints.Add(line.End);
                }
                else if (geometry is Rectangle rectangle)
                    testedPoints.AddRange(rectangle.TransformedCorners);
                else if (geometry is Cuboid cuboid)
                    testedPoints.AddRange(cuboid.TransformedCorners);
                else if (geometry is Ellipse ellipse)
                    testedPoints.AddRange(ellipse.TransformedCorners);
                else if (geometry is Ellipsoid ellipsoid)
                    testedPoints.AddRange(ellipsoid.TransformedCorners);
                else if (geometry is Polyline polyline)
                    testedPoints.AddRange(polyline.Points);
                else if (geometry is Polygon polygon)
                    testedPoints.AddRange(polygon.Points);
                else if (geometry is Point)
                    testedPoints.Add(Vector3.Zero);
                else
                {
                    // Any other geometry falls back to the corners of its oriented bounding box.
                    // Nothing is added when none exists.
                    var orientedBox = geometry.CreateOrientedBoundingBox(null);

                    if (orientedBox != null)
                        LorsaRa.Common.Collections.Helper.Add(testedPoints, orientedBox.Corners);
                }

                // Only the points just appended for this geometry node (from index on) are moved
                // into the child's frame.
                ITransformation<Vector3, double> transform =
                    LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(geometryNode, node);

                if (transform != null)
                    LorsaRa.Math.LinearAlgebra.Helper.TransformPoints(testedPoints, transform, index, testedPoints.Count - index);
            }

            // A child without geometry is tested at its origin rather than passing with an empty
            // list.
            if (testedPoints.Count == 0)
                testedPoints.Add(Vector3.Zero);
        }

        private static bool AllPointsIntersect(List<Vector3> testedPoints, Vector3 direction, IIntersectable<Vector3> surfaceNodeIntersectable,
        double tolerance = 1e-06)
        {
            // Every point must hit the surface along the direction within the tolerance. One miss
            // rejects the whole child.
            foreach (Vector3 item in testedPoints)
            {
                if (!surfaceNodeIntersectable.Intersects(item, direction, LineTypes.None, tolerance))
                    return false;
            }

            return true;
        }
    }
}
