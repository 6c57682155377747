/*
 * Builds the property lists that the report shows for an evaluated points group, split into
 * design/computation properties and the remaining ones. Convert reads the group's ReportProperties
 * and sorts them by their group text in the shared "Report" context, with one converter instance
 * for each side. For grid groups, the remaining side replaces six separate count, step and padding
 * properties with three combined ones, CountsProperty, StepsProperty and PaddingsProperty. Each
 * combined property formats a pair of values as "a x b" text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF.PropertyDefinitions;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Properties;
using BuildingDesign.Report;

namespace BuildingDesign.Report
{
    /// <summary>
    /// Combined column showing the grid's width and depth counts as one string. Its single instance
    /// is what the remaining-properties list adds for grid groups.
    /// </summary>
    internal class CountsProperty : DelegateProperty
    {
        public static readonly CountsProperty Instance = new CountsProperty();

        private CountsProperty()
            : base("Counts", typeof(GridNodeFactory<Vector3>),
                (object o) => { return typeof(string); },
                GetValue,
                (object o) => { return null; },
                null)
        {
            // The display name comes from the resource key, so the column header is localized.
            LorsaRa.Common.Metadata.Name.SetValue(this.Metadata, new ResourceValue<string>("Group_GridNodeFactoryCountProperties"), null, null);
        }

        /// <summary>
        /// Returns a (found, value) pair: false and null when the item is not a
        /// GridNodeFactory&lt;Vector3&gt;, otherwise for example WidthCount 10 and DepthCount 4
        /// give "10 x 4".
        /// </summary>
        private static Tuple<bool, object> GetValue(object item)
        {
            var gridNode = item as GridNodeFactory<Vector3>;
            if (gridNode == null)
            {
                return Tuple.Create(false, (object)null);
            }
            return Tuple.Create(true, (object)string.Format("{0} x {1}", gridNode.WidthCount, gridNode.DepthCount));
        }
    }

    internal class StepsProperty : DelegateProperty
    {
        public static readonly StepsProperty Instance = new StepsProperty();

        private StepsProperty()
            : base("Steps", typeof(GridNodeFactory<Vector3>),
                (object o) => { return typeof(string); },
                GetValue,
                (object o) => { return null; },
                null)
        {
            LorsaRa.Common.Metadata.Name.SetValue(this.Metadata, new ResourceValue<string>("Group_GridNodeFactoryStepProperties"), null, null);
        }

        /// <summary>
        /// Unlike the counts, the steps are fetched through the property helper with the "Report"
        /// context rather than read from the node directly; the two calls differ only in the
        /// boolean flag.
        /// </summary>
        private static Tuple<bool, object> GetValue(object item)
        {
            var gridNode = item as GridNodeFactory<Vector3>;
            if (gridNode == null)
            {
                return Tuple.Create(false, (object)null);
            }
            return Tuple.Create(true, (object)string.Format("{0} x {1}", LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeFactory<Vector3>.WidthStepProperty, gridNode, "Report", false, null), 
                LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeFactory<Vector3>.DepthStepProperty, gridNode, "Report", true, null)));
        }
    }

    /// <summary>
    /// Combined column for the left and front paddings. It is bound to GridNodeOnSurfaceFactory, so
    /// on other grid types its GetValue reports no value.
    /// </summary>
    internal class PaddingsProperty : DelegateProperty
    {
        public static readonly PaddingsProperty Instance = new PaddingsProperty();

        private PaddingsProperty()
            : base("Paddings", typeof(GridNodeOnSurfaceFactory),
                (object o) => { return typeof(string); },
                GetValue,
                (object o) => { return null; },
                null)
        {
            LorsaRa.Common.Metadata.Name.SetValue(this.Metadata, new ResourceValue<string>("Group_GridNodeFactoryPadding"), null, null);
        }

        private static Tuple<bool, object> GetValue(object item)
        {
            var gridNode = item as GridNodeOnSurfaceFactory;
            if (gridNode == null)
            {
                return Tuple.Create(false, (object)null);
            }
            return Tuple.Create(true, (object)string.Format("{0} x {1}", LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeOnSurfaceFactory.LeftPaddingProperty, gridNode, "Report", false, null),
                LorsaRa.UI.WPF.PropertyDefinitions.Helper.GetPropertyValue(GridNodeOnSurfaceFactory.FrontPaddingProperty, gridNode, "Report", true, null)));
        }
    }

    /// <summary>
    /// Two shared instances split a group's report properties into complementary halves, and each
    /// property lands in exactly one of them according to its group text.
    /// </summary>
    public class EvaluatedPointsGroupPropertiesConverter : IValueConverter
    {
        private bool _designProperties;
        /// <summary>
        /// The same "Report" context string that the combined properties pass to the property
        /// helper.
        /// </summary>
        private static string _context = "Report";

        public static readonly EvaluatedPointsGroupPropertiesConverter DesignPropertiesInstance = new EvaluatedPointsGroupPropertiesConverter(true);
        public static readonly EvaluatedPointsGroupPropertiesConverter RemainingPropertiesInstance = new EvaluatedPointsGroupPropertiesConverter(false);

        public EvaluatedPointsGroupPropertiesConverter(bool designProperties)
        {
            _designProperties = designProperties;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEvaluatedPointsGroup pointsGroup = value as IEvaluatedPointsGroup;
            if (pointsGroup == null)
            {
                return null;
            }

            IEnumerable<IProperty> reportProperties = pointsGroup.ReportProperties;
            if (reportProperties == null)
            {
                return null;
            }

            // Design side: keeps properties grouped under Group_Design or Computation, returned as
            // an array in their original order.
            if (_designProperties)
            {
                return reportProperties.Where(p =>
                {
                    string groupText = LorsaRa.Common.Metadata.GetGroupText(p, pointsGroup, _context);
                    return string.Equals(groupText, BuildingDesign.Properties.Resources.Group_Design) ||
                        string.Equals(groupText, BuildingDesign.Properties.Resources.Computation);
                }).ToArray();
            }
            else
            {
                // Remaining side: the exact complement of the design filter, built as a list so
                // that grid-specific entries can be swapped below.
                var computedProperties = reportProperties.Where(p =>
                {
                    string groupText = LorsaRa.Common.Metadata.GetGroupText(p, pointsGroup, _context);
                    return !string.Equals(groupText, BuildingDesign.Properties.Resources.Group_Design) &&
                        !string.Equals(groupText, BuildingDesign.Properties.Resources.Computation);
                }).ToList();
                // Any GridNodeFactory<Vector3>, surface grids included, loses its six separate
                // count, step and padding properties. List.Remove just returns false for any that
                // are not present, such as the paddings on a grid that is not on a surface.
                if (pointsGroup is GridNodeFactory<Vector3>)
                {
                    computedProperties.Remove(GridNodeFactory<Vector3>.WidthCountProperty);
                    computedProperties.Remove(GridNodeFactory<Vector3>.DepthCountProperty);
                    computedProperties.Remove(GridNodeFactory<Vector3>.WidthStepProperty);
                    computedProperties.Remove(GridNodeFactory<Vector3>.DepthStepProperty);
                    computedProperties.Remove(GridNodeOnSurfaceFactory.LeftPaddingProperty);
                    computedProperties.Remove(GridNodeOnSurfaceFactory.FrontPaddingProperty);

                    // Display an accumulated property of Count
                    computedProperties.Add(CountsProperty.Instance);
                    // Display an accumulated property of Step
                    computedProperties.Add(StepsProperty.Instance);
                    // Display an accumulated property of Padding
                    computedProperties.Add(PaddingsProperty.Instance);
                }
                // The three combined properties are added after all the kept ones, so they appear
                // last in the report.
                return computedProperties;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
