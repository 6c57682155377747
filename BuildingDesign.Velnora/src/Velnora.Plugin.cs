using System.IO;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Factories;
using LorsaRa.Data.FTP;
using LorsaRa.Products.Electrical;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Project.ViewMode;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.LuminaireGroups;
using BuildingDesign.Velnora.Room;
using BuildingDesign.Velnora.UGRTable;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// The plugin of artificial lighting: what it is, the services it gives, and what it registers
	/// when it is loaded and when a project is opened.
	/// </summary>
	public partial class Velnora : PluginBase
	{
		/// <summary>
		/// The prefix of the names of the selection sets made in the CAD program.
		/// </summary>
		private const string VelnoraId = "Velnora";

		/// <summary>
		/// Whether the next room is added as a complete Velnora room, and the room and area types
		/// used last; kept for the session.
		/// </summary>
		private static bool _isCompleteRoom;
		private static BuildingDesign.Room.RoomType _lastRoomType;
		private static BuildingDesign.Room.RoomType _lastAreaType;

		static Velnora()
		{
			InitResources();
		}

		public Velnora()
			: base(State.Released)
		{
		}

		/// <summary>
		/// The loaded plugin.
		/// </summary>
		public static Velnora Instance => AppInitialization<BuildingDesignInitialization>.Instance.PluginHost.LoadedPlugins.FirstOrDefault(p => p.Id == "Velnora") as Velnora;

		/// <summary>
		/// Where the images of the luminaires are on the image server of the settings.
		/// </summary>
		public static string RemoteImagePathPrefix => Path.Combine(DeploymentManager.ImagesFtpPath, DeploymentManager.Instance.ApplicationName, "Velnora", "Data");

		public override IColor Color => new ColorSRGB(255, 204, 0);

		public override string Id => "Velnora";

		public override string Name => Properties.Resources.VelnoraName;

		public override string Description => Properties.Resources.VelnoraShortDescription;

		public override string ShortDescription => Properties.Resources.VelnoraShortDescription;

		public override string InfoPath => Properties.Resources.VelnoraInfoPath;

		public override string Group => BuildingDesign.Properties.Resources.LightingPluginGroup;

		/// <summary>
		/// The room and area types, the luminaire databases and their updates, the luminaire
		/// factory, the position index and the UGR tables.
		/// </summary>
		public override void InitServices(ServiceCollection serviceCollection)
		{
			base.InitServices(serviceCollection);
			serviceCollection.AddSingleton<IRoomTypeService>(_ => new RoomTypeService(Helper.InteriorRoomTypes));
			serviceCollection.AddSingleton<IAreaRoomTypeService>(_ => new RoomTypeService(Helper.OutdoorAreaTypes));
			serviceCollection.AddSingleton<IPositionIndexProvider, PositionIndexProvider>();
			serviceCollection.AddSingleton<IUGRTableFactory, UGRTableFactory>();
			serviceCollection.AddSingleton<ILuminaireDatabaseUpdateService>(provider => new FTPLuminaireDatabaseUpdateService(
				provider.GetService<IFTPBasedFileTransferService>() ?? AppInitialization<BuildingDesignInitialization>.Instance.ServiceProvider?.GetService<IFTPBasedFileTransferService>()));
			serviceCollection.AddSingleton<IFactory<Luminaire>>(provider => new LuminaireFactory(
				provider.GetService<ILuminaireDatabaseUpdateService>(), provider.GetService<IPositionIndexProvider>(), provider.GetService<IUGRTableFactory>()));
		}

		/// <summary>
		/// What the plugin evaluates, as the project wizard offers it.
		/// </summary>
		protected override Method[] InitMethods()
		{
			Method Create(string id) => new Method(this, id + "_Method", new LorsaRa.Common.Collections.ResourceValue<string>(id + "_MethodName"));
			return new[]
			{
				Create("IlluminationValue"),
				Create("UGR"),
				Create("UGR_NV361"),
				Create("GR"),
				Create("RoadLighting"),
				Create("CrosswalkLighting"),
				Create("EmergencyLighting"),
			};
		}

		/// <summary>
		/// The artificial lighting computation through the radiosity.
		/// </summary>
		protected override BuildingDesign.Computations.IComputationMethod[] InitComputationMethods()
		{
			return new BuildingDesign.Computations.IComputationMethod[] { new Computations.ArtificialLightingMethod() };
		}

		protected override void OnOneTimeLoaded()
		{
			base.OnOneTimeLoaded();
			InitResources();
			DocumentFactory.Instance.Reader.Initializators.Add(Helper.AddXMLActivators);
			Helper.AddXMLSerializators(DocumentFactory.Instance.Writer);

			// Where the luminaires sit: groups in rooms, areas and roads, their luminaires (on poles
			// along roads) and the luminous surfaces of each; roads with their road ways and the
			// evaluated points of these, and their crosswalks. Parents come before their children.
			Project.Helper.AddSemanticPath("Area", Helper.RoadSemantic);
			Project.Helper.AddSemanticPath(Helper.RoadSemantic, Helper.RoadWaySemantic);
			Project.Helper.AddSemanticPath(Helper.RoadSemantic, Helper.CrosswalkSemantic);
			Project.Helper.AddSemanticPath(Helper.RoadWaySemantic, "EvaluatedPointsGroup");
			foreach (var parent in new[] { "Room", "Area", Helper.RoadSemantic })
				Project.Helper.AddSemanticPath(parent, Helper.LuminaireGroupSemantic);
			Project.Helper.AddSemanticPath(Helper.LuminaireGroupSemantic, Helper.LuminairePoleSemantic);
			Project.Helper.AddSemanticPath(Helper.LuminaireGroupSemantic, Helper.LuminaireSemantic);
			Project.Helper.AddSemanticPath(Helper.LuminairePoleSemantic, Helper.LuminaireSemantic);
			Project.Helper.AddSemanticPath(Helper.LuminaireSemantic, Project.Helper.LuminescentGeometrySemantic);

			// Projects of VELNORA 6 open as imports, with the extension .velnora6.
			var velnora6 = new LorsaRa.Common.Documents.DocumentType(Properties.Resources.ImportFromVelnora6x, ".velnora6");
			ImportDocumentTypes.Add(velnora6, Velnora6Import.Import);
			DocumentFactory.Instance.ImportTypes.Add(velnora6);
		}

		protected override void DoOnLoaded()
		{
			MenuGroup.RegisterMenuGroup(MenuGroup.GetSortIndex(MenuGroup.GeneralObjectsGroupId) + 2, LuminairesMenuGroupId, Properties.Resources.Luminaires);
			ViewMode3D.AddIlluminationViewItems(ViewMode3D.AvailableViewModeItems);
			VelnoraViewMode3D.AddViewModeItems(ViewMode3D.AvailableAdditionalViewModeItems);
		}

		protected override void DoOnUnLoaded()
		{
			VelnoraViewMode3D.RemoveViewModeItems(ViewMode3D.AvailableAdditionalViewModeItems);
		}

		/// <summary>
		/// The luminaires light in the computation modes of the project, a default one when it has none.
		/// </summary>
		public override void OnActivated(ProjectViewModel projectViewModel)
		{
			base.OnActivated(projectViewModel);
			BuildingDesign.Computations.Helper.InitDefaultComputationMode(projectViewModel.Model);
			// The shared illumination items, illumination shown only when they were added (as the daylight plugins do),
			// and the luminaires' characteristics and axes in the project's view mode (once, a saved project holds them).
			var viewMode3D = Project.Helper.ViewMode3D(projectViewModel.Model);
			if (ViewMode3D.AddIlluminationViewItems(viewMode3D.ViewModeItems))
				viewMode3D.SetViewIllumination();
			var additionalViewModeItems = viewMode3D.AdditionalViewModeItems;
			if (!additionalViewModeItems.Any(i => i.Id == "LuminaireCharacteristics"))
				VelnoraViewMode3D.AddViewModeItems(additionalViewModeItems);
		}

		/// <summary>
		/// A new evaluated points group is computed in the current computation mode; a room made by
		/// the room wizard gets, as a complete room, its room type and evaluated points.
		/// </summary>
		protected override void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
		{
			base.OnProjectNodeCreated(sender, e);
			if (!(sender is ProjectViewModel projectViewModel))
				return;
			var node = e.SceneNode;
			var modes = BuildingDesign.Computations.Helper.ComputationModes(projectViewModel.Model);
			if (node.Semantic() == "EvaluatedPointsGroup" && !node.DP.Contains(BuildingDesign.Computations.Helper.ComputationModeProperty) && modes != null)
				node.DP.SetValueFast(BuildingDesign.Computations.Helper.ComputationModeProperty, modes.Current ?? modes.FirstOrDefault());
			if (_isCompleteRoom && node is BuildingDesign.Room.Room room)
			{
				room.SetDefaultRoomVelnoraValues(projectViewModel.ServiceProvider.GetService<IRoomTypeService>());
				AddEvaluatedPointsGroup(projectViewModel, room);
			}
		}

		/// <summary>
		/// The observed values of artificial light and the luminaire groups of the project.
		/// </summary>
		protected override void RegisterFactories(ProjectViewModel projectViewModel)
		{
			base.RegisterFactories(projectViewModel);
			var project = projectViewModel.Model;
			int preference = 40;
			void Register(string name, System.Func<BuildingDesign.EvaluatedPoints.ObservedValues.IEvaluatedPointValue> create)
			{
				project.Register(new EvaluatedPointValueFactory(name, create().Name, create, preference: preference++));
			}
			Register("IlluminationNormal_Velnora", EvaluatedPoints.ObservedValues.IlluminationNormal.CreateInitialized);
			Register("IlluminationCamera", IlluminationCamera.CreateInitialized);
			Register("IlluminationSpheric", IlluminationSpheric.CreateInitialized);
			Register("IlluminationHemispheric", IlluminationHemispheric.CreateInitialized);
			Register("IlluminationCylindric", IlluminationCylindric.CreateInitialized);
			Register("IlluminationSemicylindric", IlluminationSemicylindric.CreateInitialized);
			Register("IlluminationVertical", IlluminationVertical.CreateInitialized);
			Register("CrosswalkIlluminationVertical", CrosswalkIlluminationVertical.CreateInitialized);
			Register("AntiPanicIllumination", AntiPanicIllumination.CreateInitialized);
			Register("EscapeRouteIllumination", EscapeRouteIllumination.CreateInitialized);
			Register("UGR", UGR.CreateInitialized);
			Register("UGR_NV361", UGR_NV361.CreateInitialized);
			Register("GR", GR.CreateInitialized);
			Register("RoadBrightness", () => new RoadBrightness());

			project.Register(new GridLuminaireGroupFactory());
			project.Register(new GridLuminaireGroupOnSurfaceFactory());
			project.Register(new CustomLuminaireGroupFactory());
		}

		private static void InitResources()
		{
			LorsaRa.Common.Collections.ResourceValue<string>.AddResourceSet("BuildingDesign_Velnora", Properties.Resources.ResourceManager);
		}
	}
}
