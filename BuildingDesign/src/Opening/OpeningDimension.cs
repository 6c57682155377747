/*
 * A 2D dimension that carries a second label, BottomValue, drawn by its own text node next to the
 * base dimension's text. UpdateTextNode creates, positions or drops that node. Assigning
 * BottomTextNode keeps the Children collection in step with it, and changing BottomValue triggers
 * Update. The node is also included in the bounding region and in serialization. The static
 * helpers read an opening's parapet height and its height from the opening's scene node.
 */
using LorsaRa.Common;
using LorsaRa.Common.XML;

using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;

using LorsaRa.Modelling.Dimensions;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;

using BuildingDesign.Project;
using TextNode = LorsaRa.Modelling.Scene.Nodes.D2.TextNode;
using ProjectHelper = BuildingDesign.Project.Helper;

namespace BuildingDesign.Opening
{
    public class OpeningDimension : Dimension2
    {
        private string _bottomText;
        private TextNode _bottomTextNode;

        public OpeningDimension(TextMaterial<Vector2> textMaterial) : base(textMaterial)
        {
        }

        public string BottomValue
        {
            get
            {
                return _bottomText;
            }
            set
            {
                SetValue(nameof(BottomValue),
                    (_bottomText != value),
                    value,
                    ref _bottomText,
                    true);
            }
        }

        public TextNode BottomTextNode
        {
            get
            {
                return _bottomTextNode;
            }
            set
            {
                SetValue(nameof(BottomTextNode),
                    !(_bottomTextNode == value),
                    value,
                    ref _bottomTextNode,
                    true);
            }
        }

        /// <summary>
        /// The label's box is stretched toward both corners so the region covers almost the whole
        /// dimension. With CornerA=(0,0) and CornerB=(100,0), offset is (-98.5,0), so the points
        /// included are (98.5,0) and (1.5,0).
        /// </summary>
        public override void FillBoundingRegion(CompoundBoundingRegion<Vector2> compoundBoundingRegion)
        {
            base.FillBoundingRegion(compoundBoundingRegion);

            // Null when there is no bottom label; only the base region is filled in that case.
            OrientedBoundingBox<Vector2> textBox = BottomTextNode?.CreateOrientedBoundingBox(BottomTextNode?.GlobalTransformation);

            if (textBox != null)
            {
                Vector2 offset = (CornerA - CornerB) * 0.985;

                textBox.Include(CornerA - offset);
                textBox.Include(CornerB + offset);

                compoundBoundingRegion.Children.Add(textBox);
            }
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);

            data.Add(BottomValue,
                nameof(BottomValue),
                SerializationType.Element);

            data.Add(BottomTextNode,
                nameof(BottomTextNode),
                SerializationType.Element);
        }

        /// <summary>
        /// Parapet height is the X2 (vertical) part of the translation from the opening's frame to
        /// its room's frame.
        /// </summary>
        public static double GetParapetHeight(IGeometryNode<Vector3> openingNode)
        {
            ValidationHelper.ValidateNonNullArgument(openingNode, nameof(openingNode));

            ISceneNode<Vector3> roomNode = Project.Helper.Room(openingNode);
            MatrixD3 globalTransformation = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(openingNode, roomNode).ToMatrixD3();
            return globalTransformation.Offset.X2;
        }

        public static double GetOpeningHeight(IGeometryNode<Vector3> openingNode)
        {
            ValidationHelper.ValidateNonNullArgument(openingNode, nameof(openingNode));

            // The full X2 extent of the opening's bounding box, i.e. twice its half-size.
            return (openingNode.BoundingBox.HalfSize.X2 * 2);
        }

        /// <summary>
        /// Runs after the base text update. With a zero-length span or an empty BottomValue, the
        /// label is dropped, and the null assignment also removes the old node from Children.
        /// </summary>
        protected override void UpdateTextNode()
        {
            base.UpdateTextNode();

            Vector2 span = PointB - PointA;

            if (span.IsZero
                || string.IsNullOrEmpty(BottomValue))
            {
                BottomTextNode = null;
                return;
            }

            Vector2 outgoingDirection = OutgoingDirection;

            // A zero outgoing direction falls back to the perpendicular of the span, so the label
            // always has a side to move toward.
            if (outgoingDirection.IsZero)
            {
                outgoingDirection = span.Perpendicular;
            }

            outgoingDirection.Normalize();

            if (InvertText)
            {
                outgoingDirection.Negate();
            }

            TextNode bottomTextNode = BottomTextNode;

            // The node is reused across updates; a new one gets a clone of the text material, and
            // assigning it adds it to Children.
            if (bottomTextNode == null)
            {
                bottomTextNode = new TextNode(BottomValue,
                    TextMaterial.CloneWithChange(TextMaterial.Size,
                        TextMaterial.RelativePosition));

                BottomTextNode = bottomTextNode;
            }

            bottomTextNode.Value = BottomValue;

            Vector2 textDirection = ProjectHelper.GenerateTextDirection(outgoingDirection);
            Vector2 textOffset;

            // With inverted ends the label sits beyond a corner by half its width plus the end
            // size. Otherwise it starts at CornerA shifted by half the PointA→PointB span, e.g.
            // CornerA=(0,5) and span=(100,0) give (50,5).
            if (InvertEnds)
            {
                if (InvertEndsTextToRight)
                {
                    textOffset = CornerB + (textDirection * ((bottomTextNode.Size.Width / 2)
                            + DimensionEndSize));
                }
                else
                {
                    textOffset = CornerA - (textDirection * ((bottomTextNode.Size.Width / 2)
                            + DimensionEndSize));
                }
            }
            else
            {
                textOffset = CornerA + (span / 2);
            }

            // The label is moved against the outgoing direction by TextYOffset.
            textOffset -= (outgoingDirection * TextYOffset);

            // The first row holds the text direction, the second the outgoing direction and the
            // third the label position.
            bottomTextNode.Transformation = new MatrixD2(textDirection.X1,
                textDirection.X2,
                0,
                outgoingDirection.X1,
                outgoingDirection.X2,
                0,
                textOffset.X1,
                textOffset.X2,
                1);
        }

        protected override void DoOnPropertyChanged(string propertyName,
            object newValue = null,
            object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName,
                newValue,
                oldValue);

            // The old node is removed before the new one is added, so at most one bottom label is
            // a child.
            if (propertyName == nameof(BottomTextNode))
            {
                if (oldValue is ISceneNode<Vector2> oldNode)
                {
                    Children.Remove(oldNode);
                }

                if (newValue is ISceneNode<Vector2> newNode)
                {
                    Children.Add(newNode);
                }
            }
            else if (propertyName == nameof(BottomValue))
            {
                Update();
            }
        }

        /// <summary>
        /// Data holder that adds BottomValue to the base dimension data.
        /// </summary>
        public class OpeningDimensionData : Dimension2Data<Vector3>
        {
            public string BottomValue { get; set; }
        }

        public class Activator : Dimension2.Activator
        {
            /// <summary>
            /// Writes the backing fields directly, bypassing the setters, so loading raises no
            /// change notifications; the keys match those written by Serialize.
            /// </summary>
            public override void FillProperties(IDeserializationData data,
                object item)
            {
                base.FillProperties(data,
                    item);

                (item as OpeningDimension)._bottomText = data.GetPropertyValue<string>("BottomValue");
                (item as OpeningDimension)._bottomTextNode = data.GetPropertyValue<TextNode>("BottomTextNode");
            }
        }
    }
}
