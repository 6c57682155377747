/*
 * Registers the dynamic properties used by the lightning protection model, loads the root product
 * group from the plugin's database file, and sets up XML readers and writers for Evtatec data. It
 * also computes protected radii and refreshes evaluated point groups. All property fields are
 * assigned in the static constructor, which runs before any member of the class is first used.
 * This ordering matters because RootGroup and the Evtatec id accessors read EvtatecIdProperty. The
 * reader setup methods are registered as initializers on the data source before it is queried, so
 * the stored groups and Easat objects can be built while reading.
 */
using System.Collections.Generic;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.Qualities;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.Collections;
using System;
using BuildingDesign.Evtatec.Easat;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Products;
using LorsaRa.Data;
using LorsaRa.Modelling.Geometry;
using BuildingDesign.EvaluatedPointsGroups;
using System.Linq;
using System.Runtime.CompilerServices;
using LorsaRa.Common;
using BuildingDesign.Project;
using static LorsaRa.Common.Metadata;
using static LorsaRa.Common.Qualities.SI.Base;

namespace BuildingDesign.Evtatec
{
    /// <summary>
    /// Holds only static state and extension methods, so every registered property and cached group
    /// is shared by the whole process.
    /// </summary>
    public static class Helper
    {
		/// <summary>
		/// Dynamic property Evtatec ID.
		/// </summary>
		public static DynamicProperty EvtatecIdProperty;
        
		/// <summary>
        /// Dynamic property protection level.
        /// </summary>
        public static DynamicProperty ProtectionLevelProperty;

        /// <summary>
        /// Dynamic property advance time.
        /// </summary>
        public static DynamicProperty AdvanceTimeProperty;

        /// <summary>
        /// Dynamic property rolling sphere radius.
        /// </summary>
        public static DynamicProperty RollingSphereRadiusProperty;

        /// <summary>
        /// Dynamic property protected radius.
        /// </summary>
        public static DynamicProperty ProtectedRadiusProperty;

        /// <summary>
        /// Dynamic property real radius.
        /// </summary>
        public static DynamicProperty RealRadiusProperty;

        /// <summary>
        /// Dynamic property overlap.
        /// </summary>
        public static DynamicProperty OverlapProperty;

        /// <summary>
        /// Dynamic property is protected.
        /// </summary>
        public static DynamicProperty IsProtectedProperty;

        /// <summary>
        /// Dynamic property pole height.
        /// </summary>
        public static DynamicProperty OverHeightProperty;

        /// <summary>
        /// Dynamic property object height.
        /// </summary>
        public static DynamicProperty HeightProperty;

        /// <summary>
        /// Dynamic property radius reduction.
        /// </summary>
        public static DynamicProperty ProtectedRadiusReductionProperty;
        
        /// <summary>
        /// Dynamic property safe distance of isolation.
        /// </summary>
        public static DynamicProperty SafeIsolationDistancesProperty;

        /// <summary>
        /// Dynamic property project specification datas.
        /// </summary>
        public static DynamicProperty ProjectSpecificationsDataProperty;

        /// <summary>
        /// Dynamic property evtatec point size.
        /// </summary>
        public static DynamicProperty EvtatecPointSizeProperty;

        /// <summary>
        /// Easat semantic.
        /// </summary>
        public static readonly string EasatSemantic = "Easat";

		/// <summary>
		/// Root group id.
		/// </summary>
		public const int RootGroupId = 999;
        
        /// <summary>
        /// Mesh step used by both the curve and surface meshers of
        /// DefaultProtectedSpaceMeshParameters and by the curve mesher of the wire parameters. It
        /// must stay declared above those fields, because static initializers run in textual order
        /// and a later declaration would still read 0 there.
        /// </summary>
        public static readonly double DefaultProtectedSpaceMeshStep = 0.1;

        /// <summary>
        /// Coarser step that controls the surface mesher of the wire parameters and the only mesher
        /// of the curve parameters.
        /// </summary>
        public static readonly double DefaultProtectedSpaceWireMeshStep = 5;

        /// <summary>
        /// Meshes both curves and surfaces at the fine 0.1 step. Curves carry only positions, while
        /// surfaces carry positions and normals.
        /// </summary>
        public static readonly SurfaceMeshParameters<Vector3> DefaultProtectedSpaceMeshParameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(DefaultProtectedSpaceMeshStep), new UniformParametricSurfaceMesher(DefaultProtectedSpaceMeshStep),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.Normal), 100.0d);

        /// <summary>
        /// Uses the same fine step as the solid mesh for curves but the coarse 5 step for surfaces,
        /// so surfaces come out as a sparse grid while their boundary curves stay smooth.
        /// </summary>
        public static readonly SurfaceMeshParameters<Vector3> DefaultProtectedSpaceWireMeshParameters = new SurfaceMeshParameters<Vector3>(new UniformParametricCurveMesher(DefaultProtectedSpaceMeshStep), new UniformParametricSurfaceMesher(DefaultProtectedSpaceWireMeshStep),
            new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.Normal), 100.0d);

		/// <summary>
		/// Curve-only parameters that sample at the coarse 5 step and carry only positions.
		/// </summary>
		public static readonly CurveMeshParameters<Vector3> DefaultProtectedSpaceCurveMeshParameters = new CurveMeshParameters<Vector3>(new UniformParametricCurveMesher(DefaultProtectedSpaceWireMeshStep),
			new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), 100.0d);
		#region Root group

		/// <summary>
		/// Group.
		/// </summary>
		private static Group _rootGroup;

		/// <summary>
		/// The root of the product groups of the Evtatec database (the group with <see cref="RootGroupId"/>),
		/// read once from the database of the enabled plugin. Documents name their groups by id within it.
		/// Without the database the root is an empty group, looked for again on the next use.
		/// </summary>
		public static LorsaRa.Data.Group RootGroup
		{
			// The lookup runs only while no group has been cached. After a successful load the
			// database is never read again.
			get
			{
				if (_rootGroup == null)
				{
					// Yields null when no enabled plugin has the id "Evtatec", and in that case
					// the file check below is skipped.
					string dataPath = AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.EnabledPlugins.Where(p => p.Id == "Evtatec").Select(p => p.DataPath).FirstOrDefault();
					// A missing data path or missing database file leaves _rootGroup null, which
					// leads to the empty fallback group.
					if (!string.IsNullOrEmpty(dataPath) && System.IO.File.Exists(System.IO.Path.Combine(dataPath, "Evtatec.db")))
					{
						// The source is disposed when the block ends, so the group must be fully
						// materialized by FirstOrDefault inside it.
						using (var source = new CompressedXmlDataSource(CompressedXmlDataSource.WriteFormat.Optimal, System.IO.Path.Combine(dataPath, "Evtatec.db")))
						{
							// Both initializers must be added before Query is called, because they
							// register the activators needed to create Group and Easat objects
							// from the stored XML.
							source.Reader.Initializators.Add(SetupGroupDataSourceReaders);
							source.Reader.Initializators.Add(SetupEasatsDataSourceReaders);
							// Groups without an Evtatec id are skipped before their id is
							// compared. Only a group whose id equals 999 is cached.
							_rootGroup = source.Query<Group>().FirstOrDefault(g => !DynamicProperty.IsUnsetValue(g.GetValue(EvtatecIdProperty)) && g.EvtatecId() == RootGroupId);
						}
					}
					// The fallback is never cached. Each access without the database returns a new
					// empty group, so two calls can return different instances.
					if (_rootGroup == null)
					{
						var empty = new Group();
						// The fallback gets id 999, so code that reads the root's id sees the same
						// value as for a loaded root.
						empty.SetEvtatecId(RootGroupId);
						return empty;
					}
				}
				// Returns the cached group, which is the same instance on every later call.
				return _rootGroup;
			}
		}

		#endregion

		/// <summary>
		/// Static constructor.
		/// </summary>
		static Helper()
        {
			// Protection level
			ProtectionLevelProperty = DynamicProperty.Register("ProtectionLevel", typeof(SceneNode<Vector3>), ProtectionLevels.III, true);
            // Display names are resource lookups keyed by the property name, and most properties
            // below follow the same pattern.
            Name.SetValue(ProtectionLevelProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("ProtectionLevel"));
            // Puts the property in the technical group of the property editor, alongside the other
            // computed values registered here.
            Metadata.Group[ProtectionLevelProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;

			// Rolling sphere radius
			RollingSphereRadiusProperty = DynamicProperty.Register("RollingSphereRadius", typeof(SceneNode<Vector3>), 45d, true);
            Name.SetValue(RollingSphereRadiusProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("RollingSphereRadius"));
            Metadata.Group[RollingSphereRadiusProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[RollingSphereRadiusProperty.Metadata] = Meter;
            Metadata.DisplayQuality[RollingSphereRadiusProperty.Metadata] = Meter;
            Metadata.IsReadOnly[RollingSphereRadiusProperty.Metadata] = true;

			// Evtatec Id
			EvtatecIdProperty = DynamicProperty.RegisterUnset<int>("EvtatecId", typeof(DynamicProperties), exportable: false, userEditable: true);
			Name[EvtatecIdProperty.Metadata] = "EvtatecId";
			IsEnabled[EvtatecIdProperty.Metadata] = false;

			// Advance time
			AdvanceTimeProperty = DynamicProperty.Register<double>("AdvanceTime", typeof(Product), 0, true, null, true);
            Name.SetValue(AdvanceTimeProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("AdvanceTime"));
            Metadata.Group[AdvanceTimeProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[AdvanceTimeProperty.Metadata] = Second;
			Metadata.NumberFormat[AdvanceTimeProperty.Metadata] = "F0";
			// Shown in microseconds with no decimals. For example, a stored 0.000025 s is
			// displayed as 25.
			Metadata.DisplayQuality[AdvanceTimeProperty.Metadata] = LorsaRa.Common.Qualities.Helper.Multiply(Second, Prefixes.Micro, null, null, 0d);
            
            // Protected radius 
            ProtectedRadiusProperty = DynamicProperty.Register("ProtectedRadius", typeof(SceneNode<Vector3>), 0.0, true);
            Name.SetValue(ProtectedRadiusProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("ProtectedRadius"));
            Metadata.Group[ProtectedRadiusProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[ProtectedRadiusProperty.Metadata] = Meter;
            Metadata.DisplayQuality[ProtectedRadiusProperty.Metadata] = Meter;
            Metadata.NumberFormat[ProtectedRadiusProperty.Metadata] = "F2";
            Metadata.IsReadOnly[ProtectedRadiusProperty.Metadata] = true;

			// Real radius
			RealRadiusProperty = DynamicProperty.Register("RealRadius", typeof(SceneNode<Vector3>), 0.0, true);
            Name.SetValue(RealRadiusProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("RealRadius"));
            Metadata.Group[RealRadiusProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[RealRadiusProperty.Metadata] = Meter;
            Metadata.DisplayQuality[RealRadiusProperty.Metadata] = Meter;
            Metadata.NumberFormat[RealRadiusProperty.Metadata] = "F2";
            Metadata.IsReadOnly[RealRadiusProperty.Metadata] = true;

			// Overlap
			OverlapProperty = DynamicProperty.Register("Overlap", typeof(SceneNode<Vector3>), 0.0, true);
            Name.SetValue(OverlapProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("Overlap"));
            Metadata.Group[OverlapProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[OverlapProperty.Metadata] = Meter;
            Metadata.DisplayQuality[OverlapProperty.Metadata] = Meter;
            Metadata.NumberFormat[OverlapProperty.Metadata] = "F2";
            Metadata.IsReadOnly[OverlapProperty.Metadata] = true;

			// Height of pole
			OverHeightProperty = DynamicProperty.Register("OverHeight", typeof(SceneNode<Vector3>), 0.0, true);
            Name.SetValue(OverHeightProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("OverHeight"));
            Metadata.Group[OverHeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[OverHeightProperty.Metadata] = Meter;
            Metadata.DisplayQuality[OverHeightProperty.Metadata] = Meter;
            Metadata.NumberFormat[OverHeightProperty.Metadata] = "F2";
            Metadata.IsReadOnly[OverHeightProperty.Metadata] = true;

			// Object height
			HeightProperty = DynamicProperty.Register("Height", typeof(SceneNode<Vector3>), 0.0, true);
            Name.SetValue(HeightProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("Height"));
            Metadata.Group[HeightProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            Metadata.Quality[HeightProperty.Metadata] = Meter;
            Metadata.DisplayQuality[HeightProperty.Metadata] = Meter;
            Metadata.NumberFormat[HeightProperty.Metadata] = "F2";
            Metadata.IsReadOnly[HeightProperty.Metadata] = true;
            
			// Is protected
            IsProtectedProperty = DynamicProperty.Register("IsProtected", typeof(SceneNode<Vector3>), false, true);
            Name.SetValue(IsProtectedProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("IsProtected"));
            Metadata.Group[IsProtectedProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[IsProtectedProperty.Metadata] = LorsaRa.Common.WPF.Converters.BoolToTextConverter.Instance;
            Metadata.IsReadOnly[IsProtectedProperty.Metadata] = true;

			// SafeIsolationDistances
			SafeIsolationDistancesProperty = DynamicProperty.Register<NotifyChangeList<SafeIsolationDistance>>("SafeIsolationDistances", typeof(BuildingDesign.Project.Project), null, true);
            Name.SetValue(SafeIsolationDistancesProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("SafeIsolationDistances"));
            Metadata.Group[SafeIsolationDistancesProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;            
            Metadata.IsEnabled[SafeIsolationDistancesProperty.Metadata] = false;

			// Specification Data
			ProjectSpecificationsDataProperty = DynamicProperty.Register<NotifyChangeList<SpecificationData>>("ProjectSpecificationsData", typeof(BuildingDesign.Project.Project), null, true);
			Metadata.IsEnabled[ProjectSpecificationsDataProperty.Metadata] = false;

			// Evtatec point size
			EvtatecPointSizeProperty = DynamicProperty.Register("EvtatecPointSize", (double)10, true);
			Name[EvtatecPointSizeProperty.Metadata] = LorsaRa.Modelling.Properties.Resources.PointSize;
			// Listed under the rendering group with an " - Evtatec" suffix rather than in the
			// technical group.
			Metadata.Group[EvtatecPointSizeProperty.Metadata] = BuildingDesign.Properties.Resources.Group_Rendering + " - Evtatec";
			// Editor input is limited to the range 1 to 25.
			LorsaRa.Common.WPF.Metadata.ValidationRule[EvtatecPointSizeProperty.Metadata] = new LorsaRa.Common.WPF.RangeValidationRule<double>(1.0, 25.0);
            
            // Pole radius reduction
            ProtectedRadiusReductionProperty = DynamicProperty.Register<bool>("ProtectedRadiusReduction", typeof(SceneNode<Vector3>), false, true);
            Name.SetValue(ProtectedRadiusReductionProperty.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("ProtectedRadiusReduction"));
            Metadata.Group[ProtectedRadiusReductionProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_Technical;
            LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[ProtectedRadiusReductionProperty.Metadata] = LorsaRa.Common.WPF.Converters.BoolToTextConverter.Instance;
            Metadata.IsReadOnly[ProtectedRadiusReductionProperty.Metadata] = false;
		}
		#region Dynamic property accessors

		/// <summary>
		/// Returns the value of the Evtatec ID.
		/// </summary>
		public static int EvtatecId(this IHaveDynamicProperties dp)
		{
			// This reads the ID stored by SetEvtatecId.
			return LorsaRa.Common.Collections.Helper.Value<int>(dp.DP, EvtatecIdProperty);
		}

		/// <summary>
		/// Sets the new Evtatec ID.
		/// </summary>
		public static void SetEvtatecId(this IHaveDynamicProperties dp, int groupId)
		{
			// Writing the id makes the property set, so a group tagged here passes the unset check
			// in RootGroup.
			dp.DP[EvtatecIdProperty] = groupId;
		}
		#endregion

		/// <summary>
		/// Setups easats data source writers.
		/// </summary>
		public static void SetupEasatsDataSourceWriters(XMLDataSource dataSource)
        {
            // Easat writers add the electrical product serializators on top of the common ones,
            // matching the electrical activators added in SetupEasatsDataSourceReaders.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);
            LorsaRa.Products.Electrical.Helper.AddXMLSerializators(dataSource.Writer);
        }

        /// <summary>
        /// Setups easats data source readers.
        /// </summary>
        public static void SetupEasatsDataSourceReaders(LorsaRa.Common.XML.IReader reader)
        {
            // Registers deserializers from every library whose objects can appear in an Easat
            // file. A type whose library is not listed here cannot be activated while reading.
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Electrical.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Math.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
        }

        /// <summary>
        /// Setups group data source readers.
        /// </summary>
        public static void SetupGroupDataSourceReaders(LorsaRa.Common.XML.IReader reader)
        {
            // Group files need fewer libraries than Easat files, with no products, electrical,
            // math or modelling activators.
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            // Runs after the helper calls above, so this indexer assignment replaces any Group
            // activator they may have added.
            reader.Activators[typeof(Group).FullName] = new Group.Activator();
        }

        /// <summary>
        /// Setups group data source writers.
        /// </summary>
        public static void SetupGroupDataSourceWriters(XMLDataSource dataSource)
        {
            // Group writers add only the common serializators, which mirrors the smaller set of
            // activators in SetupGroupDataSourceReaders.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);
        }

        /// <summary>
        /// Returns the protected radius for the given height.
        /// </summary>
        public static double GetProtectionRadius(double height, double rollingSphereRadius, double advanceTime, bool reducedProtectedRadius)
        {
            // Heights below 2 m give no protection. The 1.9999 threshold keeps a height computed
            // as slightly under 2 from being cut off.
            if (height < 1.9999)
                return 0;

            // The radius at the real height is used here only to check that it is positive.
            // Heights from 2 m up to 5 m replace it below.
            double value = ProtectionRadiusFormula(height, rollingSphereRadius, advanceTime, reducedProtectedRadius);
            // Covers the case where the formula finds no protection. For example, height 100 with
            // radius 45 and advance time 0 gives 100 × (90 − 100) < 0.
            if (value <= 0)
                return 0;

            // Between 2 m and 5 m the radius grows linearly with height up to the 5 m value. With
            // radius 45 and advance time 0, R(5) = √(5 × 85) ≈ 20.62, so a height of 3 m gives 3 ×
            // 20.62 / 5 ≈ 12.37.
            if (height >= 1.9999 && height < 5 )
                value = height * ProtectionRadiusFormula(5, rollingSphereRadius, advanceTime, reducedProtectedRadius) / 5;

            // From 5 m up the formula value is returned as is. For example, height 10 with radius
            // 45 and advance time 0 gives √(10 × 80) ≈ 28.28.
            return value;
        }

        /// <summary>
        /// Returns the protected radius.
        /// </summary>
        private static double ProtectionRadiusFormula(double height, double rollingSphereRadius, double advanceTime, bool reducedProtectedRadius)
        {
            // Scales the stored advance time by 10^6, so 0.00001 s becomes dm = 10.
            double dm = advanceTime * 1000000;

            // Computes h(2r − h) + dm(2r + dm). With h = 5, r = 45 and dm = 10 this is 425 + 1000
            // = 1425, and the radius is about 37.75.
            double underSqrt = (height * ((2 * rollingSphereRadius) - height)) + (dm * ((2 * rollingSphereRadius) + dm));
            // A non-positive sum returns 0 instead of passing a negative value to Sqrt, which
            // would give NaN.
            if (underSqrt <= 0)
                return 0;
            double reductionFactor = 1;
            if (reducedProtectedRadius)
                reductionFactor = 0.6;
            return (System.Math.Sqrt(underSqrt)) * reductionFactor;
        }

		/// <summary>
		/// Adds the XML activators to the reader.
		/// </summary>
		public static void AddXmlActivators(LorsaRa.Common.XML.IReader reader)
		{
			// Version, activators and parsers are taken from the same reader, so every
			// registration below goes into that reader's tables.
			int version = reader.Version;

			Dictionary<string, LorsaRa.Common.XML.IObjectActivator> activators = reader.Activators;
			Dictionary<string, LorsaRa.Common.XML.IXmlParser> parsers = reader.XmlParsers;

			// Evtatec nodes are created through the shared plugin activator rather than a
			// type-specific one.
			activators[typeof(Evtatec).FullName] = BuildingDesign.Plugin.PluginBase.Activator.Instance;
			// Lets stored ProtectionLevels values be parsed back. The matching writer is added in
			// AddXmlSerializators.
			LorsaRa.Common.XML.Helper.AddEnumParser<ProtectionLevels>(parsers);

			// Easat import
			activators[typeof(BuildingDesign.Evtatec.Easat.EasatNode).FullName] = new BuildingDesign.Evtatec.Easat.EasatNode.Activator();
			activators[typeof(ObservedValue).FullName] = new ObservedValue.Activator();

			// Safe isolation distance
			activators[typeof(SafeIsolationDistance).FullName] = new SafeIsolationDistance.Activator();
			LorsaRa.Common.XML.Helper.AddNotifyChangeListActivator<SafeIsolationDistance>(activators);
			LorsaRa.Common.XML.Helper.AddEnumParser<SafeIsolationDistance.IsolationMaterials>(parsers);

			// Specification data
			activators[typeof(SpecificationData).FullName] = new SpecificationData.Activator();
			LorsaRa.Common.XML.Helper.AddNotifyChangeListActivator<SpecificationData>(activators);

            // Group
            activators[typeof(Group).FullName] = BuildingDesign.Evtatec.Xml.GroupActivator.Instance;
		}

		/// <summary>
		/// Adds the XML serializators to the writer.
		/// </summary>
		public static void AddXmlSerializators(LorsaRa.Common.XML.IWriter writer)
		{
            // Writes both enums that AddXmlActivators parses, so their values round-trip through
            // XML.
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<ProtectionLevels>(writer);
            LorsaRa.Common.XML.Helper.AddEnumXmlWriter<SafeIsolationDistance.IsolationMaterials>(writer);     
            
            // Group
            writer.Serializators[typeof(Group)] = BuildingDesign.Evtatec.Xml.GroupSerializator.Instance;

        }

        /// <summary>
        /// Update all layer groups.
        /// </summary>
        public static void UpdateAllGroups(ISceneNode<Vector3> sceneNode)
        {
            // The node is checked before the semantic path search that starts from it.
            ValidationHelper.ValidateNonNullArgument(sceneNode, "scene");

            // Only nodes found under the "EvaluatedPointsGroup" semantic path that implement
            // IEvaluatedPointsGroup are refreshed. Each group whose observed value is this plugin's
            // ObservedValue is recomputed by it; other groups are skipped.
            foreach (IEvaluatedPointsGroup group in BuildingDesign.Project.Helper.FindSemanticPath(sceneNode, "EvaluatedPointsGroup").OfType<IEvaluatedPointsGroup>())
            {
                var observedValue = group.ObservedValue as ObservedValue;
                // The observed value is handed the group that owns it, so each group is recomputed
                // from its own state.
                observedValue?.UpdateGroup(group);
            }
        }
    }
}
