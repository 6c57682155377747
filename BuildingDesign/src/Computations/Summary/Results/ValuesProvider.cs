/*
 * Holds an ordered, serializable list of mappings from an evaluated points group's value property
 * to a summary item property. A mapping can also carry a desired-value property and a comparison
 * operator. AddValues walks the list to fill one summary row and to declare that row's columns.
 * The nested activators rebuild the provider from stored data, either from a list of DataItem or
 * from a list of four-item tuples, and fall back to an empty provider otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Computations.Summary.Results
{
    public class ValuesProvider : IValuesProvider, ISerializable
    {
        /// <summary>
        /// The list is kept as given, not copied; the activator hands over the list it has just
        /// built.
        /// </summary>
        protected ValuesProvider(List<DataItem> data)
        {
            _data = data;
        }

        public ValuesProvider() 
        {
            _data = new();
        }

        private List<DataItem> _data;

        public List<DataItem> Data => _data;

        /// <summary>
        /// Values are written only when the group's observed value is computed, but the columns are
        /// always declared, so rows before a computation still show the same columns, just without
        /// values.
        /// </summary>
        public virtual void AddValues(Item item, IList<IProperty> properties, IEvaluatedPointsGroup group)
        {
            bool calculated = group.ObservedValue.IsComputed(group);
            foreach (DataItem data in _data)
            {
                if (calculated)
                {
                    // A mapping with a desired value passes that value and the comparison as well;
                    // a mapping without one sets only the plain value.
                    if (data.DesiredValueProperty != null)
                    {
                        item.SetValue(group, data.ValueProperty, data.DesiredValueProperty, data.ItemProperty, data.ValueComparison);
                    }
                    else
                    {
                        item.SetValue(group, data.ValueProperty, data.ItemProperty);
                    }
                }                
                // The properties list is shared across mappings, so two mappings that target the
                // same item property produce only one column.
                properties.AddNotContained(data.ItemProperty.Property);
            }
        }

        public void Add(DynamicProperty valueProperty, DynamicProperty desiredValueProperty, DynamicProperty summaryItemProperty, ComparisonOperators valueComparison)
        {
            _data.Add(new DataItem() { ValueProperty = valueProperty, DesiredValueProperty = desiredValueProperty, ItemProperty = summaryItemProperty, ValueComparison = valueComparison });
        }
        /// <summary>
        /// This overload leaves DesiredValueProperty null and the comparison Undefined, which sends
        /// the mapping to the plain SetValue branch in AddValues.
        /// </summary>
        public void Add(DynamicProperty valueProperty, DynamicProperty summaryItemProperty)
        {
            _data.Add(new DataItem() { ValueProperty = valueProperty, ItemProperty = summaryItemProperty, ValueComparison = ComparisonOperators.Undefined });
        }

        public void Serialize(ISerializationData data)
        {
            // The list is stored under the name "_data", which is the key the Activator reads
            // back.
            data.AddArray(_data, nameof(_data), false);
        }

        public class DataItem : ISerializable
        {           
            public DynamicProperty ValueProperty { get; set; }
            public DynamicProperty DesiredValueProperty { get; set; }
            public DynamicProperty ItemProperty { get; set; }
            public ComparisonOperators ValueComparison { get; set; }
          
            /// <summary>
            /// The four values are written in the same order as their properties are declared.
            /// </summary>
            public void Serialize(ISerializationData data)
            {
                data.Add(ValueProperty);
                data.Add(DesiredValueProperty);
                data.Add(ItemProperty);
                data.Add(ValueComparison);
            }

            public class Activator : IObjectActivator
            {
                public bool CanFillProperties => false;

                /// <summary>
                /// A missing property comes back as null, or as the default comparison operator.
                /// </summary>
                public object CreateObject(IDeserializationData data)
                {
                    return new DataItem()
                    {
                        ValueProperty = data.GetPropertyValue(nameof(ValueProperty), (DynamicProperty)null),
                        DesiredValueProperty = data.GetPropertyValue(nameof(DesiredValueProperty), (DynamicProperty)null),
                        ItemProperty = data.GetPropertyValue(nameof(ItemProperty), (DynamicProperty)null),                      
                        ValueComparison = data.GetPropertyValue(nameof(ValueComparison), default(ComparisonOperators)),
                    };
                }
                public void FillProperties(IDeserializationData data, object item)
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Builds a ValuesProvider from stored data, accepting the two list shapes that _data can
        /// be read as.
        /// </summary>
        public class Activator : IObjectActivator
        {
            public bool CanFillProperties => false;

            public object CreateObject(IDeserializationData data)
            {
                // This key has to match nameof(_data) in Serialize, or every provider loads empty.
                object dataObj = data.GetPropertyValue("_data");

                if (dataObj is List<DataItem>)
                {
                    return new ValuesProvider(dataObj as List<DataItem>);
                }
                else if (dataObj is List<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>)
                {
                    var data2 = dataObj as List<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>;

                    List<DataItem> newData = new();
                    newData.AddRange(data2.Select(t => new DataItem() { ValueProperty = t.Item1, DesiredValueProperty = t.Item2, ItemProperty = t.Item3, ValueComparison = t.Item4 }));
                    return new ValuesProvider(newData);
                }
                // Any other stored shape, including a missing "_data", gives a provider with no
                // mappings.
                return new ValuesProvider();
            }
            public void FillProperties(IDeserializationData data, object item)
            {
                throw new NotSupportedException();
            }
        }      
    }
}
