using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Data;
using LorsaRa.Products.Electrical;
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.DatabaseEditor;

namespace BuildingDesign.Velnora;

/// <summary>
/// The local luminaire databases: each producer has a folder named by its Velnora id under the data
/// of Velnora (the free databases) or of VelnoraDB, with Luminaires.db, LuminairesInfo.db, Lamps.db
/// and Characteristics.db; Subjects/Subjects.db holds the producers and Groups/ the luminaire and
/// lamp groups.
/// </summary>
public static partial class Helper
{
	public static int VelnoraId(this IHaveDynamicProperties item)
	{
		return item.Value(VelnoraIdProperty);
	}

	public static void SetVelnoraIdFast(IHaveDynamicProperties item, int velnoraId)
	{
		item.DP.SetValueFast((DynamicProperty)VelnoraIdProperty, velnoraId);
	}

	public static bool IsUserProducer(Subject producer) => producer.VelnoraId() == UserProducerId;

	public static bool IsRecentlyUsedLuminairesProducer(Subject producer) => producer.VelnoraId() == RecentlyUsedLuminairesProducerId;

	public static bool IsProjectLuminairesProducer(Subject producer) => producer.VelnoraId() == ProjectLuminairesProducerId;

	public static bool IsCustomLuminaireUploadsProducer(Subject producer) => producer.VelnoraId() == CustomLuminaireUploadsProducerId;

	/// <summary>
	/// True when the luminaires of the producer are in the free database (Velnora), false when in VelnoraDB.
	/// </summary>
	public static bool LuminairesAreInFreeDB(Subject producer) => !producer.Value(DatabaseEditor.Helper.LuminairesDatabasePublicationTypeProperty).Equals(LuminairesDatabasePublicationType.VelnoraDB);

	public static bool LampsAreInFreeDB(Subject producer) => producer.Value(LampsAreInFreeDBProperty);

	/// <summary>
	/// The local folder of the databases of a producer.
	/// </summary>
	public static string GetDataPath(int supplierId, bool isInFreeDB)
	{
		return Path.Combine(PluginBase.GetDataPath(isInFreeDB ? "Velnora" : "VelnoraDB"), "Data", supplierId.ToString());
	}

	/// <summary>
	/// The local database file of a producer: the one of the free databases when it is there, else
	/// the one of VelnoraDB.
	/// </summary>
	internal static string FindDataFile(int supplierId, string fileName)
	{
		string free = Path.Combine(GetDataPath(supplierId, true), fileName);
		return File.Exists(free) ? free : Path.Combine(GetDataPath(supplierId, false), fileName);
	}

	private static CompressedXmlDataSource OpenDataSource(string fileName, System.Action<LorsaRa.Common.XML.IReader> setupReaders)
	{
		var dataSource = new CompressedXmlDataSource(XMLDataSourceBase.WriteFormat.Compressed, fileName);
		dataSource.Reader.Initializators.Add(setupReaders);
		return dataSource;
	}

	public static CompressedXmlDataSource OpenLuminairesDataSource(int supplierId)
		=> OpenDataSource(FindDataFile(supplierId, "Luminaires.db"), SetupLuminairesDataSourceReaders);

	public static CompressedXmlDataSource OpenLampsDataSource(int supplierId)
		=> OpenDataSource(FindDataFile(supplierId, "Lamps.db"), SetupLampsDataSourceReaders);

	public static CompressedXmlDataSource OpenCharacteristicsDataSource(int supplierId)
		=> OpenDataSource(FindDataFile(supplierId, "Characteristics.db"), SetupLuminairesDataSourceReaders);

	/// <summary>
	/// All producers of luminaires of the local producers database, and the user producer, whose
	/// luminaires are those imported on this computer, also where that database names it not.
	/// </summary>
	public static List<Company> GetAllLuminaireSuppliers()
	{
		string fileName = Path.Combine(PluginBase.GetDataPath("Velnora"), "Data", "Subjects", "Subjects.db");
		using var dataSource = OpenDataSource(fileName, SetupSubjectDataSourceReaders);
		var suppliers = dataSource.IsAvailable ? dataSource.Query<Company>().ToList() : new List<Company>();
		if (!suppliers.Any(IsUserProducer))
		{
			var userProducer = new Company { Name = new ResourceValue<string>("UserProducer") };
			SetVelnoraIdFast(userProducer, UserProducerId);
			suppliers.Add(userProducer);
		}
		return suppliers;
	}

	/// <summary>
	/// The producers whose luminaire database is on this computer.
	/// </summary>
	public static List<Company> FindUsableLuminaireSuppliers()
		=> GetAllLuminaireSuppliers().Where(c => File.Exists(FindDataFile(c.VelnoraId(), "Luminaires.db"))).ToList();

	/// <summary>
	/// The producers whose lamp database is on this computer.
	/// </summary>
	public static List<Company> FindUsableLampSuppliers()
		=> GetAllLuminaireSuppliers().Where(c => File.Exists(FindDataFile(c.VelnoraId(), "Lamps.db"))).ToList();

	public static Task<DatabaseInfo> ReadLocalLuminairesInfoSource(string fileName)
	{
		return Task.Run(() =>
		{
			using var dataSource = OpenDataSource(fileName, SetupLuminairesDataSourceReaders);
			return dataSource.IsAvailable ? dataSource.Query<DatabaseInfo>().FirstOrDefault() : null;
		});
	}

	public static Task StoreLocalLuminairesInfoSource(string fileName, DatabaseInfo databaseInfo)
	{
		return Task.Run(() =>
		{
			File.Delete(fileName);
			using var dataSource = new CompressedXmlDataSource(XMLDataSourceBase.WriteFormat.Compressed, fileName);
			SetupLuminairesDataSourceWriters(dataSource);
			dataSource.Store(databaseInfo);
		});
	}

	/// <summary>
	/// The root of the luminaire groups with the groups of the local groups database; the groups
	/// that the user made only when <paramref name="withUserDefinedGroups"/>.
	/// </summary>
	public static Group CreateRootLuminaireGroupWithChildren(bool withUserDefinedGroups)
	{
		Group root = CreateRootLuminaireGroup();
		AddGroups(root, "LuminaireGroups.db", g => withUserDefinedGroups || !g.Value(IsUserDefinedGroupProperty));
		return root;
	}

	/// <summary>
	/// The root of the lamp groups with the groups of the local groups database.
	/// </summary>
	public static Group CreateRootLampGroupWithChildren()
	{
		var root = new Group(new ResourceValue<string>("All"), null, BuildingDesign.Helper.ToGuid(998));
		SetVelnoraIdFast(root, 998);
		AddGroups(root, "LampGroups.db", g => true);
		return root;
	}

	private static void AddGroups(Group root, string fileName, System.Func<Group, bool> take)
	{
		string path = Path.Combine(PluginBase.GetDataPath("Velnora"), "Data", "Groups", fileName);
		using var dataSource = OpenDataSource(path, SetupGroupDataSourceReaders);
		if (!dataSource.IsAvailable)
		{
			return;
		}
		foreach (Group group in dataSource.Query<Group>().Where(g => g.Parent == null && g.Id != root.Id && take(g)).ToList())
		{
			group.SetParent(root);
		}
	}

	/// <summary>
	/// True when both are the same luminaire of the database: the same Velnora id and producer, or
	/// for luminaires that have none, the same type, name and lamps.
	/// </summary>
	public static bool EqualsWithOther(this Luminaire luminaire, Luminaire other)
	{
		if (ReferenceEquals(luminaire, other))
		{
			return true;
		}
		if (luminaire is null || other is null)
		{
			return false;
		}
		int id = luminaire.VelnoraId();
		if (id != 0 || other.VelnoraId() != 0)
		{
			return id == other.VelnoraId() && luminaire.Producer?.VelnoraId() == other.Producer?.VelnoraId();
		}
		return luminaire.Type.CurrentOrDefault() == other.Type.CurrentOrDefault()
			&& luminaire.Name.CurrentOrDefault() == other.Name.CurrentOrDefault()
			&& LampsToText(luminaire.Lamps) == LampsToText(other.Lamps);
	}

	/// <summary>
	/// The lamps as text, such as "2 x T5 (1300 lm), LED (800 lm)".
	/// </summary>
	public static string LampsToText(IEnumerable<ItemQuantityWritable<Lamp, int>> lamps)
	{
		var builder = new StringBuilder();
		foreach (var lamp in lamps?.Where(l => l?.Item != null) ?? Enumerable.Empty<ItemQuantityWritable<Lamp, int>>())
		{
			if (builder.Length > 0)
			{
				builder.Append(", ");
			}
			if (lamp.Quantity != 1)
			{
				builder.Append(lamp.Quantity).Append(" x ");
			}
			builder.Append(lamp.Item.Type.CurrentOrDefault() ?? lamp.Item.Name.CurrentOrDefault());
			builder.Append($" ({lamp.Item.LuminousFlux:F0} lm)");
		}
		return builder.ToString();
	}

	#region User database

	private static string UserLuminairesFile => Path.Combine(GetDataPath(UserProducerId, true), "Luminaires.db");

	/// <summary>
	/// Luminaires go into the user database while the Velnora plugin is enabled.
	/// </summary>
	public static bool IsImportToUserDatabaseEnabled()
	{
		return BuildingDesignInitialization.Instance.PluginHost.EnabledPlugins.Any(p => p.Id == "Velnora");
	}

	public static bool IsLuminaireInUserDatabase(string type, string name)
	{
		using var dataSource = OpenLuminairesDataSource(UserProducerId);
		return dataSource.IsAvailable && dataSource.Query<Luminaire>().Any(l => l.Type.Invariant == type && l.Name.Invariant == name);
	}

	/// <summary>
	/// Stores a copy of the luminaire in the user database, as a luminaire of the user producer.
	/// </summary>
	public static void AddLuminaireToUserDatabase(Luminaire luminaire)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(UserLuminairesFile));
		using var dataSource = OpenDataSource(UserLuminairesFile, SetupLuminairesDataSourceReaders);
		SetupLuminairesDataSourceWriters(dataSource);
		var copy = (Luminaire)luminaire.Clone();
		int lastId = dataSource.IsAvailable ? dataSource.Query<Luminaire>().Select(l => l.VelnoraId()).DefaultIfEmpty(0).Max() : 0;
		SetVelnoraIdFast(copy, lastId + 1);
		copy.Producer = GetAllLuminaireSuppliers().FirstOrDefault(IsUserProducer) ?? copy.Producer;
		dataSource.Store(copy);
	}

	public static void RemoveLuminaireFromUserDatabase(Luminaire luminaire)
	{
		using var dataSource = OpenLuminairesDataSource(UserProducerId);
		if (!dataSource.IsAvailable)
		{
			return;
		}
		SetupLuminairesDataSourceWriters(dataSource);
		foreach (Luminaire stored in dataSource.Query<Luminaire>().Where(l => l.EqualsWithOther(luminaire)).ToList())
		{
			dataSource.Remove(stored);
		}
	}

	#endregion User database

	/// <summary>
	/// Writes the Velnora types as <see cref="AddXMLActivators"/> reads them: the enums by name and
	/// the groups by <see cref="Xml.GroupSerializator"/>.
	/// </summary>
	public static void AddXMLSerializators(IWriter writer)
	{
		writer.AddEnumXmlWriter<BindingType>();
		writer.AddEnumXmlWriter<LampsChanging>();
		writer.AddEnumXmlWriter<LuminaireMaintenanceType>();
		writer.AddEnumXmlWriter<StateOptions>();
		writer.AddEnumXmlWriter<LuminaireGroups.RoadLuminaireGroup.PlacementType>();
		writer.AddEnumXmlWriter<LuminaireGroups.CrosswalkLuminaireGroup.PlacementType>();
		writer.AddEnumXmlWriter<Roads.TraficDirection>();
		writer.AddEnumXmlWriter<LuminairesDatabasePublicationType>();
		writer.AddEnumXmlWriter<UsedLuminairesWizard.SortBy>();
		writer.Serializators[typeof(Group)] = Xml.GroupSerializator.Instance;
	}

	/// <summary>
	/// The lamps of the luminaire as text (see <see cref="LampsToText"/>).
	/// </summary>
	public static string GetLuminaireLampsString(this Luminaire luminaire) => LampsToText(luminaire?.Lamps);

	/// <summary>
	/// The position label of the luminaire in the list of the used luminaires (such as "A").
	/// </summary>
	public static IMultiCulture<string> Position(this Luminaire luminaire)
	{
		string position = luminaire.Value<string>(LorsaRa.Products.Helper.PositionProperty);
		return position == null ? null : new InvariantValue<string>(position);
	}

	public static void SetPosition(this Luminaire luminaire, IMultiCulture<string> position)
	{
		luminaire.SetValue(LorsaRa.Products.Helper.PositionProperty, position?.Invariant);
	}

	/// <summary>
	/// The luminaire put in the place of one that an imported project names but no database on this
	/// computer holds: it is named as invalid with its number in the file, and its producer is the
	/// invalid producer, so that the user sees it and replaces it.
	/// </summary>
	public static Luminaire CreateInvalidLuminaire(int item, BuildingDesign.Project.Project project)
	{
		var producer = new Company { Name = new ResourceValue<string>("InvalidLuminaire") };
		SetVelnoraIdFast(producer, InvalidLuminaireProducerId);
		var luminaire = new Luminaire(new ResourceValue<string>("InvalidLuminaire"), new InvariantValue<string>(item.ToString()))
		{
			Producer = producer
		};
		return luminaire;
	}

	/// <summary>
	/// Exports the luminaire to an Eulumdat file that the user chooses, named after its type or name.
	/// </summary>
	public static void ExportLuminaire(Luminaire luminaire)
	{
		if (luminaire == null)
		{
			return;
		}
		string name = !string.IsNullOrEmpty(luminaire.Type.CurrentOrDefault()) ? luminaire.Type.Current
			: !string.IsNullOrEmpty(luminaire.Name.CurrentOrDefault()) ? luminaire.Name.Current
			: LorsaRa.Products.Electrical.Properties.Resources.Luminaire;
		var saveFileDialog = new Microsoft.Win32.SaveFileDialog
		{
			Filter = Properties.Resources.ExportLuminaireFiles_Filter,
			FileName = name.Replace("/", "_").Replace(",", "_")
		};
		if (saveFileDialog.ShowDialog() != true)
		{
			return;
		}
		try
		{
			LorsaRa.Products.Electrical.Helper.ExportToEulumdatFile(luminaire, saveFileDialog.FileName);
		}
		catch (System.Exception e)
		{
			ApplicationLog.Instance.AddException(e);
			System.Windows.MessageBox.Show(Properties.Resources.LuminaireExportFailed, ApplicationInfo.Instance.Name, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
		}
	}
}
