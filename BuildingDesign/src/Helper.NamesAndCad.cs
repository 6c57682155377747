/*
 * Helper routines for the building-design application. They cover deleting a project's images and
 * creating folders, and converting positions and transformations between the scene's axes and CAD
 * axes for a WPF editor template. They load welcome-page messages from a compressed XML buffer,
 * and handle scene placement: zoom decisions, rendering offsets, point normalisation and child
 * ordering under road nodes. They also configure grid points on a room surface and build
 * undo/action names from products, scene nodes and modes. Each method stands alone, with no shared
 * state, so they can be called in any order.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.IO;
using LorsaRa.Common.Properties;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.WelcomePage;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Viewers;
using LorsaRa.Products;
using BuildingDesign.Computations;
using BuildingDesign.Project;
using BuildingDesign.Room;
using BuildingDesign.Tutorials;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace BuildingDesign
{
    public static partial class Helper
    {
        /// <summary>
        /// Deletes the images that are located in <see cref="path"/>.
        /// </summary>
        public static void DeleteImages(string path)
        {
            // Only the "Images" subfolder of the given path is touched, and only files directly
            // inside it. Subfolders are left alone, and a missing folder is a silent no-op.
            ValidationHelper.ValidateNonNullOrEmptyArgument(path, "path");
            path = System.IO.Path.Combine(path, "Images");
            if (!System.IO.Directory.Exists(path))
                return;

            // ToArray takes a snapshot of the file list first, so deleting files does not disturb
            // the enumeration.
            foreach (var item in System.IO.Directory.EnumerateFiles(path).ToArray())
            {
                DeploymentManager.TryDeleteFile(item);
            }
        }

        /// <summary>
        /// Maps scene axes to CAD axes as (x, y, z) -&gt; (x, -z, y), e.g. (1, 2, 3) -&gt; (1, -3,
        /// 2). ConvertPositionFromCAD undoes it exactly.
        /// </summary>
        public static Vector3 ConvertPositionToCAD(Vector3 position)
        {
            return new Vector3(position.X1, -position.X3, position.X2);
        }

        /// <summary>
        /// Inverse of ConvertPositionToCAD: (x, y, z) -&gt; (x, z, -y), so (1, -3, 2) returns to
        /// (1, 2, 3).
        /// </summary>
        public static Vector3 ConvertPositionFromCAD(Vector3 position)
        {
            return new Vector3(position.X1, position.X3, -position.X2);
        }

        public static DataTemplate CreateTransformationTemplate(string templateKey)
        {
            // FindResource throws if the key is absent. A resource that exists but is not a
            // DataTemplate yields null here.
            var templateForView = Application.Current.FindResource(
                new ComponentResourceKey(typeof (BuildingDesignInitialization), templateKey)) as DataTemplate;
            Binding viewValueBinding = ValueControl.CreateAssigningEditorBinding(null, null);
            // The forward converter turns the model transformation into CAD form for display, and
            // the backward one turns edited values back. Both swap AngleX2 and AngleX3, a swap
            // that is its own inverse. Only the offset differs in direction, so a round trip
            // restores the model value.
            viewValueBinding.Converter = new DelegateConverter(
                (t) =>
                    {
                        var transformation = (t as ITransformation<Vector3, double>).ToTransformationD3();
                        transformation.Offset = ConvertPositionToCAD(transformation.Offset);
                        var newAngle = transformation.AngleX3;
                        transformation.AngleX3 = transformation.AngleX2;
                        transformation.AngleX2 = newAngle;
                        return transformation;
                    },
                (t) =>
                    {
                        var model = (t as ITransformation<Vector3, double>).ToTransformationD3();
                        model.Offset = ConvertPositionFromCAD(model.Offset);
                        var newAngle = model.AngleX3;
                        model.AngleX3 = model.AngleX2;
                        model.AngleX2 = newAngle;
                        return model;
                    });
            var template = LorsaRa.UI.WPF.MVVM.Helper.CreateViewHostTemplate<TransformationD3, TransformationD3ViewModel>(
                templateForView, viewValueBinding);
            // The view's Viewport3D receives the edited item's "GlobalTransformation" property
            // through its Tag.
            template.VisualTree.SetBinding(Viewport3D.TagProperty, PropertyControl.CreateOtherItemPropertyBinding("GlobalTransformation", null));
            return template;
        }

        /// <summary>
        /// Reads data buffer and deserialize data stream into the welcome page message list.
        /// </summary>
        /// <param name="buffer">The data buffer represents welcome page message list.</param>
        public static Message[] ParseMessages(byte[] buffer)
        {
            // Stays null if reading or sorting throws, so callers must handle a null result as
            // well as an empty array.
            Message[] messageList = null;
            using (var csBuffer = new CompressedXmlBuffer(buffer))
            {
                // customize reader
                csBuffer.Reader.Initializators.Add(
                    reader =>
                        {
                            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
                            // Two keys are registered: the literal type name and the runtime type
                            // name, so streams naming either resolve to the same activator.
                            reader.Activators["BuildingDesign.Message"] = new Message.Activator();
                            reader.Activators[typeof(Message).ToString()] = new Message.Activator();
                            reader.Activators.AddArrayActivator<Message>();
                        });
                try
                {
                    var list = csBuffer.Query<Message>().ToList();
                    // Sort uses Message's default comparison, so the array comes back in that
                    // order rather than in stream order. A failing comparison lands in the catch
                    // below.
                    list.Sort();
                    messageList = list.ToArray();
                }
                catch (Exception ex)
                {
                    ApplicationLog.Instance.AddException(ex);
                }
            }
            return messageList;
        }

        /// <summary>
        /// Returns whether to zoom area node or not depending on their bounding boxes.
        /// </summary>
        /// <param name="areaBoundingBox">Bouning box of area node.</param>
        /// <param name="newNodeBoundingBox">Bounding box of node to be added to area node.</param>
        /// <returns>True to zoom if any of the corners of new node bounding box are outside the area node bounding box.</returns>
        public static bool ShouldZoom(IBoundingBox<Vector3> areaBoundingBox, IBoundingBox<Vector3> newNodeBoundingBox)
        {
            // A missing box never triggers a zoom.
            if (areaBoundingBox == null || newNodeBoundingBox == null)
            {
                return false;
            }

            foreach (var p in newNodeBoundingBox.Corners)
            {
                // Each corner's height (X2) is replaced by the area's own X2 position, so only the
                // horizontal X1/X3 extent is compared. For an area spanning X1 0..10, a corner at
                // X1 = 12 forces a zoom whatever its height.
                if (!areaBoundingBox.Intersects(new Vector3(p.X1, areaBoundingBox.Position.X2, p.X3), 1e-12))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mutates the list in place, so it needs a list whose elements can be assigned. An empty
        /// list is left as it is and the offset is zero.
        /// </summary>
        public static Vector3 FindOffsetAndMinimizeValues(this IList<Vector3> points)
        {
            ValidationHelper.ValidateNonNullArgument(points, "points");
            if (points.Count == 0)
            {
                return Vector3.Zero;
            }

            Vector3 min, max;
            LorsaRa.Math.LinearAlgebra.Helper.MinMaxCoordinates(points, out min, out max);
            // The offset is the existing point nearest the corner (min X1, min X2, max X3), not
            // that corner itself. For points (0,0,5) and (2,1,0), the target is (0,0,5), the
            // offset is (0,0,5), and the points become (0,0,0) and (2,1,-5).
            Vector3 offset = LorsaRa.Math.LinearAlgebra.Helper.ClosestTo(points, new Vector3(min.X1, min.X2, max.X3));
            for (int i = 0; i < points.Count; i++)
            {
                points[i] -= offset;
            }

            return offset;
        }

        /// <summary>
        /// Adds the child to parent, satisfying that all generated nodes are after the non-generated ones.
        /// </summary>
        public static void AddChildAccordingToIsGenerated(this ISceneNode<Vector3> parent, ISceneNode<Vector3> child, int index = -1)
        {
            ValidationHelper.ValidateNonNullArgument(parent, "parent");
            ValidationHelper.ValidateNonNullArgument(child, "child");
            // The generated-after-non-generated ordering is kept only for parents whose semantic
            // is "Road". Other parents take the child at the requested position.
            bool isRoad = (Project.Helper.Semantic(parent) == "Road");
            if (!isRoad || LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(child))
            {
                // A negative index, the default, means append.
                if (index < 0)
                {
                    parent.Children.Add(child);
                    return;
                }
                parent.Children.Insert(index, child);
                return;
            }
            else
            {
                // For a Road parent with a non-generated child, the index argument is ignored. The
                // child goes just before the first generated child, or at the end if there is
                // none.
                int firstIndex = parent.Children.IndexOfFirst((n) => { return LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(n); });
                if (firstIndex >= 0)
                {
                    parent.Children.Insert(firstIndex, child);
                    return;
                }
                parent.Children.Add(child);
                return;
            }
        }

        /// <summary>
        /// Adjust grid node on surface properties
        /// </summary>
        public static void SetGridNodePointsGroup(this GridNodeOnSurfaceFactory pointsGroup,
                                                  Room.Room room, int orientation,
                                                  int n1, int n2, double r1x, double r1y, double r2y, double r2z,
                                                  double px, double py, double pz)
        {
            // Counts are changed only when positive, so zero or negative values keep the factory's
            // current counts. They are set before the transforms below, which read WidthCount and
            // DepthCount.
            if (n1 > 0)
            {
                pointsGroup.WidthCount = n1;
            }
            if (n2 > 0)
            {
                pointsGroup.DepthCount = n2;
            }
            // The room's bounding box is read before the orientation check, so room must be
            // non-null even for the branch that never uses it.
            var bb = room.BoundingBox;
            if (orientation == 0x72 || orientation == 0x74) // floor, top
            {
                pointsGroup.WidthStep = r1x;
                pointsGroup.DepthStep = r2z;
                // The transforms are applied in sequence and matrix composition does not commute,
                // so reordering these calls moves the grid.
                pointsGroup.Transform(MatrixD3.Rotation(Vector3.E1, System.Math.PI, new Vector3(bb.Position.X1, 0, bb.Position.X3)));
                var transformation = MatrixD3.Rotation(Vector3.E1, System.Math.PI / 2);
                pointsGroup.Transform(transformation);
                pointsGroup.LeftPadding = px;
                pointsGroup.FrontPadding = pz;
                pointsGroup.Height = -py;
                // Shifts along X2 by the difference between the box's X2 and X3 sizes once the
                // rotations have swapped those axes.
                pointsGroup.Transform(MatrixD3.Translation(new Vector3(0, bb.Size.X2 - bb.Size.X3, 0)));
            }
            else if (orientation == 0x73 || orientation == 0x75) // wall side
            {
                pointsGroup.WidthStep = r1y;
                pointsGroup.DepthStep = r2z;
                // Centres the grid on the room's extent: each axis moves by half the space left
                // after count × step. With a 10 wide box and 4 steps of 2, the leftover is 2 and
                // the shift is 1.
                pointsGroup.Transform(MatrixD3.Translation(new Vector3((bb.Size.X1 - pointsGroup.WidthCount * pointsGroup.WidthStep) / 2, 0, -(bb.Size.X3 - pointsGroup.DepthCount * pointsGroup.DepthStep) / 2)));
                pointsGroup.Transform(MatrixD3.Rotation(Vector3.E1, System.Math.PI, new Vector3(bb.Position.X1, 0, bb.Position.X3)));
                pointsGroup.Transform(MatrixD3.Rotation(Vector3.E2, System.Math.PI / 2, bb.Position));
                var transformation = MatrixD3.Rotation(Vector3.E3, System.Math.PI / 2);
                pointsGroup.Transform(transformation);

                // Paddings and height take absolute values here, unlike the floor branch, which
                // uses the signed -py for Height.
                pointsGroup.LeftPadding = System.Math.Abs(py);
                pointsGroup.FrontPadding = System.Math.Abs(pz);
                pointsGroup.Height = System.Math.Abs(px);
                pointsGroup.Transform(MatrixD3.Translation(new Vector3(0, bb.HalfSize.X2 - bb.HalfSize.X1, 0)));
            }
            else
            {
                // For any other orientation, only absolute step, padding and height values are set
                // and no transform is applied.
                pointsGroup.LeftPadding = System.Math.Abs(px);
                pointsGroup.FrontPadding = System.Math.Abs(py);
                pointsGroup.WidthStep = System.Math.Abs(r1x);
                pointsGroup.DepthStep = System.Math.Abs(r2y);
                pointsGroup.Height = System.Math.Abs(pz);
            }
        }

        public static string GetActionName(this ExecutedRoutedEventArgs e)
        {
            // Only RoutedUICommand carries display text, so other commands yield null.
            if (e.Command is RoutedUICommand command)
            {
                return command.Text;
            }
            return null;
        }
        /// <summary>
        /// Each GetActionName overload formats "action: name" and falls back to the bare action
        /// when the name text is empty or null. For example, "Delete" with a product named "Pump"
        /// gives "Delete: Pump".
        /// </summary>
        public static string GetActionName(string action, Product product)
        {
            var n = GetName(product);
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }
        public static string GetActionName(string action, IEnumerable<Product> products)
        {
            // Names of several items are joined with commas after the action text.
            var n = products.ToText((p) => GetName(p), ",");
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }
        public static string GetActionName(string action, IEnumerable<ISceneNode<Vector3>> nodes)
        {
            var n = nodes.ToText((n) => GetName(n), ",");
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }
        public static string GetActionName(string action, ISceneNode<Vector3> node)
        {
            var n = GetName(node);
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }
        public static string GetActionName(string action, Computations.Mode mode)
        {
            var n = GetName(mode);
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }
        public static string GetActionName(string action, IEnumerable<object> items)
        {
            // Products and scene nodes are named by their GetName overloads. Any other item
            // contributes an empty string.
            Func<object, string> nameFunc = (i) =>
                {
                    if (i is Product p)
                    {
                        return GetName(p);
                    }
                    if (i is ISceneNode<Vector3> node)
                    {
                        return GetName(node);
                    }
                    return string.Empty;
                };
            var n = items.ToText((n) => nameFunc(n), ",");
            var name = string.IsNullOrEmpty(n) ? action
                : string.Format("{0}: {1}", action, n);
            return name;
        }

        public static string GetName(ISceneNode<Vector3> sceneNode)
        {
            // case 1) product assigned as tag
            if (sceneNode.Tag is Product product)
            {
                var name = product.Name.CurrentOrDefault();
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            // case 2) scene item with Name set
            if (!string.IsNullOrEmpty(sceneNode.Name))
            {
                return sceneNode.Name;
            }
            // case 3) scene item without Name set
            return sceneNode.DefaultName;
        }
        public static string GetName(Computations.Mode mode)
        {
            if (!string.IsNullOrEmpty(mode.Name.CurrentOrDefault()))
            {
                return mode.Name.CurrentOrDefault();
            }
            // An unnamed mode is shown with the generic resource text.
            return Resources.Mode;
        }
        public static string GetName(Product product)
        {
            var name = product.Name.CurrentOrDefault();
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            // An unnamed product falls back to its type text, which may itself be empty.
            return product.Type.CurrentOrDefault();
        }

        /// <summary>
        /// Creates directory in <paramref name="path"/>.
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            // Returns true when the directory already exists or was created. On failure the
            // exception is logged and false is returned instead of thrown.
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns window bounds.
        /// </summary>
        public static System.Drawing.Rectangle GetWindowBounds()
        {
            var bounds = LorsaRa.UI.WPF.Helper.GetScreenBounds(LorsaRa.UI.WPF.Helper.GetCurrentWindow());
            // While any tutorial window is open, the usable width shrinks by 300.
            if (System.Windows.Application.Current.Windows.OfType<Window>().Any(w => Tutorials.Helper.IsTutorialWindow(w)))
            {
                bounds.Width -= 300;
            }
            return bounds;
        }

        /// <summary>
        /// Sets rendering offset if the bounding box of the scene node is away from origin.
        /// </summary>
        public static void EnsureRenderingOffset(ISceneNode<Vector3> sceneNode, ISceneViewer<Vector3> sceneViewer)
        {
            if (sceneNode == null || sceneViewer == null)
            {
                return;
            }

            var boundingBox = GetBoundingBoxForOffset(sceneNode);
            if (boundingBox == null)
            {
                return;
            }
            // The offset moves the box's position to the origin.
            var offset = -boundingBox.Position;
            const double tolerance = 1000.0;
            // The offset is only replaced when it moves by more than 1000. Squared distances avoid
            // a square root: from (0,0,0) to (-500,-500,-500) gives 750000 ≤ 1000000, so nothing
            // changes.
            if (sceneViewer.RenderingOffset.DistanceSquared(offset) <= tolerance * tolerance)
            {
                return;
            }
            sceneViewer.SetRenderingOffset(offset);
        }

        public static IBoundingBox<Vector3> GetBoundingBoxForOffset(ISceneNode<Vector3> sceneNode)
        {
            if (sceneNode == null)
            {
                return null;
            }
            IBoundingBox<Vector3> boundingBox = null;
            // When the node lies under "Area" nodes, their merged global boxes are used instead of
            // the node's own visible box. Null boxes are skipped before merging.
            var area = Project.Helper.FindSemanticPath(sceneNode, "Area", false);
            if (area.IsNullOrEmpty())
            {
                boundingBox = sceneNode.VisibleGlobalBoundingBox;
            }
            else
            {
                boundingBox = LorsaRa.Math.LinearAlgebra.Geometry.Helper.Merge(area.Select((a) => a.GlobalBoundingBox).NonNull());
            }
            return boundingBox;
        }

        /// <summary>
        /// Configures a property as a length in meters, with the shared number format, a
        /// greater-than-zero validation rule and a step of 0.1 per change.
        /// </summary>
        public static void InitDimensionPropertyMetadata(this DynamicProperty dp)
        {
            LorsaRa.Common.Metadata.NumberFormat[dp.Metadata] = Helper.NumberStringFormat;
            LorsaRa.Common.Metadata.Quality[dp.Metadata] = LorsaRa.Common.Qualities.SI.Base.Meter;
            LorsaRa.Common.WPF.Metadata.ValidationRule[dp.Metadata] = Helper.GreaterThanZeroValidationRule;
            LorsaRa.Common.Metadata.StepChange[dp.Metadata] = 0.1;
        }
    }
}
