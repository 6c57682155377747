/*
 * Extension helpers that keep per-object values such as view flags, uniformity, an exploded index
 * and a rotator point in the DynamicProperties bag (DP) of groups, materials and scene nodes, with
 * each getter reading one keyed property and each setter writing the same key back through the
 * indexer. A second group copies values from ApplicationSettings.Instance into a bag, optionally
 * only for keys the bag does not yet contain. AddXMLActivators fills the activator and parser
 * dictionaries used to read XML, keyed by type-name strings, and adds or leaves out some entries
 * by file version.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Prices;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Modelling.Properties;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.UI.WPF.XML;
using BuildingDesign.Computations;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Report;
using BuildingDesign.Roof;
using BuildingDesign.Room;

namespace BuildingDesign
{
    public static partial class Helper
    {
        /// <summary>
        /// Prefers the transformation stored under TmpTransformationProperty; only when that lookup
        /// gives null does it fall back to the node's Tag cast to ITransformation, so the result is
        /// null when neither holds one.
        /// </summary>
        public static ITransformation<Vector3, double>? TmpToWorldTransformation(
            this ISceneNode<Vector3> gridNodeOnSurfaceFactory)
        {
            return gridNodeOnSurfaceFactory.Value<ITransformation<Vector3, double>>(TmpTransformationProperty)
                   ?? gridNodeOnSurfaceFactory.Tag as ITransformation<Vector3, double>;
        }

        #region EvaluatedPointsGroup

        /// <summary>
        /// Reads the value that SetUniformity stores under UniformityProperty in the group's DP.
        /// </summary>
        public static double Uniformity(
            this IEvaluatedPointsGroup group) => group.DP.Value<double>(UniformityProperty);

        /// <summary>
        /// Writes through the indexer, so any earlier uniformity under the same key is replaced.
        /// </summary>
        public static void SetUniformity(
            this IEvaluatedPointsGroup group, double uniformity)
        {
            group.DP[UniformityProperty] = uniformity;
        }

        #endregion

        #region EvaluatedPointValueMaterial

        /// <summary>
        /// Each getter in this region pairs with the setter below it on the same DynamicProperty
        /// key, so a flag written by a setter is read back by its matching getter.
        /// </summary>
        public static bool ViewEvaluationPointsValues(
            this EvaluatedPointValueMaterial material) =>
            material.DP.Value<bool>(ViewEvaluationPointsValuesProperty);

        public static void SetViewEvaluationPointsValues(
            this EvaluatedPointValueMaterial material, bool viewEvaluationPointsValues) => 
            material.DP[ViewEvaluationPointsValuesProperty] = viewEvaluationPointsValues;

        public static bool ViewEvaluationPoints(
            this EvaluatedPointValueMaterial material) =>
            material.DP.Value<bool>(ViewEvaluationPointsProperty);

        public static void SetViewEvaluationPoints(
            this EvaluatedPointValueMaterial material, bool viewEvaluationPoints) => 
            material.DP[ViewEvaluationPointsProperty] = viewEvaluationPoints;

        public static bool ViewNames(
            this EvaluatedPointValueMaterial material) =>
            material.DP.Value<bool>(ViewNamesProperty);

        public static void SetViewNames(
            this EvaluatedPointValueMaterial material, bool viewNames) =>
            material.DP[ViewNamesProperty] = viewNames;

        public static bool ViewIsoLines(
            this EvaluatedPointValueMaterial material) =>
            material.DP.Value<bool>(ViewIsoLinesProperty);

        public static void SetViewIsoLines(
            this EvaluatedPointValueMaterial material, bool viewIsoLines) =>
            material.DP[ViewIsoLinesProperty] = viewIsoLines;

        public static bool ViewFilledIsoLines(
            this EvaluatedPointValueMaterial material) =>
            material.DP.Value<bool>(ViewFilledIsoLinesProperty);

        /// <summary>
        /// Although the parameter is named viewIsoLines, this writes ViewFilledIsoLinesProperty, a
        /// different key from SetViewIsoLines, so the plain and filled iso-line flags are stored
        /// apart.
        /// </summary>
        public static void SetViewFilledIsoLines(
                this EvaluatedPointValueMaterial material, bool viewIsoLines) =>
            material.DP[ViewFilledIsoLinesProperty] = viewIsoLines;

        #endregion

        #region ISceneNode<Vector3>

        /// <summary>
        /// Read-only here; this region has no matching setter for the index.
        /// </summary>
        public static int ExplodedNodeIndex(this ISceneNode<Vector3> sceneNode) => sceneNode.DP.Value<int>(ExplodedNodeIndexProperty);

        #endregion

        #region Set from settings

        /// <summary>
        /// Overwrites every listed property with the setting stored under the same key, whether or
        /// not the bag already had a value; an empty argument list changes nothing.
        /// </summary>
        public static void SetFromSettings(this DynamicProperties dp, params DynamicProperty[] properties)
        {
            foreach (var property in properties)
                    dp.SetValue(property, ApplicationSettings.Instance.GetValue(property));
        }

        /// <summary>
        /// Writes property but looks the default up under settingsProperty, and only when property
        /// is absent. Example: with property A missing and settingsProperty B, dp[A] becomes the
        /// setting for B; if A is present it is kept.
        /// </summary>
        public static void SetFromSettingToDifferentPropertyIfNotContained(
            this DynamicProperties dp, DynamicProperty property, DynamicProperty settingsProperty)
        {
            if (!dp.Contains(property))
                dp.SetValue(property, ApplicationSettings.Instance.GetValue(settingsProperty));
        }

        /// <summary>
        /// Checks each property on its own, so in one call some keys can be filled from settings
        /// while keys already present keep their values.
        /// </summary>
        public static void SetFromSettingsIfNotContained(this DynamicProperties dp,
            params DynamicProperty[] properties)
        {
            foreach (var property in properties)
                if (!dp.Contains(property))
                    dp.SetValue(property, ApplicationSettings.Instance.GetValue(property));
        }

        /// <summary>
        /// Same per-property check as SetFromSettingsIfNotContained, but writes through
        /// SetValueFast instead of SetValue.
        /// </summary>
        public static void SetFromSettingsIfNotContainedFast(this DynamicProperties dp, params DynamicProperty[] properties)
        {
            foreach (var property in properties)
                if (!dp.Contains(property))
                    dp.SetValueFast(property, ApplicationSettings.Instance.GetValue(property));
        }

        #endregion

        /// <summary>
        /// Reads the flag that SetViewEvaluationPointNormal writes under
        /// ViewEvaluationPointNormalProperty.
        /// </summary>
        public static bool ViewEvaluationPointNormal(
                this EvaluatedPointValueMaterial material) => material.DP.Value<bool>(ViewEvaluationPointNormalProperty);

        public static void SetViewEvaluationPointNormal(
                this EvaluatedPointValueMaterial material, bool viewEvaluationPointNormal) => material.DP[ViewEvaluationPointNormalProperty] = viewEvaluationPointNormal;

        #region ISceneNode<Vector3>

        /// <summary>
        /// Returns the Vector3 that SetDirectionRotatorPoint stored in the node's DP.
        /// </summary>
        public static Vector3 DirectionRotatorPoint(
            this ISceneNode<Vector3> node) => 
            node.DP.Value<Vector3>(DirectionRotatorPointProperty);

        public static void SetDirectionRotatorPoint(
            this ISceneNode<Vector3> node, Vector3 position) => 
            node.DP[DirectionRotatorPointProperty] = position;

        #endregion

        #region XML

        /// <summary>
        /// Registers by string key, so a later assignment to a key replaces an earlier one. Version
        /// gates decide some entries: below 32 the ResourceValue entry is added, from 36 the four
        /// IndexPolygon and IndexPolyline list keys are added. A version-35 file therefore gets
        /// neither gated group.
        /// </summary>
        public static void AddXMLActivators(int version,
                IDictionary<string, IObjectActivator> activators,
                IDictionary<string, IXmlParser> parsers)
        {
            // This literal key is registered only for files older than version 32.
            if (version < 32)
                activators["BuildingDesign.ResourceValue`1[System.String]"] = new ResourceValue<string>.Activator();

            // typeof(X).ToString() gives the full type name, with generic arguments in brackets,
            // which must match the name used as the lookup key.
            activators[typeof(ReportSettings).ToString()] = new ReportSettings.Activator();
            activators[typeof(Report.Item).ToString()] = new Report.Item.Activator();
            activators.AddNotifyChangeListActivator<Report.Item>();
            
            activators[typeof(PriceList<PluginPriceKey>).ToString()] = new PriceList<PluginPriceKey>.Activator();
            activators[typeof(PluginPriceKey).ToString()] = new PluginPriceKey.Activator();
            activators.AddDictionaryActivator<PluginPriceKey, decimal>();

            activators[typeof(User).ToString()] = new User.Activator();
            activators[typeof(ViewMode3D).ToString()] = new ViewMode3D.Activator();
            activators[typeof(EvaluatedPointValueMaterial).ToString()] = new EvaluatedPointValueMaterial.Activator();
            activators[typeof(Room.Room).ToString()] = new Room.Room.Activator();
            activators[typeof(Project.Project).ToString()] = new Project.Project.Activator();
            // One activator instance is registered under the literal name and under its own type
            // name, so elements tagged with either produce a GridEvaluatedPointsGroupInRoom.
            var gridActivator = new GridEvaluatedPointsGroupInRoom.Activator();
            activators["BuildingDesign.EvaluatedPoints.GridEvaluatedPointsGroup"] = gridActivator;
            activators[typeof(GridEvaluatedPointsGroupInRoom).ToString()] = gridActivator;
            activators[typeof(GridEvaluatedPointsGroupOnSurface).ToString()]
                = new GridEvaluatedPointsGroupOnSurface.Activator();
            activators[typeof(CustomEvaluatedPointsGroup).ToString()]
                = new CustomEvaluatedPointsGroup.Activator();
            activators[typeof(EvaluatedPoint).ToString()] = new EvaluatedPoint.Activator();
            // Uses FullName rather than ToString; for the non-generic BitmapImage both give the
            // same text.
            activators[typeof(BitmapImage).FullName] = new PngImageSourceActivator();
            activators[typeof(GeometryNode<HeightMap>).ToString()] = new GeometryNode<HeightMap>.Activator();
            activators.AddArrayActivator<ISceneNode<Vector3>>();
            activators.AddArrayActivator<NamedUri>();

            activators.AddNotifyChangeListActivator<IPlugin>();
            activators.AddNotifyChangeListActivator<object>();
            activators.AddListActivator<string>();

            // The MethodList key does not come from a type, so it is bound to a delegate activator
            // that calls Project.Project.MethodListActivator.
            activators["BuildingDesign.Project.MethodList"] = new DelegateActivator<object>(Project.Project.MethodListActivator);
            activators[typeof(UserSceneView).ToString()] = new UserSceneView.Activator();
            activators.AddNotifyChangeListActivator<UserSceneView>();

            // Room.Room
            parsers.AddEnumParser<Cleanness>();

            // Project.Project
            activators[typeof(PluginList).ToString()] = new PluginList.Activator();
            activators[typeof(ViewModeItem<Vector3>).ToString()] = new ViewModeItem<Vector3>.Activator();
            activators.AddNotifyChangeListActivator<ViewModeItem<Vector3>>();

            // plugin
            activators[typeof(AvailablePlugin).ToString()] = new AvailablePlugin.Activator();
            activators[typeof(PluginVersion).ToString()] = new PluginVersion.Activator();
            // Reads the element's text, converts it with the WPF ColorConverter (for example a
            // named color or a hex string), and wraps the resulting Color in a new
            // SolidColorBrush.
            parsers[typeof(SolidColorBrush).ToString()] =
                new DelegateXmlParser((reader, xmlReader) =>
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString(xmlReader.ReadElementContentAsString())));

            activators.AddArrayActivator<MultiCulture<string>>();
            activators.AddArrayActivator<IMultiCulture<string>>();
            
            // Each Vector3 takes 24 bytes as three doubles at offsets 0, 8 and 16 from the element
            // start; an element starting at byte 48 reads X, Y and Z from 48, 56 and 64.
            // BitConverter uses the machine's byte order.
            activators.AddBinaryListActivator<Vector3>(
                (bytes, offset) => new Vector3(
                    BitConverter.ToDouble(bytes, offset),
                    BitConverter.ToDouble(bytes, offset + 8),
                    BitConverter.ToDouble(bytes, offset + 16)), 3 * 8);
            // Same 24-byte Vector3 decoder, used here for a channel list keyed by string.
            activators.AddBinnaryChannelListActivator<Vector3, string>(
                (bytes, offset) => new Vector3(
                    BitConverter.ToDouble(bytes, offset),
                    BitConverter.ToDouble(bytes, offset + 8),
                    BitConverter.ToDouble(bytes, offset + 16)), 3 * 8);
            activators.AddBinaryIntListActivator();
            // objects/GridNodeFactory
            activators["BuildingDesign.GridNodeFactory"] =
                new GridNodeFactoryActivator();

            //OldRoof/Roof
            activators["BuildingDesign.Roof.Roof"] =
                new PolygonRoof.Activator();
            //OldRoof/Roof/EdgeData
            activators["BuildingDesign.Roof.Roof+EdgeData"] =
                new PolygonRoof.EdgeData.Activator();
            //OldRoof/Roof/NotifyChangeList<EdgeData>
            activators["LorsaRa.Common.Collections.NotifyChangeList`1[BuildingDesign.Roof.Roof+EdgeData]"] =
                new NotifyChangeList<PolygonRoof.EdgeData>.Activator();

            // Also registers the list under PolygonRoof.EdgeData's own type name, next to the
            // literal key above.
            activators.AddNotifyChangeListActivator<PolygonRoof.EdgeData>();

            activators.AddArrayActivator<Project.Tree.Item>();
            activators[typeof(ProjectItem).ToString()] = new ProjectItem.Activator();
            activators[typeof(ProjectItem.ChildrenCollection).ToString()] = new ProjectItem.ChildrenCollection.Activator();
            activators[typeof(NodeItem).ToString()] = new NodeItem.Activator();
            activators[typeof(EvaluatedPointsGroupItem).ToString()] = new EvaluatedPointsGroupItem.Activator();
            activators[typeof(SemanticNodeItem).ToString()] = new SemanticNodeItem.Activator();
            activators[typeof(SemanticChildren).ToString()] = new SemanticChildren.Activator();
            // SemanticChildren, SemanticChildrenCollection and NodeChildrenCollection each get
            // both a literal nested-type name and their own type name, so either spelling in a
            // file resolves to the same activator kind.
            activators["BuildingDesign.Project.Tree.SemanticNodeItem+SemanticChildren"] = new SemanticChildren.Activator();
            activators["BuildingDesign.Project.Tree.NodeItem+SemanticChildrenCollection"] = new SemanticChildrenCollection.Activator();
            activators["BuildingDesign.Project.Tree.NodeItem+NodeChildrenCollection"] = new NodeChildrenCollection.Activator();
            activators[typeof(SemanticChildrenCollection).ToString()] = new SemanticChildrenCollection.Activator();
            activators[typeof(NodeChildrenCollection).ToString()] = new NodeChildrenCollection.Activator();
            activators[typeof(Channel<string, IsInsideEnum>).ToString()] = new Channel<string, IsInsideEnum>.Activator();

            activators[typeof(UserSceneViewItem).ToString()] = new UserSceneViewItem.Activator();

            // IsInsideEnum takes one byte per element, cast straight to the enum.
            activators.AddBinaryListActivator<IsInsideEnum>((bytes, offset) => (IsInsideEnum)bytes[offset], 1);

            // Unaligned channel list: no fixed element size is given, so each IndexPolygon is
            // built by CreateIndexPolygonFromBytes.
            activators.AddBinnaryUnalignedChannelListActivator<IndexPolygon, string>(
                LorsaRa.Math.Helper.CreateIndexPolygonFromBytes);

            activators[typeof(ValuesProvider).ToString()] = new ValuesProvider.Activator();
            activators.AddListActivator<Tuple<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>>();
            activators.AddTupleActivator<DynamicProperty, DynamicProperty, DynamicProperty, ComparisonOperators>();

            activators[typeof(Mode).ToString()] = new Mode.Activator();
            // Mode lists are registered with the variant that also handles a current item.
            activators.AddNotifyChangeListWithCurrentActivator<Mode>();

            // IsValid cashe

            activators.AddDictionaryActivator<ISceneNode<Vector3>, double>();
            // Tuple of two scene nodes, alongside the node-to-double dictionary registered just
            // above.
            activators.AddTupleActivator<ISceneNode<Vector3>, ISceneNode<Vector3>>();
            parsers.AddEnumParser<ViewModes>();

            activators.AddNotifyChangeListActivator<string>();
            activators.AddArrayActivator<int>();
            activators.AddNotifyChangeListActivator<ISceneNodeLayer>();

            parsers.AddEnumParser<InvalidationMode>();
            // From version 36 these four collection types are read by
            // BinaryUnalignedArrayActivator, which takes ByteConversionHelper.ToInt and a
            // ParseWithoutAlignment callback; below 36 no entry for these keys is added here.
            if (version >= 36)
            {
                activators[typeof(List<IndexPolygon>).ToString()] =
                    new BinaryUnalignedArrayActivator<IndexPolygon>(
                        ByteConversionHelper.ToInt,
                        BinaryArrayActivator<IndexPolygon>.ParseWithoutAlignment);

                activators[typeof(NotifyChangeList<IndexPolygon>).ToString()] =
                    new BinaryUnalignedArrayActivator<IndexPolygon>(
                        ByteConversionHelper.ToInt,
                        NotifyChangeListActivator<IndexPolygon>.ParseWithoutAlignment);

                activators[typeof(List<IndexPolyline>).ToString()] =
                    new BinaryUnalignedArrayActivator<IndexPolyline>(
                        ByteConversionHelper.ToInt,
                        BinaryArrayActivator<IndexPolyline>.ParseWithoutAlignment);

                activators[typeof(NotifyChangeList<IndexPolyline>).ToString()] =
                    new BinaryUnalignedArrayActivator<IndexPolyline>(
                        ByteConversionHelper.ToInt,
                        NotifyChangeListActivator<IndexPolyline>.ParseWithoutAlignment);
            }

            // Fixed-size binary arrays: each FramePartData element takes 9 bytes and each
            // FrameThickness element 32 bytes (4 * 8), decoded by the matching FrameData
            // activator.
            activators.AddBinaryArrayActivator<FramePartData>(FrameData.FramePartDataActivator, 9);
            activators.AddBinaryArrayActivator<FrameThickness>(FrameData.FrameThicknessActivator, 4 * 8);
        }

        #endregion
    }
}
