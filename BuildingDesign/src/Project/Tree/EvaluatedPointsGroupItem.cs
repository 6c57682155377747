/*
 * A node item for a group of evaluated points whose displayed name also depends on the node's
 * observed value and computation mode, so it renames itself when either of them changes. It always
 * creates children, also after deserialization.
 */
namespace BuildingDesign.Project.Tree
    {
    public class EvaluatedPointsGroupItem : NodeItem
        {
        private EvaluatedPointsGroupItem()
            {
            }

        /// <summary>
        /// These arguments match the five-argument NodeItem constructor, which leaves grouping by
        /// semantic off, so children come from a NodeChildrenCollection.
        /// </summary>
        public EvaluatedPointsGroupItem(Item parent, LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> tag, string iconName = null) :
            base(parent, tag, iconName, isExpanded: false, createChildren: true)
            {
            }

        protected override void OnTagWeakEvent(object sender, System.EventArgs e)
            {
            base.OnTagWeakEvent(sender, e);

            var propertyName = LorsaRa.Common.Events.Helper.SinglePropertyName(e);

            if (propertyName == "ObservedValue" ||
                propertyName == "ComputationMode")
                {
                Name = GetName(Tag);
                }
            }

        public new class Activator : NodeItem.Activator
            {
            public override object CreateObject(LorsaRa.Common.XML.IDeserializationData data)
                {
                return new EvaluatedPointsGroupItem();
                }

            public override void FillProperties(LorsaRa.Common.XML.IDeserializationData data, object item)
                {
                // Turns child creation on whatever CreateChildren value was stored, since the base
                // reads a missing value as false.
                base.FillProperties(data, item);
                (item as EvaluatedPointsGroupItem).FixCreateChildren();
                }
            }
        }
    }
