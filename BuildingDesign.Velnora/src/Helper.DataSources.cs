/*
 * Registers the XML activators, enum parsers and serializators that each kind of data source
 * (groups, subjects, luminaires, lamps, luminous characteristics) needs, and builds the root
 * luminaire group. Each reader setup fills the reader's Activators table, keyed by type-name
 * string, and its XmlParsers, by calling the shared library helpers first and then adding its own
 * entries. Because entries are assigned by key, a later assignment replaces an earlier one, so the
 * order of calls decides which activator wins. Several choices depend on reader.Version, so a
 * reader must have its version set before these methods run. Writer setups mirror this by filling
 * dataSource.Writer with serializators.
 */
using System;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Conditions;
using LorsaRa.Common.UserSettings;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.DatabaseEditor;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using static BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.GlareRatingBase;
using BuildingDesign.Velnora.EvaluatedPointsGroups;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Report;
using BuildingDesign.Velnora.Room;
using BuildingDesign.Velnora.Roads;
using BuildingDesign.Velnora.Roads.IlluminationClasses;
using BuildingDesign.Velnora.Sport;
using BuildingDesign.Velnora.UGRTable;
using BuildingDesign.Velnora.Xml;

namespace BuildingDesign.Velnora
{
    public static partial class Helper
    {
        /// <summary>
        /// General root for luminaire groups.
        /// </summary>
        public static Group CreateRootLuminaireGroup()
        {
            // The root group always has the same identity: the Guid made from 999 and the Velnora id
            // 999. Loading and saving depend on this, so both values must stay in step.
            var result = new Group(new ResourceValue<string>("All"), null, BuildingDesign.Helper.ToGuid(RootLuminaireGroupId));
            // The flag set here marks this group as the general luminaire group. Both values are
            // written with the fast setters, straight onto the new group before it is returned.
            result.SetValueFast(IsGeneralLuminaireGroupProperty, true);
            // The Velnora id is set from the same constant that produced the Guid above, so the
            // group's two identities stay paired.
            SetVelnoraIdFast(result, RootLuminaireGroupId);

            return result;
        }

        /// <summary>
        /// Activator used in <see cref="Velnora"/>.
        /// </summary>
        public static void AddXMLActivators(IReader reader)
        {
            // Version, Activators and XmlParsers are read once into locals; the version decides
            // the branches at the start and end of this method.
            var version = reader.Version;
            var activators = reader.Activators;
            var parsers = reader.XmlParsers;

            // Files older than version 32 store ResourceValue<string> under a
            // BuildingDesign.Velnora type name, so that old key is routed to the current
            // ResourceValue<string> activator.
            if (version < 32)
            {
                activators["BuildingDesign.Velnora.ResourceValue`1[System.String]"] = new ResourceValue<string>.Activator();
            }

            // The plugin type itself is built by the single shared PluginBase activator instance
            // rather than a new activator.
            activators[typeof(Velnora).ToString()] = BuildingDesign.Plugin.PluginBase.Activator.Instance;

            activators.AddArrayActivator<Group>();

            parsers.AddEnumParser<BindingType>();
            parsers.AddEnumParser<LampsChanging>();
            parsers.AddEnumParser<LuminaireMaintenanceType>();

            // Observed value types are keyed by typeof(T).ToString(); for non-generic types this
            // is the same string as FullName, which the Group key below uses.
            activators[typeof(IlluminationNormal).ToString()] = new IlluminationNormal.Activator();
            activators[typeof(IlluminationCamera).ToString()] = new IlluminationCamera.Activator();
            activators[typeof(IlluminationSpheric).ToString()] = new IlluminationSpheric.Activator();
            activators[typeof(IlluminationCylindric).ToString()] = new IlluminationCylindric.Activator();
            activators[typeof(UGR).ToString()] = new UGR.Activator();
            activators[typeof(GR).ToString()] = new GR.Activator();
            activators[typeof(AntiPanicIllumination).ToString()] = new AntiPanicIllumination.Activator();
            activators[typeof(GlareRatingValue).ToString()] = new GlareRatingValue.Activator();
            activators[typeof(EscapeRouteIllumination).ToString()] = new EscapeRouteIllumination.Activator();
            activators[typeof(IlluminationHemispheric).ToString()] = new IlluminationHemispheric.Activator();
            activators[typeof(IlluminationSemicylindric).ToString()] = new IlluminationSemicylindric.Activator();
            activators[typeof(IlluminationVertical).ToString()] = new IlluminationVertical.Activator();
            activators[typeof(RoadBrightness).ToString()] = new RoadBrightness.Activator();
            activators[typeof(RTable).ToString()] = new RTable.Activator();

            // Evaluation point group types that the shared library helpers do not register are
            // added here.
            activators[typeof(EscapeRouteEvaluationPointsGroup).ToString()] = new EscapeRouteEvaluationPointsGroup.Activator();
            activators[typeof(SphereEvaluationPointsGroup).ToString()] = new SphereEvaluationPointsGroup.Activator();

            // Maps from Vector2 to double need their own dictionary activator, registered by these
            // generic type arguments.
            activators.AddDictionaryActivator<Vector2, double>();

            // Luminaire group types are registered here; the version 11 branch further down
            // replaces the OnSurface entry for old files, so it has to run after this line.
            activators[typeof(GridLuminaireGroupInRoom).ToString()] = new GridLuminaireGroupInRoom.Activator();
            activators[typeof(GridLuminaireGroupOnSurface).ToString()] = new GridLuminaireGroupOnSurface.Activator();
            activators[typeof(GridLuminaireGroup).ToString()] = new GridLuminaireGroup.Activator();
            activators[typeof(CustomLuminaireGroup).ToString()] = new CustomLuminaireGroup.Activator();

            activators[typeof(ReferenceArea).ToString()] = new ReferenceArea.Activator();

            activators[typeof(RoomType).ToString()] = new RoomType.Activator();
            activators[typeof(AreaType).ToString()] = new AreaType.Activator();
            activators[typeof(LuminousCharacteristicData).ToString()] = new LuminousCharacteristicData.Activator();

            activators[typeof(BindingLuminaireGroup).ToString()] = new BindingLuminaireGroup.Activator();

            // Two tuple shapes are registered: a pair of an in-room grid group and a scene node,
            // and the same pair with an added bool.
            activators.AddTupleActivator<GridEvaluatedPointsGroupInRoom, ISceneNode<Vector3>>();
            activators.AddTupleActivator<GridEvaluatedPointsGroupInRoom, ISceneNode<Vector3>, bool>();

            activators.AddNotifyChangeListActivator<BindingType>();

            // Group is built by GroupActivator; the luminaire and lamp setups assign the same
            // activator again after all library helpers have run.
            activators[typeof(Group).FullName] = new GroupActivator();

            activators.AddListActivator<UsedLuminairesWizard.LuminaireData>();
            // Both a list of LuminaireData and a single LuminaireData item are registered, so
            // lists and their elements can be rebuilt.
            activators[typeof(UsedLuminairesWizard.LuminaireData).FullName] = new UsedLuminairesWizard.LuminaireData.Activator();

            activators[typeof(LinearLuminaireGroup).ToString()] = new LinearLuminaireGroup.Activator();
            activators[typeof(RoadLuminaireGroup).ToString()] = new RoadLuminaireGroup.Activator();
            activators[typeof(CrosswalkLuminaireGroup).ToString()] = new CrosswalkLuminaireGroup.Activator();

            activators[typeof(GridLuminaireGroupItem).ToString()] = new GridLuminaireGroupItem.Activator();
            activators[typeof(CustomLuminaireGroupItem).ToString()] = new CustomLuminaireGroupItem.Activator();

            parsers.AddEnumParser<StateOptions>();

            activators[typeof(StateCondition).ToString()] = new StateCondition.Activator();

            // For a generic type, ToString gives a name such as
            // MultiCultureValueCondition`1[System.String], with type arguments but no assembly
            // names; the key must match that exact form.
            activators[typeof(MultiCultureValueCondition<string>).ToString()] = new MultiCultureValueCondition<string>.Activator();

            // Both nested PlacementType enums get parsers; they are distinct types, so each needs
            // its own registration.
            parsers.AddEnumParser<RoadLuminaireGroup.PlacementType>();
            parsers.AddEnumParser<CrosswalkLuminaireGroup.PlacementType>();

            // TraficDirection is registered as an enum and as an array, and Vector3 arrays are
            // added alongside.
            parsers.AddEnumParser<TraficDirection>();
            activators.AddArrayActivator<TraficDirection>();
            activators.AddArrayActivator<Vector3>();

            activators.AddDictionaryActivator<Key, double>();

            // All six illumination class types point to one shared IlluminationClassBase activator
            // instance; the key only decides which stored type name reaches it.
            activators[typeof(CClass).ToString()] = IlluminationClassBase.Activator.Instance;
            activators[typeof(EVClass).ToString()] = IlluminationClassBase.Activator.Instance;
            activators[typeof(HSClass).ToString()] = IlluminationClassBase.Activator.Instance;
            activators[typeof(MClass).ToString()] = IlluminationClassBase.Activator.Instance;
            activators[typeof(PClass).ToString()] = IlluminationClassBase.Activator.Instance;
            activators[typeof(SCClass).ToString()] = IlluminationClassBase.Activator.Instance;

            activators[typeof(PClassIlluminationValuesProvider).ToString()] = new PClassIlluminationValuesProvider.Activator();

            // User settings for the export file type and the wizard sort order are stored as
            // generic ValueUserSettings, keyed in the ToString form of their generic names.
            activators[typeof(ValueUserSettings<DatabaseEditor.LuminaireExportViewModel.ExportFileType>).ToString()] = new ValueUserSettings<DatabaseEditor.LuminaireExportViewModel.ExportFileType>.Activator();
            activators[typeof(ValueUserSettings<UsedLuminairesWizard.SortBy>).ToString()] = new ValueUserSettings<UsedLuminairesWizard.SortBy>.Activator();

            parsers.AddEnumParser<LuminairesDatabasePublicationType>();
            parsers.AddEnumParser<UsedLuminairesWizard.SortBy>();

            // For files older than version 11, the OnSurface type name is read with the in-room
            // activator, replacing the entry set earlier in this method.
            if (reader.Version < 11)
            {
                reader.Activators[typeof(GridLuminaireGroupOnSurface).FullName] = new GridLuminaireGroupInRoom.Activator();
            }

            // The handler is removed before it is added so that calling this method twice on one
            // reader never attaches it twice; for version 25 and newer it is only removed, so
            // newer files are read without it.
            if (reader.Version < 25)
            {
                (reader as Reader).ItemActivated -= OnItemActivated;
                (reader as Reader).ItemActivated += OnItemActivated;
            }
            else
            {
                (reader as Reader).ItemActivated -= OnItemActivated;
            }
        }

        /// <summary>
        /// Illuminance values read from files older than version 25 have no values provider:
        /// they get the default one they are created with now.
        /// </summary>
        private static void OnItemActivated(object sender, LorsaRa.Common.Events.ValueEventArgs<object> e)
        {
            // Only IlluminationNormal values whose provider is still null are changed; any other
            // activated object, or one that already has a provider, passes through untouched.
            if (e.Value is BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal value && value.ValuesProvider == null)
            {
                // A fresh default provider is created for each value that lacks one.
                value.ValuesProvider = BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.CreateDefaultValuesProvider();
            }
        }

        /// <summary>
        /// Group data sources are read with the common, data and BuildingDesign activators, with
        /// DatabaseInfo added last.
        /// </summary>
        public static void SetupGroupDataSourceReaders(IReader reader)
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);

            reader.Activators[typeof(DatabaseInfo).ToString()] = new DatabaseInfo.Activator();
        }

        public static void SetupGroupDataSourceWriters(XMLDataSource dataSource)
        {
            // Group writers get only the common basic and common serializators.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);
        }

        /// <summary>
        /// Subject readers use the common and data activators plus DatabaseInfo, without the
        /// BuildingDesign registrations that group readers get.
        /// </summary>
        public static void SetupSubjectDataSourceReaders(IReader reader)
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);

            reader.Activators[typeof(DatabaseInfo).ToString()] = new DatabaseInfo.Activator();

            // The publication type enum parser here pairs with the enum writer that
            // SetupSubjectDataSourceWriters registers, so values written as XML can be parsed
            // back.
            reader.XmlParsers.AddEnumParser<LuminairesDatabasePublicationType>();
        }

        public static void SetupSubjectDataSourceWriters(XMLDataSource dataSource)
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);

            // Registers the enum writer that matches the parser added in
            // SetupSubjectDataSourceReaders.
            dataSource.Writer.AddEnumXmlWriter<LuminairesDatabasePublicationType>();
        }

        /// <summary>
        /// Luminaire databases need the product, electrical, math and modelling activators as well
        /// as all Velnora types.
        /// </summary>
        public static void SetupLuminairesDataSourceReaders(IReader reader)
        {
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Electrical.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Math.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            // This registers the Velnora-specific activators last, after the shared library
            // registrations. Any key they share with those is replaced by the Velnora entry.
            AddXMLActivators(reader);

            // The minimal supported version is set to 6 after the activators are added; the
            // version checks inside AddXMLActivators read reader.Version, not this value.
            reader.MinimalSupportedVersion = 6;

            // DatabaseInfo and SessionLog are registered after AddXMLActivators, so these entries
            // replace any earlier ones with the same keys.
            reader.Activators[typeof(DatabaseInfo).ToString()] = new DatabaseInfo.Activator();
            reader.Activators[typeof(SessionLog).ToString()] = new SessionLog.Activator();

            // This is the last assignment for the Group key in this setup, so GroupActivator is
            // used even if a library helper above registered another activator for Group.
            reader.Activators[typeof(Group).FullName] = new GroupActivator();

            // A list activator lets SessionLog entries be read as a list, next to the single-item
            // activator above.
            reader.Activators.AddListActivator<SessionLog>();
        }

        public static void SetupLuminairesDataSourceWriters(XMLDataSourceBase dataSource)
        {
            // Luminaire writers add math, modelling and electrical serializators plus this class's
            // own, then fix the Group serializator last so no earlier registration replaces it.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);

            LorsaRa.Math.Helper.AddXMLSerializators(dataSource.Writer);
            LorsaRa.Modelling.Helper.AddXMLSerializators(dataSource.Writer);
            LorsaRa.Products.Electrical.Helper.AddXMLSerializators(dataSource.Writer);

            AddXMLSerializators(dataSource.Writer);

            dataSource.Writer.Serializators[typeof(Group)] = GroupSerializator.Instance;
        }

        /// <summary>
        /// Lamp databases use the same library registrations as luminaires but without the
        /// Velnora-specific types.
        /// </summary>
        public static void SetupLampsDataSourceReaders(IReader reader)
        {
            // Lamp readers run the same library helpers as luminaire readers but skip
            // AddXMLActivators(reader), so the version 25 ItemActivated handler is not attached
            // here.
            LorsaRa.Common.Helper.AddXMLBasicTypeDeserializators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Common.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Data.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Products.Electrical.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Math.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            LorsaRa.Modelling.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);
            BuildingDesign.Helper.AddXMLActivators(reader.Version, reader.Activators, reader.XmlParsers);

            // GroupActivator and DatabaseInfo are assigned after the library helpers, so they take
            // precedence for their keys.
            reader.Activators[typeof(Group).FullName] = new GroupActivator();
            reader.Activators[typeof(DatabaseInfo).ToString()] = new DatabaseInfo.Activator();
        }

        public static void SetupLampsDataSourceWriters(XMLDataSourceBase dataSource)
        {
            // Lamp writers need only the common serializators and the Group serializator.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);

            dataSource.Writer.Serializators[typeof(Group)] = GroupSerializator.Instance;
        }

        public static void SetupLuminousCharacteristicsDataSourceWriters(XMLDataSource dataSource)
        {
            // Luminous characteristics writers add the electrical serializators on top of the
            // common ones.
            LorsaRa.Common.Helper.AddXMLBasicTypeSerializators(dataSource.Writer);
            LorsaRa.Common.Helper.AddXMLSerializators(dataSource.Writer);
            LorsaRa.Products.Electrical.Helper.AddXMLSerializators(dataSource.Writer);
        }
    }
}
