/*
 * Builds a report table of insolation results for a list of apartment scene nodes, with one row
 * per apartment followed by indented rows for its rooms. Setting Apartments and then generating
 * content calls ReGenerateItems, which walks each apartment's semantic tree for evaluated points
 * groups and rooms. It reads an insolation interval or an insolation balance from those groups,
 * formats them as text, and judges the apartment from its insolated area against a required ratio.
 * The columns shown depend on which kinds of room values were found, while the column headers,
 * units and widths are registered once in the static constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Lighting;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Insolation;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Project;
using BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;

namespace BuildingDesign.Mimetra.Report
{
    public class InsolationReportTable : ItemsPropertiesTable, IReportControl
    {

        /// <summary>
        /// Holds the apartment nodes to report on; while it is null the table has no items.
        /// </summary>
        public static readonly DependencyProperty ApartmentsProperty;
        
        public static readonly IProperty NameIProperty;
        public static readonly IProperty InsolationIProperty;
        public static readonly IProperty InsolationBalanceIProperty;
        public static readonly IProperty InsolationAreaIProperty;
        public static readonly IProperty ResultIProperty;


        /// <summary>
        /// Registers the column definitions once per type, so every table instance shares their
        /// metadata, units and widths.
        /// </summary>
        static InsolationReportTable()
        {
            ApartmentsProperty = DependencyProperty.Register("Apartments", typeof(List<ISceneNode<Vector3>>), typeof(InsolationReportTable), new PropertyMetadata(null));

            NameIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Item.Name), true, true,
                new ResourceValue<string>("Name"), null);
            InsolationIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Item.Insolation),
                true, true, new ResourceValue<string>("Insolation"), null);
            InsolationBalanceIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(
                nameof(Item.InsolationBalance), true, true,
                new ResourceValue<string>("InsolationBalance"),
                null);
            InsolationAreaIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(
                nameof(Item.InsolationArea),
                true, true, new ResourceValue<string>("InsolatedArea"), null);
            ResultIProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<Item>(nameof(Item.Result), true, true,
                new ResourceValue<string>("Insolation"), null);

            // Tags the area column with square metres, so the shared metadata knows the unit of
            // its values.
            LorsaRa.Common.Metadata.Quality[InsolationAreaIProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.SquareMeter;

            // Star widths are relative shares of the row. For example, with the four columns Name,
            // Insolation, Area and Result the total is 1.05, so the Insolation column gets 0.50 /
            // 1.05, about 48% of the width.
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[NameIProperty.Metadata] = new GridLength(0.15, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[InsolationIProperty.Metadata] = new GridLength(0.50, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[InsolationBalanceIProperty.Metadata] = new GridLength(0.50, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[InsolationAreaIProperty.Metadata] = new GridLength(0.25, GridUnitType.Star);
            LorsaRa.UI.WPF.Reports.Metadata.PropertiesTableColumnWidth[ResultIProperty.Metadata] = new GridLength(0.15, GridUnitType.Star);
        }

        public InsolationReportTable()
        {
        }


        public List<ISceneNode<Vector3>> Apartments
        {
            get => (List<ISceneNode<Vector3>>)GetValue(ApartmentsProperty);
            set => SetValue(ApartmentsProperty, value);
        }

        /// <summary>
        /// Rebuilds the rows and column set before the base class lays out the content, because the
        /// base class renders whatever Items and ItemsProperties hold at that point.
        /// </summary>
        protected override void GenerateContent()
        {
            ReGenerateItems();
            base.GenerateContent();
        }

        /// <summary>
        /// Replaces Items and ItemsProperties from the current Apartments, producing an apartment
        /// row followed by room rows for each apartment in list order.
        /// </summary>
        private void ReGenerateItems()
        {
            if (Apartments == null)
            {
                Items = null;
                return;
            }

            List<Item> items = new List<Item>();
            bool hasInterval = false;
            bool hasBalance = false;

            // Both sets are reused for every apartment and room and cleared before each search,
            // because FindSemanticPath adds into the set it is given.
            HashSet<ISceneNode<Vector3>> evaluatedPointsGroups = new HashSet<ISceneNode<Vector3>>();
            HashSet<ISceneNode<Vector3>> rooms = new HashSet<ISceneNode<Vector3>>();

            foreach (ISceneNode<Vector3> apartment in Apartments)
            {
                evaluatedPointsGroups.Clear();
                BuildingDesign.Project.Helper.FindSemanticPath(apartment, "EvaluatedPointsGroup", evaluatedPointsGroups, true);
                InsolationInterval? interval = GetInsolation(evaluatedPointsGroups);
                Item item = new Item() { Name = BuildingDesign.Helper.GetNameWithPosition(apartment) };

                // An apartment row shows the interval when one exists and falls back to the
                // balance only otherwise. A negative balance, such as the -1 meaning none was
                // found, leaves the cell empty.
                if (interval != null)
                {
                    item.Insolation = FormatInsolation(interval);
                }
                else
                {
                    double? balance = GetInsolationBalance(evaluatedPointsGroups);
                    if (balance != null && balance >= 0)
                    {
                        item.InsolationBalance =
                            BuildingDesign.Insolation.Helper.FormatTime(balance.Value);
                    }
                }

                items.Add(item);

                bool result = false;

                // Only the first apartment insolation group found is used for the area and the
                // verdict. Without one, the area cell stays empty and the apartment is marked not
                // insolated.
                ApartmentInsolationGroup aig = evaluatedPointsGroups.OfType<ApartmentInsolationGroup>().FirstOrDefault();
                if (aig != null)
                {
                    double area = aig.Value<double>(InsolationArea.AreaProperty);
                    double insolatedArea = aig.Value<double>(InsolationArea.InsolatedAreaProperty);
                    var insolatedAreaText =
                        LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValue(insolatedArea, InsolationArea.InsolatedAreaProperty.Metadata, aig, null, null);
                    var areaText = LorsaRa.UI.WPF.PropertyDefinitions.Helper.FormatValue(area, InsolationArea.AreaProperty.Metadata, aig, null, null);
                    // For example, 30 insolated out of 60 gives ratio 0.5, shown as "(50 %)". An
                    // area of 0 gives ratio 0, so no division by zero occurs.
                    double ratio = area == 0 ? 0 : insolatedArea / area;

                    item.InsolationArea = $"{insolatedAreaText} / {areaText} ({LorsaRa.Common.Helper.FormatWithRounding(ratio * 100, "F0", null)} %)";
                    // With a required ratio of 0.5, 30 >= 60 * 0.5 holds and the apartment is
                    // insolated. With area 0 and insolated area 0, 0 >= 0 also holds.
                    if (insolatedArea >= area * InsolationArea.GetRequiredInsolationAreaRatio(aig))
                    {
                        result = true;
                    }
                }

                if (result)
                    item.Result = BuildingDesign.Insolation.Properties.Resources.Insolated;
                else
                    item.Result = BuildingDesign.Insolation.Properties.Resources.NotInsolated;

                rooms.Clear();
                BuildingDesign.Project.Helper.FindSemanticPath(apartment, "Room", rooms, true);

                // Room rows are added only when a room has an interval or a non-negative balance.
                // The flags they set decide the columns, and apartment rows do not affect these
                // flags.
                foreach (ISceneNode<Vector3> room in rooms)
                {
                    evaluatedPointsGroups.Clear();
                    BuildingDesign.Project.Helper.FindSemanticPath(room, "EvaluatedPointsGroup", evaluatedPointsGroups, true);

                    interval = GetInsolation(evaluatedPointsGroups);
                    if (interval != null)
                    {
                        item = new Item() { Name = $"   " + BuildingDesign.Helper.GetNameWithPosition(room), Insolation = FormatInsolation(interval) };
                        hasInterval = true;
                        items.Add(item);
                    }
                    else
                    {
                        double? balance = GetInsolationBalance(evaluatedPointsGroups);
                        if (balance != null && balance >= 0)
                        {
                            item = new Item()
                            {
                                Name = $"   " + room.Name,
                                InsolationBalance = BuildingDesign.Insolation.Helper.FormatTime(balance.Value)
                            };
                            hasBalance = true;
                            items.Add(item);
                        }
                    }
                }
            }

            Items = items;

            // When rooms have both kinds of value, both columns are shown. When only intervals
            // occur, the balance column is dropped. In every other case, including no room values
            // at all, the balance column is shown instead of the interval column.
            if (hasInterval && hasBalance)
            {
                ItemsProperties = new IProperty[]
                    { NameIProperty, InsolationIProperty, InsolationBalanceIProperty, InsolationAreaIProperty, ResultIProperty };
            }
            else if (hasInterval)
            {
                ItemsProperties = new IProperty[] { NameIProperty, InsolationIProperty, InsolationAreaIProperty, ResultIProperty };
            }
            else
            {
                ItemsProperties = new IProperty[] { NameIProperty, InsolationBalanceIProperty, InsolationAreaIProperty, ResultIProperty };
            }
        }

        /// <summary>
        /// A zero length returns only the formatted zero. Otherwise the result looks like "length
        /// (start - end, start - end )", with the intervals joined by ", ".
        /// </summary>
        private static string FormatInsolation(InsolationInterval interval)
        {
            double length = interval.InsolationLength;
            if (length == 0)
            {
                return BuildingDesign.Insolation.Helper.FormatTime(interval.InsolationLength);
            }
            string intervals =
                interval.Intervals.ToText(i =>
                    BuildingDesign.Insolation.Helper.FormatTime(i.Start) + " - " + BuildingDesign.Insolation.Helper.FormatTime(i.End), ", ");
            return BuildingDesign.Insolation.Helper.FormatTime(length) + " (" + intervals + " )";
        }

        /// <summary>
        /// Returns the interval of the first group, in set enumeration order, whose observed value
        /// is the Mimetra Insolation type, or null if there is none. Each node is cast to
        /// IEvaluatedPointsGroup, so a node found under that semantic name that does not implement
        /// it would throw here.
        /// </summary>
        private static InsolationInterval? GetInsolation(HashSet<ISceneNode<Vector3>> evaluatedPointsGroups)
        {
            foreach (var node in evaluatedPointsGroups)
            {
                IEvaluatedPointValue observedValue = (node as IEvaluatedPointsGroup)!.ObservedValue!;

                if (observedValue is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.Insolation)
                    return node.DP.Value<InsolationInterval>(observedValue.Property);
            }

            return null;
        }

        /// <summary>
        /// Works like GetInsolation but looks for the InsolationBalance observed value. It returns
        /// -1 rather than null when none is found, and callers treat any negative value as absent.
        /// </summary>
        private static double? GetInsolationBalance(HashSet<ISceneNode<Vector3>> evaluatedPointsGroups)
        {
            foreach (var node in evaluatedPointsGroups)
            {
                IEvaluatedPointValue observedValue = (node as IEvaluatedPointsGroup)!.ObservedValue!;

                if (observedValue is BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.InsolationBalance)
                    return node.Value<double>(observedValue.Property);
            }

            return -1;
        }

        /// <summary>
        /// Holds one table row as preformatted strings. The column properties registered above bind
        /// to these members by name.
        /// </summary>
        private class Item
        {
            public string Name { get; set; }
            public string Insolation { get; set; }
            public string InsolationBalance { get; set; }
            public string InsolationArea { get; set; }
            public string Result { get; set; }
        }
    }
}
