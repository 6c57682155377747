/*
 * Manages a user-placed set of luminaire nodes, each cloned from one shared template node whose
 * Tag holds the Luminaire, so Luminaire is read from Template. Setting Luminaire clears or
 * rebuilds Template, and a Template change replaces every child with a fresh clone that keeps the
 * old child's transformation, name and enabled and visible flags. AddLuminaire clones the template
 * and places it at the previous child's height or at a height derived from the enclosing room.
 * Children added some other way get the Luminaire tag and the template's sub-nodes in
 * OnSubChanged. Serialize writes the template, and the nested Activator reads it straight into the
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.Velnora.EvaluatedPoints;


namespace BuildingDesign.Velnora.LuminaireGroups
{
    public class CustomLuminaireGroup : SceneNode<Vector3>, ILuminaireGroup, IUGRTableValueDataProvider
    {
        public static readonly IProperty ChildrenCountProperty;

        /// <summary>
        /// Registers ChildrenCount as a read-only property and assigns it to the design group, so
        /// it shows in the property list but cannot be edited.
        /// </summary>
        static CustomLuminaireGroup()
        {
            var property = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOfReadOnly<CustomLuminaireGroup>(nameof(ChildrenCount), new ResourceValue<string>("GridLuminaireGroupUsedLuminaires"), null);
            ChildrenCountProperty = property;
            Metadata.IsReadOnly[property.Metadata] = true;
            ((IMetadataKey<string, object>)Metadata.Group)[property.Metadata] = BuildingDesign.Properties.Resources.Group_Design;
        }

        /// <summary>
        /// Only enabled children are counted: five children with two disabled gives 3.
        /// </summary>
        public int ChildrenCount => Children.Count(child => child.IsEnabled);
        
        public CustomLuminaireGroup(){}

        public CustomLuminaireGroup(string name, ISceneNodeLayer layer)
        {
            SetNameFast(name);
            Project.Helper.SetSemanticFast(this, "LuminaireGroup");
            Layer = layer;
        }
        
        public Luminaire Luminaire
        {
            get => Template?.Tag as Luminaire;
            // The callback runs only when the reference differs. A null value drops the template,
            // and any other value is turned into a template node by the helper, so the getter then
            // returns it through Template.Tag.
            set => SetValue(nameof(Luminaire), !ReferenceEquals(Luminaire, value), value, Luminaire, v =>
                                                                                                 {
                                                                                                     if (v is null)
                                                                                                         Template = null;
                                                                                                     else
                                                                                                         GridLuminaireGroupInRoom.SetLuminaireNodeAsTemplateValue(this, v);
                                                                                                 });
        }

        public double[] GetLuminairesHeights()
        {
            // An empty or missing child list yields null rather than an empty array, so callers
            // must check for null.
            return Children is null || Children.Count is 0
                ? null
                : BuildingDesign.Helper.X2Offsets(Children);
        }

        public (double x, double y, double z)[] GetLuminairesRotations()
        {
            return Children is null || Children.Count is 0
                ? null
                : BuildingDesign.Helper.Rotations(Children);
        }

        public ISceneNode<Vector3> Template
        {
            get => _template;
            // Assigning a different node raises a change, which DoOnPropertyChanged uses to
            // rebuild every child; assigning the same node does nothing.
            set => SetValue(nameof(Template), !ReferenceEquals(value, _template), value, ref _template);
        }

        public const double DefaultAreaLuminaireHeight = 5.0;

        public override IEnumerable<IProperty> AvailableProperties
        {
            get
            {
                foreach (var property in base.AvailableProperties)
                    yield return property;
                
                yield return ChildrenCountProperty;

                // The Luminaire property is offered only on groups that are not generated.
                if (!LorsaRa.Modelling.Scene.Nodes.Helper.IsGenerated(this))
                    yield return Helper.LuminaireProperty;
            }
        }

        public void AddLuminaire(ITransformation<Vector3, double> transformation = null)
        {
            // With no template there is nothing to clone, so the call adds nothing.
            if (Template == null)
                return;
            
            var childNode = Template.Clone(SceneNodeCloningContext.with(false)) as ISceneNode<Vector3>;
            if (TypeHelper.IsNull(transformation))
            {
                // The group's origin is mapped into local coordinates when an inverse
                // transformation exists, and its height is then set separately below.
                var position = Vector3.Zero;
                InverseTransformation?.TransformPoint(ref position);
                position.X2 = 0;
                var lastChild = Children.LastOrDefault();

                // A new luminaire takes the height of the last child's origin, so added luminaires
                // stay level with the existing ones; the first one gets its height from the
                // enclosing room or area instead.
                if (lastChild != null)
                    position.X2 = lastChild.Transformation.ToMatrixD3().TransformPoint(Vector3.Zero).X2;
                else
                    position.X2 = GetInitialLuminaireHeight(BuildingDesign.Project.Helper.FindSemanticParent(this, BuildingDesign.Project.Helper.RoomSemantic, BuildingDesign.Project.Helper.AreaSemantic), Luminaire is null ? 0.0 : LorsaRa.Products.Helper.HangingHeight(Luminaire));

                transformation = MatrixD3.Translation(position);
            }

            if (transformation != null)
                childNode.Transform(transformation);

            // The number comes from the count before adding, so with three children the new one is
            // named as luminaire 4.
            childNode.Name = LorsaRa.Products.Electrical.Properties.Resources.Luminaire + " " + (Children.Count + 1);
            Children.Add(childNode);
        }

        public static double GetInitialLuminaireHeight(ISceneNode<Vector3> area, double hangingHeight)
        {
            // For a room the luminaire hangs below the ceiling: height 3.0 and hanging height 0.5
            // give 2.5; with no Luminaire the hanging height is 0. Any other area, or none, gets
            // DefaultAreaLuminaireHeight.
            if (area is BuildingDesign.Room.Room room)
                return room.Geometry.Height - hangingHeight;

            return DefaultAreaLuminaireHeight;
        }

        public override void Serialize(ISerializationData data)
        {
            base.Serialize(data);
            data.Add(Template, nameof(Template), SerializationType.Node);
        }

        public override void OnActivated(IReader reader)
        {
            base.OnActivated(reader);
            // Once loaded, changes inside the Luminaire are routed back to this node as
            // sub-changes.
            RegisterSubChange(true, Luminaire, nameof(Luminaire));
        }

        protected override void OnSubChanged(object sender, EventArgs e, object data)
        {
            base.OnSubChanged(sender, e, data);

            if (sender == Children)
            {
                // Only a node carried in the change event is handled; if the Luminaire tag is
                // missing, its sub-nodes are replaced with those of a fresh template clone, so its
                // content matches the template.
                var newNode = (e as LorsaRa.Common.Events.IndexedItemsChangedEventArgs<int>)?.NewValue as ISceneNode<Vector3>;
                if (newNode != null && !ReferenceEquals(newNode.Tag, Luminaire) && Template != null)
                {
                    newNode.Tag = Luminaire;
                    newNode.Children.ClearOneByOne();
                    newNode.Children.Add(Template.Clone(SceneNodeCloningContext.with(false)).As<ISceneNode<Vector3>>().Children.ToArray());
                }
            }
        }

        protected override void DoOnPropertyChanged(string propertyName, object newValue = null, object oldValue = null)
        {
            base.DoOnPropertyChanged(propertyName, newValue, oldValue);
            if (propertyName == nameof(Template) && Template != null)
            {
                var context = SceneNodeCloningContext.with(false);
                // Each child is swapped in place by index with a new clone, carrying over its
                // placement and state; one cloning context serves the whole pass.
                for (var i = 0; i < Children.Count; i++)
                {
                    var child = Children[i];
                    
                    var newChild = Template.Clone(context) as ISceneNode<Vector3>;
                    newChild.Transformation = child.Transformation;
                    newChild.Name = child.Name;
                    newChild.IsEnabled = child.IsEnabled;
                    newChild.IsVisible = child.IsVisible;
                    Children[i] = newChild;
                }
            }
        }

        public class Activator : SceneNode<Vector3>.Activator
        {
            public override object CreateObject(IDeserializationData data) => new CustomLuminaireGroup();

            public override void FillProperties(IDeserializationData data, object item)
            {
                base.FillProperties(data, item);
                (item as CustomLuminaireGroup)._template = data.GetPropertyValue<ISceneNode<Vector3>>(nameof(Template));
            }
        }

        private ISceneNode<Vector3> _template;
    }
}
