/*
 * Labels each room node with its dotted position path, drawn as a text mesh lying on the room's
 * first floor surface. The viewer only creates View instances. Each View builds the text from the
 * position property of the node and its parents, sizes the font from the floor's extent, and
 * places the text at a point inside the floor. Sizing and placement each repeat the same floor
 * lookup and chord analysis. When there is no text or no surface they return null or zero, which
 * suppresses the material, the mesh or the transformation.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Views;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Viewers.D3;
using LorsaRa.Modelling.Sharpdx.Direct3D9.Views;
using BuildingDesign.Project;
using BuildingDesign.Room;
using System;
using System.Collections.Generic;
using System.Linq;
using FontStyles = LorsaRa.Modelling.Materials.FontStyles;
using FontWeights = LorsaRa.Modelling.Materials.FontWeights;

namespace BuildingDesign.Viewers.D3D9;

public class RoomPositionNodeViewer : TextMeshNodeViewer<Vector3>
{
    #region Constructors

    public RoomPositionNodeViewer(double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily = "Calibri", double fontSizeRatio = 1) : base(interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
    {
    }

    #endregion

    /// <summary>
    /// Matches on the node's semantic string alone, so any node tagged "Room" is accepted even if
    /// it is not a Room.Room instance. Such a node later finds no surface, so it gets no font size
    /// and no transformation.
    /// </summary>
    public override bool IsCompatible(LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> sceneNode)
    {
        return sceneNode.Semantic() == "Room";
    }

    public override LorsaRa.Modelling.Scene.Views.ISceneNodeView<Vector3> CreateView(LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> node, LorsaRa.Modelling.Scene.Viewers.ISceneViewer<Vector3> sceneViewer) => new View(node, this, sceneViewer, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, FontSizeRatio);

    #region View

    public class View : TextMeshNodeView<Vector3>
    {
        public View(LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> sceneNode, RoomPositionNodeViewer sceneNodeViewer, LorsaRa.Modelling.Scene.Viewers.ISceneViewer<Vector3> sceneViewer, double interpolationTolerance, bool createOutlineMesh, string fallbackFontFamily, double fontSizeRatio) : base(sceneNode, sceneNodeViewer, sceneViewer, interpolationTolerance, createOutlineMesh, fallbackFontFamily, fontSizeRatio)
        {
        }

        /// <summary>
        /// A material is supplied only when creation is allowed. A non-positive size from
        /// GetFontSize (no position text or no usable floor surface) yields null; otherwise the
        /// text is black and middle-centered.
        /// </summary>
        protected override LorsaRa.Modelling.Scene.Materials.TextMaterial<Vector3> GetMaterial(LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> sceneNode, bool canCreate)
        {
            if (canCreate)
            {
                var fontSize = GetFontSize();
                if (fontSize <= 0)
                {
                    return null;
                }

                return Project.Helper.CreateTextMaterial(Colors.Black, fontSize, RelativePositions.MiddleCenter);
            }

            return null;
        }

        /// <summary>
        /// Reads the position property from each node in the sequence WithParents returns, drops
        /// null or empty values, reverses the order and joins with dots. For example, if that
        /// sequence yields "3", "", "B", "1", the result is "1.B.3".
        /// </summary>
        public static string GetCompletePositionText(LorsaRa.Modelling.Scene.Nodes.ISceneNode<Vector3> sceneNode)
        {
            return sceneNode.WithParents().Select(n => n.Value<string>(Project.Helper.PositionProperty)).Where(p => !string.IsNullOrEmpty(p)).Reverse().ToText(t => t, ".");
        }

        public override TextMeshData CreateTextMeshData()
        {
            string value = GetCompletePositionText(SceneNode);
            if (string.IsNullOrEmpty(value))
                return null;
            // Measures the text in Arial at the material's size. This relies on ActualMaterial
            // being set, since its Size is read without a check.
            var text2dSize = TextNode<Vector2>.TextMeasurement.Measure(value, "Arial", ActualMaterial.Size, FontWeights.Normal, FontStyles.Normal, 0, 1);
            return TextMeshData.CreateTextMeshData(value, ActualMaterial, text2dSize, InterpolationTolerance, CreateOutlineMesh, FallbackFontFamily, FontSizeRatio);
        }

        public override ITransformation<Vector3, double> GetNodeTransformation() => GetTransformationAndFontSize();

        /// <summary>
        /// Returns null unless the node has position text and is a Room.Room whose first floor node
        /// carries an ISurface geometry. The result maps the chosen middle point from floor-local
        /// coordinates to world space.
        /// </summary>
        protected ITransformation<Vector3, double> GetTransformationAndFontSize()
        {
            if (string.IsNullOrEmpty(GetCompletePositionText(SceneNode)))
            {
                return null;
            }

            var room = SceneNode as Room.Room;
            var firstRoomFloorNode = room == null ? null : Helper.GetFirstFloorNode(room);
            var surface = firstRoomFloorNode?.Geometry as ISurface<Vector3>;
            if (surface == null)
            {
                return null;
            }

            Vector3 middle = Vector3.Zero;
            // Convex floors use the surface middle directly. For a non-convex floor that middle
            // may fall outside the outline, so for a Polygon it is replaced by the center of the
            // longest interior chord.
            if (surface.IsConvex())
            {
                middle = ((IExtrudable)surface).Middle;
            }
            else
            {
                middle = ((IExtrudable)surface).Middle;
                if (surface is LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon)
                {
                    List<Vector2> buffer = new();
                    List<Vector2> buffer2 = new();
                    var points2d = ((LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon)surface).Points.Select(p => p.X12).ToArray();
                    points2d.MinMaxCoordinates(out var min, out var max);
                    Vector2 c = (max + min) / 2;

                    // Casts a horizontal and a vertical line through the bounding-box center, each
                    // starting 1000 units before it, and gathers their crossings with the closed
                    // outline.
                    PolylineBase.IntersectionPoints(points2d, closed: true, buffer, c - new Vector2(1000, 0), Vector2.E1);
                    PolylineBase.IntersectionPoints(points2d, closed: true, buffer2, c - new Vector2(0, 1000), Vector2.E2);
                    // Crossings that coincide with outline vertices are dropped, so the remaining
                    // points can be read pairwise as entry and exit.
                    buffer2.Remove(p => points2d.Contains(p));
                    buffer.Remove(p => points2d.Contains(p));

                    GetPositionAndSize(buffer, out var position2dH, out var sizeH);
                    GetPositionAndSize(buffer2, out var position2dV, out var sizeV);
                    // Prefers the vertical chord when it is shorter than the horizontal one or
                    // when there is no horizontal chord; otherwise it uses the horizontal chord.
                    // If neither exists, the surface middle is kept. Z is 0 because the points are
                    // the polygon's X1/X2 coordinates.
                    if (sizeV > 0 && (sizeV < sizeH || sizeH <= 0))
                    {
                        middle = new Vector3(position2dV.X1, position2dV.X2, 0);
                    }
                    else if (sizeH > 0)
                    {
                        middle = new Vector3(position2dH.X1, position2dH.X2, 0);
                    }
                }
            }

            // Starts from the room's global transformation, then prepends the floor node's own
            // transformation and the translation to the middle, so the middle is taken in the
            // floor's local frame.
            var t = SceneNode.GlobalTransformation.ToMatrixD3();

            t.Prepend(((ISceneNode<Vector3>)firstRoomFloorNode).Transformation.ToMatrixD3());
            t.TranslatePrepend(middle);
            return t;
        }

        /// <summary>
        /// Has the same preconditions as GetTransformationAndFontSize. Convex floors use the
        /// bounding-box half extents. Polygon floors use half the longest horizontal and vertical
        /// chords, but only when a horizontal chord exists. Any other non-convex surface yields 0,
        /// so GetMaterial returns null and no label is made.
        /// </summary>
        protected double GetFontSize()
        {
            string value = GetCompletePositionText(SceneNode);
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            var room = SceneNode as Room.Room;
            var firstRoomFloorNode = room == null ? null : Helper.GetFirstFloorNode(room);
            var surface = firstRoomFloorNode?.Geometry as ISurface<Vector3>;
            if (surface == null)
            {
                return 0;
            }

            double fontSize = 0;
            if (surface.IsConvex())
            {
                var hs = ((IHaveBoundingRegion<Vector3>)surface).BoundingBox.HalfSize;
                fontSize = GetFontSize(hs.X1, hs.X2, value);
            }
            else if (surface is LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon)
            {
                List<Vector2> buffer = new();
                List<Vector2> buffer2 = new();
                var points2d = ((LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon)surface).Points.Select(p => p.X12).ToArray();
                points2d.MinMaxCoordinates(out var min, out var max);
                Vector2 c = (max + min) / 2;

                PolylineBase.IntersectionPoints(points2d, closed: true, buffer, c - new Vector2(1000, 0), Vector2.E1);
                PolylineBase.IntersectionPoints(points2d, closed: true, buffer2, c - new Vector2(0, 1000), Vector2.E2);
                buffer2.Remove(p => points2d.Contains(p));
                buffer.Remove(p => points2d.Contains(p));

                GetPositionAndSize(buffer, out _, out var sizeH);
                GetPositionAndSize(buffer2, out _, out var sizeV);
                if (sizeH > 0)
                    fontSize = GetFontSize(sizeH / 2, sizeV / 2, value);
            }


            return fontSize;
        }

        /// <summary>
        /// Reads the list as consecutive pairs (0–1, 2–3, ...) and reports the length and midpoint
        /// of the longest pair with non-zero length. An odd trailing point is ignored, and an empty
        /// list leaves size 0 at Vector2.Zero. Example: points (0,0), (2,0), (5,0), (9,0) give size
        /// 4 at (7,0).
        /// </summary>
        static void GetPositionAndSize(List<Vector2> buffer, out Vector2 position2d, out double size)
        {
            size = 0;
            position2d = Vector2.Zero;
            for (int i = 0; i < buffer.Count - 1; i += 2)
            {
                var v = buffer[i + 1] - buffer[i];
                if (!v.IsZero)
                {
                    var s = v.Norm;
                    if (s > size)
                    {
                        size = s;
                        position2d = (buffer[i + 1] + buffer[i]) / 2;
                    }
                }
            }
        }

        /// <summary>
        /// Picks a starting size that grows with the half width, measures the text at that size,
        /// then scales it by the smaller of halfWidth/textWidth and halfHeight/textHeight. Example:
        /// for text measuring 8 wide and 0.5 high with half extents 4 and 1, the ratios are 0.5 and
        /// 2, so the starting size is halved.
        /// </summary>
        static double GetFontSize(double halfWidth, double halfHeight, string value)
        {
            // With halfWidth 1 the logarithm term is 0, so the starting size is 1/8 meter
            // converted to WPF points.
            var fontSize = ((halfWidth + Math.Pow(Math.Log(halfWidth), 2)) / 8) * LorsaRa.Common.Helper.MeterToWPFPoint;
            var textSize = TextNode<Vector2>.TextMeasurement.Measure(value, "Arial", fontSize, FontWeights.Normal, FontStyles.Normal, 0, 1);

            var hfw = halfWidth / textSize.Width;
            var hfh = halfHeight / textSize.Height;
            return fontSize * Math.Min(hfw, hfh);
        }
    }

    #endregion
}
