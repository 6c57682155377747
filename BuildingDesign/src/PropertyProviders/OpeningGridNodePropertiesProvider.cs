/*
 * Specializes the grid factory property listing for openings. It accepts only factories whose
 * scene semantic is "Opening", takes template properties from an opening node provider and offers
 * the four-option orientation. It also exposes the Computation-group dynamic properties of the
 * factory's first child. Each such property reads from that child and writes to every child within
 * one transaction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Actions;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Modelling.Scene.Nodes.Factories.D3;


namespace BuildingDesign.PropertyProviders
{
    public class OpeningGridNodePropertiesProvider : GridNodeFactoryPropertiesProvider
    {
        public OpeningGridNodePropertiesProvider()
            : base(new OpeningNodePropertiesProvider())
        {
        }

        protected override bool DoIsValid(object item)
        {
            if (base.DoIsValid(item))
            {
                // An item that is not an ISceneNode<Vector3> compares null with "Opening", which
                // is false, so it is rejected.
                return item is ISceneNode<Vector3>
                    ? Project.Helper.Semantic(item as ISceneNode<Vector3>) == "Opening"
                    : null == "Opening";
            }
            return false;
        }

        protected override void AddFactoryProperties(SceneNodeFactory<Vector3> factory, List<IProperty> properties)
        {
            // No on-surface exclusion is applied here; any GridNodeFactory gets the four opening
            // orientations.
            if (factory is GridNodeFactory)
                properties.Add(ConfigurationProperty.OpeningInstance);

            var f = factory as SceneNode<Vector3>;
            // Only the first child is inspected, and only its properties whose group text equals
            // the Computation resource; with no children nothing is added.
            if (f.Children.Count > 0)
            {
                LorsaRa.Common.Collections.Helper.Add(properties,
                    from p in f.Children[0].DP.Properties
                    where p.Property.GetGroupText(null, null) == Properties.Resources.Computation
                    select new OpeningChildrenProperty(p));
            }
        }

        private class OpeningChildrenProperty : PropertyBase
        {
            private readonly DynamicProperty _property;

            public OpeningChildrenProperty(DynamicProperty property)
                : base(property.Metadata, property.Name)
            {
                ValidationHelper.ValidateNonNullArgument(property, nameof(property));

                _property = property;
            }

            protected override object GetDefaultValue(object owner)
            {
                return _property.DefaultValue;
            }

            protected override bool GetIsReadOnly(object owner)
            {
                return _property.IsReadOnly;
            }

            protected override Type GetOwnerType()
            {
                return typeof(DynamicProperties);
            }

            protected override bool GetValue(object owner, out object value, bool throwExceptionIfNotFound)
            {
                var node = owner as SceneNode<Vector3>;
                // Without children there is nothing to read from, so this throws or reports not
                // found, as the caller requests.
                if (node.Children.Count == 0)
                {
                    if (throwExceptionIfNotFound)
                        throw new InvalidOperationException($"Unable to get value of property: {_property.Name} from: {node.Name}");

                    value = null;
                    return false;
                }
                // The first child's value is shown even when other children hold different values.
                value = node.Children[0].DP.GetValue(_property, true);
                return true;
            }

            protected override Type GetValueType(object owner)
            {
                return _property.ValueType;
            }

            protected override void SetValue(object owner, object value)
            {
                var node = owner as SceneNode<Vector3>;
                // A null owner or a node without children is ignored.
                if (node is null || node.Children.Count == 0)
                    return;

                var project = BuildingDesignInitialization.Instance.ProjectsViewModel.GetCurrentProject() as BuildingDesign.Project.Project;
                // The transaction is named after the property as it applies to the first child,
                // and all the writes to the children are grouped under it.
                using (project.ActionStack.BeginTransaction(ActionStack.FormatPropertyChangedActionName(_property.Property.NameWithMetadata(node.Children[0]))))
                {
                    // Every child receives the value, not only the first child that GetValue
                    // reads.
                    foreach (var child in node.Children)
                    {
                        LorsaRa.Common.Collections.Helper.SetValue(child, _property, value);
                    }
                }
            }
        }
    }
}
