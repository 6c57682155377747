/*
 * Draws rulers along the top and left edges of the adorned 3D view, labelling where the working
 * plane's snap grid meets those edges. Nothing is drawn unless the camera is orthographic and the
 * viewer has both viewport transforms. OnRender maps the working plane's origin and its E1 and E3
 * axes to the viewport, works out the pixel spacing of one snap step, and picks for each edge the
 * axis that crosses it most steeply. GenerateHorizontalTicks and GenerateVerticalTicks locate the
 * origin on the edge and the first tick's offset, then GenerateLines draws the ticks and labels,
 * reusing formatted texts between renders.
 */
using LorsaRa.Math.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using LorsaRa.Common;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Modelling.WorkingPlane;
using LorsaRa.Modelling.WPF.Scene;
using LorsaRa.Data;
using System.Numerics;
using Vector3 = LorsaRa.Math.LinearAlgebra.Vector3;
using Vector4 = LorsaRa.Math.LinearAlgebra.Vector4;
using LineTypes = LorsaRa.Math.LinearAlgebra.Geometry.LineTypes;
using static LorsaRa.Common.ApplicationSettings;
using System.Windows.Media.Media3D;
using BuildingDesign;
using LorsaRa.UI.WPF;
using System.Globalization;
using Point = System.Windows.Point;

namespace BuildingDesign.Project
{
    /// <summary>
    /// Visualize mouse position on working plane
    /// </summary>
    public class RullerAddorner : Adorner
    {
        private Typeface _typeFace;
        private Typeface _redTypeFace;

        /// <summary>
        /// Tick length in pixels; each tick runs from the inner ruler edge this far toward the
        /// screen border.
        /// </summary>
        private int _lineLenght;
        private int _textMargin;
        private int _borderWidth;
        /// <summary>
        /// Thickness of the top (_borderHeight) and left (_borderWidth) ruler strips; ticks that
        /// would land in the corner the strips share are not drawn.
        /// </summary>
        private int _borderHeight;

        private SceneNodeFactoryEditor _sceneNodeFactoryEditor;
        private Border _manipulatorMessageBorder;
        private ISceneViewer<Vector3> _sceneViewer;
        private ProjectViewModel _projectViewModel;
        /// <summary>
        /// Label cache keyed by the F0 text; it is cleared wholesale once it holds more than 500
        /// entries. The zero label is cached separately in _zeroText because it uses the bold face
        /// and ZeroFontBrush.
        /// </summary>
        private Dictionary<string, FormattedText> _textValues = new Dictionary<string, FormattedText>();
        private FormattedText _zeroText;

        public RullerAddorner(UIElement adornedElement, SceneNodeFactoryEditor sceneNodeFactoryEditor, Border manipulatorMessageBorder, ISceneViewer<Vector3> sceneViewer, ProjectViewModel projectViewModel) : base(adornedElement)
        {
            ValidationHelper.ValidateNonNullArgument(sceneViewer, "sceneViewer");
            ValidationHelper.ValidateNonNullArgument(projectViewModel, "projectViewModel");
            ValidationHelper.ValidateNonNullArgument(sceneNodeFactoryEditor, "sceneNodeFactoryEditor");
            ValidationHelper.ValidateNonNullArgument(manipulatorMessageBorder, "manipulatorMessageBorder");

            _projectViewModel = projectViewModel;
            _sceneViewer = sceneViewer;
            _sceneNodeFactoryEditor = sceneNodeFactoryEditor;
            _manipulatorMessageBorder = manipulatorMessageBorder;

            // Ruler colour is the rotator background with each RGB channel scaled by 1.4 to make
            // it brighter.
            Color defaultFontColor = Color.FromArgb(255, (byte)(DefaultMaterials.RotatorBackgroundColor.R * 1.4), (byte)(DefaultMaterials.RotatorBackgroundColor.G * 1.4), (byte)(DefaultMaterials.RotatorBackgroundColor.B * 1.4));

            LinePen = new Pen(new SolidColorBrush(defaultFontColor), 1.0);
            LinePen.MiterLimit = 1.0;
            // Pens are frozen once because the same instances are reused for every tick on every
            // render.
            LinePen.Freeze();

            RedLinePen = new Pen(BuildingDesign.Helper.BuildingDesignRed, 1.0);
            RedLinePen.MiterLimit = 1.0;
            RedLinePen.Freeze();

            BackroundBrush = new SolidColorBrush(System.Windows.Media.Colors.Black) { Opacity = 0.75 };

            _typeFace = new Typeface(new FontFamily("Calibri"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            _redTypeFace = new Typeface(new FontFamily("Calibri"), FontStyles.Normal, FontWeights.ExtraBold, FontStretches.Normal);

            _textMargin = 2;
            _lineLenght = 5;
            _borderWidth = 40;
            _borderHeight = 30;

            FontSize = 11.0;

            FontBrush = new SolidColorBrush(defaultFontColor);
            ZeroFontBrush = BuildingDesign.Helper.BuildingDesignRed;
        }

        public Brush FontBrush { get; private set; }
        public Brush ZeroFontBrush { get; private set; }
        public Brush BackroundBrush { get; private set; }
        public Pen LinePen { get; private set; }
        public Pen RedLinePen { get; private set; }
        public double FontSize { get; private set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if ((_sceneViewer.Camera as OrthographicCameraNode) is null)
                return;

            if (_sceneViewer.WorldToViewport is null || _sceneViewer.ViewportToWorld is null)
                return;

            MatrixD3 workingPlane = _projectViewModel.SceneEditor.WorkingPlane.GlobalTransformation.ToMatrixD3();
            Size size = AdornedElement.RenderSize;
            // The usable ruler length excludes the manipulator message bar and, when visible, the
            // factory editor panel, so the left ruler stops above them.
            size.Height -= _manipulatorMessageBorder.ActualHeight;
            if (_sceneNodeFactoryEditor.IsVisible)
                size.Height -= _sceneNodeFactoryEditor.ActualHeight;

            drawingContext.DrawRectangle(BackroundBrush, null, new Rect(_borderWidth, 0, size.Width, _borderHeight));
            drawingContext.DrawRectangle(BackroundBrush, null, new Rect(0, 0, _borderWidth, size.Height));

            // Composite map from working-plane coordinates to viewport pixels.
            MatrixD3 xyz2viewport = workingPlane * _sceneViewer.WorldToViewport.ToMatrixD3();

            Vector3 originOnViewport = xyz2viewport.TransformPoint(Vector3.Zero);
            Vector3 xDirection = xyz2viewport.TransformVector(Vector3.E1);
            Vector3 zDirection = xyz2viewport.TransformVector(Vector3.E3);

            xDirection.Normalize();
            zDirection.Normalize();

            // World length spanned by the full viewport width: a one-unit viewport vector mapped
            // back to world, times the width in pixels.
            double sceneDistance = Math.Abs(xyz2viewport.Inverse.TransformVector(Vector3.E1).Norm * size.Width);

            double viewportTickDistance = _projectViewModel.SceneEditor.WorkingPlane.Geometry.SnapPointsStep;
            //from distance to ticks
            double valueStep = size.Width / (sceneDistance / viewportTickDistance);

            // Example: a width of 800 px showing 20 world units with a snap step of 1 gives 20
            // steps of 40 px (valueStep), so 800/40+1 = 21 ticks are planned for the top ruler.
            int verticalTicksCount = (int)(size.Width / valueStep) + 1;
            int horizontalTicksCount = (int)(size.Height / valueStep) + 1;

            // While the message bar shows, the left ruler gets one tick fewer.
            if (_manipulatorMessageBorder.ActualHeight > 0)
                horizontalTicksCount -= 1;

            // The top ruler follows whichever plane axis has the larger viewport Y component (X2),
            // since that axis crosses the top edge most steeply. The left ruler below uses the
            // axis with the larger X component (X1).
            if (Math.Abs(zDirection.X2) > Math.Abs(xDirection.X2))
                GenerateHorizontalTicks(drawingContext, originOnViewport, zDirection, viewportTickDistance, valueStep, verticalTicksCount);
            else
                GenerateHorizontalTicks(drawingContext, originOnViewport, xDirection, viewportTickDistance, valueStep, verticalTicksCount);

            if (Math.Abs(xDirection.X1) > Math.Abs(zDirection.X1))
                GenerateVerticalTicks(drawingContext, originOnViewport, xDirection, viewportTickDistance, valueStep, horizontalTicksCount);

            else
                GenerateVerticalTicks(drawingContext, originOnViewport, zDirection, viewportTickDistance, valueStep, horizontalTicksCount);

        }

        /// <summary>
        /// As called from OnRender, valueStep receives the world snap step and viewportTickDistance
        /// the pixel spacing of one step; the body uses them that way.
        /// </summary>
        private void GenerateVerticalTicks(DrawingContext drawingContext, Vector3 originOnViewport, Vector3 horizontalDirection, double valueStep, double viewportTickDistance, int verticalTicksCount)
        {
            double yOrigin = GetYOrigin(originOnViewport, horizontalDirection);

            double radiusCorrectedViewportDistance = viewportTickDistance;
            // An axis crossing the vertical edge at a slant spreads its crossings by 1/|X1| along
            // the edge. When X1 is near zero the axis runs parallel to the edge, and the spacing
            // is left unscaled.
            if (Math.Abs(horizontalDirection.X1) > 1e-06)
                radiusCorrectedViewportDistance *= Math.Abs(1.0 / horizontalDirection.X1);

            // When the axis points toward negative viewport X, the sign flip makes the labels
            // count the other way.
            if (horizontalDirection.X1 < 0)
                valueStep *= -1;

            // Add 0.5 to make line in full pixel position.
            Point lineFirstPoint = new Point(_borderWidth, ComputeOffset(yOrigin, radiusCorrectedViewportDistance, out int inWorldOffsetMultiplier) + 0.5);

            // Labels are the snap value times 1000 and decrease by one step per tick downward. The
            // first value is the truncated quotient times the step, so the tick at yOrigin reads
            // 0.
            GenerateLines(drawingContext, lineFirstPoint, verticalTicksCount, radiusCorrectedViewportDistance, false, -valueStep * 1000, inWorldOffsetMultiplier * valueStep * 1000, FontSize);
        }

        private void GenerateHorizontalTicks(DrawingContext drawingContext, Vector3 originOnViewport, Vector3 verticalDirection, double valueStep, double viewportTickDistance, int horizontalTicksCount)
        {
            double xOrigin = GetXOrigin(originOnViewport, verticalDirection);

            double radiusCorrectedViewportDistance = viewportTickDistance;
            // Same slant correction as for the left ruler, using the Y component because this edge
            // is horizontal.
            if (Math.Abs(verticalDirection.X2) > 1e-06)
                radiusCorrectedViewportDistance *= Math.Abs(1.0 / verticalDirection.X2);

            if (verticalDirection.X2 < 0)
                valueStep *= -1;

            // Add 0.5 to make line in full pixel position.
            Point lineFirstPoint = new Point(ComputeOffset(xOrigin, radiusCorrectedViewportDistance, out int inWorldOffsetMultiplier) + 0.5, _borderHeight);

            // Example: xOrigin 130 and a spacing of 40 give an offset of 10 and a multiplier of 3.
            // For a step of 1, ticks at 10.5, 50.5, 90.5 and 130.5 then read -3000, -2000, -1000
            // and 0.
            GenerateLines(drawingContext, lineFirstPoint, horizontalTicksCount, radiusCorrectedViewportDistance, true, valueStep * 1000, -inWorldOffsetMultiplier * valueStep * 1000, FontSize);
        }

        private double GetYOrigin(Vector3 originOnViewport, Vector3 horizontalDirection)
        {
            Vector3 yOrigin = originOnViewport;
            // Intersects the line through the origin along the given axis with x = _borderWidth;
            // the resulting X2 is where the origin mark sits on the left ruler. The vector is
            // seeded with the origin before the call fills it by ref.
            Line.XValueIntersection(_borderWidth, originOnViewport, horizontalDirection, LineTypes.Line, 1e-3, ref yOrigin);
            return yOrigin.X2;
        }

        private double GetXOrigin(Vector3 originOnViewport, Vector3 horizontalDirection)
        {
            Vector3 xOrigin = originOnViewport;
            // Counterpart for the top ruler: intersects with y = _borderHeight and returns the X1
            // of that point.
            Line.YValueIntersection(_borderHeight, originOnViewport, horizontalDirection, LineTypes.Line, 1e-3, ref xOrigin);
            return xOrigin.X1;
        }

        private void GenerateLines(DrawingContext drawingContext, Point onViewportStart, int numberOfLines, double distanceBetweenLines, bool horizontal, double inWorldStep, double inWorldOrigin, double fontSize)
        {
            // More than 50 ticks draws nothing at all, not a clipped set.
            if (numberOfLines > 50)
                return;

            Point a = onViewportStart;
            Point b = horizontal ? new Point(a.X, a.Y - _lineLenght) : new Point(a.X - _lineLenght, a.Y);

            double backgroundWidth = _borderWidth;
            double backgroundHeight = _borderHeight;

            double inWorldValue = inWorldOrigin;
            for (int i = 0; i < numberOfLines; i++)
            {
                bool generateLine = true;
                if (horizontal)
                {
                    // Ticks at or inside the corner strip are skipped but still advance position
                    // and value, so later labels stay aligned.
                    generateLine = a.X > backgroundWidth;
                }
                else
                {
                    generateLine = a.Y > backgroundHeight;
                }

                if (generateLine)
                {
                    string str = inWorldValue.ToString("F0");

                    FormattedText formattedText;

                    // The tick whose value is within 1e-6 of zero gets the red pen and a bold
                    // label, which is built once and reused.
                    if (DoubleHelper.Equal(inWorldValue, 0.0, 1e-6))
                    {
                        drawingContext.DrawLine(RedLinePen, a, b);

                        if (_zeroText == null)
                        {
                            _zeroText = new FormattedText(str, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, _redTypeFace, fontSize, ZeroFontBrush, AppInitialization.Instance.DpiRatio);
                            _zeroText.TextAlignment = TextAlignment.Center;
                        }
                        formattedText = _zeroText;
                    }
                    else
                    {
                        if (!_textValues.TryGetValue(str, out formattedText))
                        {
                            if (_textValues.Count > 500)
                                _textValues.Clear();

                            formattedText = new FormattedText(str, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, _typeFace, fontSize, FontBrush, AppInitialization.Instance.DpiRatio);
                            formattedText.TextAlignment = TextAlignment.Center;
                            _textValues[str] = formattedText;
                        }

                        drawingContext.DrawLine(LinePen, a, b);
                    }

                    // Text alignment is centred, so the x given is the label's centre. Adding half
                    // the width places top labels just right of their tick, and left labels are
                    // centred 8 px inside the strip edge and vertically on the tick.
                    if (horizontal)
                        drawingContext.DrawText(formattedText, new Point(b.X + (formattedText.Width / 2), _textMargin + (formattedText.Height / 2)));
                    else
                        drawingContext.DrawText(formattedText, new Point(backgroundWidth - 8, b.Y - (formattedText.Height / 2) - 0.5));
                }

                if (horizontal)
                {
                    a.X += distanceBetweenLines;
                    b.X += distanceBetweenLines;
                }
                else
                {
                    a.Y += distanceBetweenLines;
                    b.Y += distanceBetweenLines;
                }

                inWorldValue += inWorldStep;
            }
        }

        private static double ComputeOffset(double onViewportOrigin, double step, out int inWorldOffsetMultiplier)
        {
            // Splits the origin into whole steps and a remainder. Truncation is toward zero, so a
            // negative origin gives a negative offset and the first ticks fall before the ruler
            // start, where GenerateLines skips them. Example: origin -30 and step 40 give a
            // multiplier of 0 and an offset of -30.
            double division = onViewportOrigin / step;
            inWorldOffsetMultiplier = (int)division;
            return (division - inWorldOffsetMultiplier) * step;
        }
    }
}
