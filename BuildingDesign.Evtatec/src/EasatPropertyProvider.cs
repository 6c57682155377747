/*
 * Selects and displays nodes of a building scene. The provider accepts only non-generated geometry
 * nodes whose semantic equals Helper.EasatSemantic. The table control takes a snapshot of the
 * enabled "EvaluatedPoint" children of a project's scene and exposes them, together with a fixed,
 * shared list of property columns, to its template. Rows are coloured green or red by their
 * IsProtected value. A Group subclass has an activator that creates it when data is deserialized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Products;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.PropertyProviders;
using BuildingDesign.Project;

namespace BuildingDesign.Evtatec
{
    /// <summary>
    /// Class that provides properties for all members with the EASAT semantic specified.
    /// </summary>
    public class EasatPropertyProvider : GeometryNodePropertiesProvider
    {
        protected override bool DoIsValid(object item)
        {
            // The as cast gives null when item is not an IGeometryNode, and the first test below
            // sees that null.
            var node = item as IGeometryNode;
            if (node.IsNull() || node.IsGenerated())
            {
                return false;
            }
            else
            {
                return node.Semantic() == Helper.EasatSemantic;
            }
        }
    }

    public class EvaluatedPointsTable : Control
    {
        /// <summary>
        /// One collection is shared by every table and filled once in the static constructor. The
        /// getter returns that same mutable collection, so any change to it reaches all tables.
        /// </summary>
        private static ObservableCollection<IProperty> _pointProperties;

        private IEnumerable<ISceneNode<Vector3>> _evaluatedPoints;

        static EvaluatedPointsTable()
        {
            // WPF then looks up the default template keyed by this type instead of the one for
            // Control.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(EvaluatedPointsTable),
                new FrameworkPropertyMetadata(typeof(EvaluatedPointsTable)));

            _pointProperties = new ObservableCollection<IProperty>();
            _pointProperties.Add(LorsaRa.Modelling.Scene.SceneItem.NameProperty);
            _pointProperties.Add(Helper.HeightProperty.Property);
            _pointProperties.Add(Helper.OverHeightProperty.Property);
            _pointProperties.Add(Helper.RealRadiusProperty.Property);
            _pointProperties.Add(Helper.ProtectedRadiusProperty.Property);
            _pointProperties.Add(Helper.OverlapProperty.Property);
            _pointProperties.Add(Helper.IsProtectedProperty.Property);

            // Star widths are relative. If all seven columns use them, the total is 0.3 + 6 × 0.2
            // = 1.5, so Name gets 0.3/1.5 = 20% of the width and each other column gets about
            // 13.3%.
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[LorsaRa.Modelling.Scene.SceneItem.NameProperty.Metadata] = new GridLength(0.3, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.ProtectedRadiusProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.RealRadiusProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.OverlapProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.OverHeightProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.HeightProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[Helper.IsProtectedProperty.Metadata] = new GridLength(0.2, GridUnitType.Star);
        }

        public EvaluatedPointsTable(Project.Project project)
        {
            ValidationHelper.ValidateNonNullArgument(project, "project");
            var scene = project.Scene();

            // ToArray takes a snapshot at construction. Points enabled or added later do not
            // appear until a new table is built.
            _evaluatedPoints = scene.FindSemanticChildren("EvaluatedPoint", false).Where(ch => ch.IsEnabledInStructure).ToArray();

            // The close command routed to this control closes the window that hosts it.
            CommandBindings.Add(new CommandBinding(CommandHelper.CloseCommand, OnClose));

            LorsaRa.UI.WPF.UserSettings.Helper.SetControlPath(this, "EvaluatedPointsTable");
        }

        public static ObservableCollection<IProperty> PointProperties
        {
            get
            {
                return _pointProperties;
            }
        }

        public IEnumerable<ISceneNode<Vector3>> EvaluatedPoints { get => _evaluatedPoints; }

        private void OnClose(object sender, ExecutedRoutedEventArgs e)
        {
            this.CloseParentWindow();
        }

        public class RowStyleSelector : StyleSelector
        {
            public static RowStyleSelector Instance = new RowStyleSelector();

            private Style _isProtectedStyle;

            private Style _isNotProtectedStyle;

            /// <summary>
            /// Both styles are built once per selector and reused for every row, rather than
            /// allocated on each call.
            /// </summary>
            public RowStyleSelector()
            {
                _isProtectedStyle = CreateStyle(Colors.Green);
                _isNotProtectedStyle = CreateStyle(Colors.Red);
            }

            public override Style SelectStyle(object item, DependencyObject container)
            {
                System.Data.DataRow row = item as System.Data.DataRow;

                if (row != null)
                {
                    // The row must hold a non-null boolean IsProtected column. Otherwise the cast
                    // throws.
                    if ((bool)row["IsProtected"])
                    {
                        return _isProtectedStyle;
                    }
                    else
                    {
                        return _isNotProtectedStyle;
                    }
                }
                // Items that are not DataRows get the base selector's result.
                return base.SelectStyle(item, container);
            }

            private Style CreateStyle(Color color)
            {
                Style style = new Style(typeof(DataGridRow));
                // BackgroundProperty resolves to Control.BackgroundProperty through the enclosing
                // Control subclass, and it applies to DataGridRow because DataGridRow derives from
                // Control.
                style.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(color)));
                return style;
            }
        }
    }

    public class Group : LorsaRa.Data.Group
    {
        public class Activator : LorsaRa.Data.Group.Activator
        {
            public override object CreateObject(LorsaRa.Common.XML.IDeserializationData data)
            {
                // The deserialization data is ignored here. The activator only makes sure a new
                // object of this subclass is created instead of the base Group.
                return new Group();
            }
        }
    }
}
