/*
 * Registers a daylight plugin with the host application. It supplies the plugin's identity, two
 * user-visible methods and one computation method, observed-value and group factories, property
 * metadata, tutorials and help items. Most members are overrides that the DaylightPluginBase
 * lifecycle calls. The shared state is the three method fields: GetUsedMethods reports them per
 * project, and AddRoomOrAreaReportItems reads them back through Project.UsedMethods.
 * SetupReportItems rebuilds the report tree by walking buildings, levels and rooms, then top-level
 * areas. It reuses existing report items matched by Id and Data, so only names, templates, data
 * and sort indexes are refreshed on each run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using BuildingDesign.Computations;
using BuildingDesign.Daylight;
using BuildingDesign.Daylight.Report;
using BuildingDesign.Daylight.SolarTubes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Report;
using BuildingDesign.Room;
using BuildingDesign.Tutorials;
using BuildingDesign.Wdls.Computations;
using BuildingDesign.Wdls.EvaluatedPoints.ObservedValues;
using BuildingDesign.Wdls.EvaluatedPointsGroups;
using BuildingDesign.Wdls.Properties;

namespace BuildingDesign.Wdls
{
	public class Wdls : DaylightPluginBase
	{
		/// <summary>
		/// Method instances are compared by reference. GetUsedMethods adds these same objects and
		/// AddRoomOrAreaReportItems checks them with Contains, so they must stay the same instances
		/// for the plugin's lifetime.
		/// </summary>
		private Method _daylightValueMethod;
		private Method _supplementalIlluminanceMethod;
		/// <summary>
		/// The only computation method, returned by InitComputationMethods.
		/// </summary>
		private IComputationMethod _daylightMethod;

		/// <summary>
		/// Runs once for the type, before any instance is built. This way the resource set is in
		/// place before the constructor creates ResourceValue display names.
		/// </summary>
		static Wdls()
		{
			InitResources();
		}

		/// <summary>
		/// Each Method is bound to this plugin, an identifier string and a ResourceValue display
		/// name. The display name is looked up through the resource set added in InitResources.
		/// </summary>
		public Wdls()
		{
			_daylightMethod = new DaylightMethod();
			_daylightValueMethod = new Method(this, "DaylightValue_Method", new ResourceValue <string>("Daylight_MethodName"));
			_supplementalIlluminanceMethod = new Method(this, "SupplementalIlluminance_Method", new ResourceValue <string>("SupplementalIlluminance_MethodName"));
		}

		public override IColor Color
		{
			get { return new ColorSRGB(73, 162, 222); }
		}

		public override string Id
		{			
			get { return "Wdls"; }
		}

		public override string Name
		{			
			get { return Resources.WdlsName; }
		}

		public override string Description
		{			
			// Lists both method display names, one per line.
			get { return Resources.Daylight_MethodName + "\n" + Resources.SupplementalIlluminance_MethodName; }
		}

		public override string ShortDescription
		{			
			get { return Resources.WdlsShortDescription; }
		}

		public override string InfoPath
		{			
			get { return "http://www.daylight-plugin.example/wdls"; }
		}

		/// <summary>
		/// Builds the report in order: base items, computation overview, table of contents, then
		/// for each enabled building its opening groups and for each enabled level its rooms, and
		/// finally areas under the whole scene. Existing items are updated in place, so calling
		/// this again on an existing report does not duplicate entries.
		/// </summary>
		public override async Task SetupReportItems(ProjectViewModel projectViewModel)
		{
			await base.SetupReportItems(projectViewModel);
			var project = projectViewModel.Model;

			//Overview

			await BuildingDesign.Report.Helper.AddComputationOverviewItem(projectViewModel);

			//Table of contents

			BuildingDesign.Report.Helper.AddTableOfContentItem(project);

			//Main scene group
			var scene = BuildingDesign.Project.Helper.Scene(project);			
			// Removes top-level report items whose scene nodes are deleted or disabled before
			// items are rebuilt, so stale entries do not linger.
			BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(project.ReportSettings.Items, null, 1);
			foreach (var building in scene.FindSemanticPath("Building").Where(r => r.IsEnabledInStructure))
			{
				//Building
				var buildingItem = BuildingDesign.Report.Helper.SetupBuildingItem(project, building);					
				BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(buildingItem.Children, building, 1); 

				// Only DaylightRatioOnOpeningsGroup nodes directly under the building get items
				// here. The predicate used for rooms and areas rejects this type, so these groups
				// are not reported twice.
				AddDaylightRatioOnOpeningsGroups(building, buildingItem, project, n => (n is DaylightRatioOnOpeningsGroup));

				foreach (var level in building.FindSemanticPath("Level").Where(l => l.IsEnabledInStructure))
				{	
					//Level
					var levelItem = BuildingDesign.Report.Helper.EnsureLevelItem(project, buildingItem, level);					
					BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(levelItem.Children, level, 2);

					// Rooms go under their level item. Areas are handled once after the loop,
					// against the whole scene and the top-level item list.
					AddRoomOrAreaReportItems(projectViewModel, level, levelItem.Children, "Room");
				}
			}

			//Areas

			AddRoomOrAreaReportItems(projectViewModel, scene, project.ReportSettings.Items, "Area");
		}
		
		/// <summary>
		/// Chooses methods from the observed value ids of every evaluated points group in the
		/// scene. Example: groups observing DaylightRatioNormal and SupplementalIlluminanceNormal
		/// add both methods; groups observing only DaylightNormal add just the daylight value
		/// method; a project without a scene adds nothing.
		/// </summary>
		public override void GetUsedMethods(Project.Project project, IList<Method> methods)
		{
			var scene = BuildingDesign.Project.Helper.Scene(project);
			if (scene == null)
				return;

			// Distinct only collapses repeated ids. The result is a lazy query over the array,
			// enumerated again by each Any below.
			var ids = scene.FindSemanticPath("EvaluatedPointsGroup", true).OfType<IEvaluatedPointsGroup>().Select(g => g.ObservedValue).Select(v => v.Id).ToArray().Distinct();
			if (ids.Any(id => id == "DaylightNormal" || id == "DaylightRatioNormal"))
				methods.Add(_daylightValueMethod);
			if (ids.Any(id => id == "SupplementalIlluminanceNormal"))
				methods.Add(_supplementalIlluminanceMethod);
		}

		/// <summary>
		/// The three shared commands are added to a HashSet, which keeps a single copy if equal
		/// items are already present.
		/// </summary>
		public override void AddContextMenuCommands(HashSet<ContextMenuCommandItemData> contextMenuCommands, Project.Project project)
		{
			contextMenuCommands.Add(ProjectViewModel.AddEvaluatedPointsGroupCommandItem);
			contextMenuCommands.Add(ProjectViewModel.ExportEvaluatedPointsToCADCommandItem);
			contextMenuCommands.Add(ProjectViewModel.ExportEvaluatedPointsToDXFCommandItem);
		}

		/// <summary>
		/// The basics tutorial is built only when no tutorial with its id exists yet, so repeated
		/// calls do not duplicate it. The shared tutorials at the end are handed the list on every
		/// call.
		/// </summary>
		public override void AddTutorials(IList<Tutorial> tutorials)
		{
			//Daylight computation basics
			if (!tutorials.Any(t => t.Id == "DaylightComputationBasics"))
			{
				var t = new Tutorial("DaylightComputationBasics", Resources.WdlsShortDescription, new DateTime(2017, 3, 1), "Wdls");

				//Prepare project
				BuildingDesign.Tutorials.Helper.AppendNewProjectChapter(t, "Wdls");
				BuildingDesign.Tutorials.Helper.AppendAddRoomChapter(t, 2.8, 10, 8);
				BuildingDesign.Tutorials.Helper.AddOpeningToCeilingChapter(t);
				BuildingDesign.Tutorials.Helper.AddOpeningToRightWallChapter(t);

				//Computations
				var c = t.AddChapter();
				// Selects DaylightRatioNormal as the observed value, which is the same id
				// registered in RegisterFactories, together with the grid-in-room group factory.
				BuildingDesign.Tutorials.Helper.AddEvaluatedPointsGroupSteps(c, "DaylightRatioNormal", "EvaluatedPointsGroups_GridEvaluatedPointsGroupInRoomFactory");
				// The same step comment is supplied once per supported language.
				c.AddCommentCS("V dalším kroku přidáme soustavu hodnocených bodů.", "Jako veličinu zvolíme činitel denní osvětlenosti.");
				c.AddCommentSK("V ďalšom kroku pridáme sústavu hodnotených bodov.", "Ako veličinu zvolíme činiteľ dennej osvetlenosti.");
				c.AddCommentEN("Next, we add evaluated points group.", "As computed value, we select daylight factor.");

				//Overview
				BuildingDesign.Tutorials.Helper.AppendComputationOverviewChapter(t, true);

				//Print
				BuildingDesign.Tutorials.Helper.AppendReportPrintChapter(t);

				tutorials.Add(t);
			}

			RoomObjectTutorial.Add(tutorials);
			EvaluatedPointsGroupsTutorial.Add(tutorials);
			CeilingTutorial.Add(tutorials);
			RemovedGeometryPartTutorial.Add(tutorials);			
			MapNodeTutorial.Add(tutorials);
		}

		/// <summary>
		/// On activation, every existing room and area gets default daylight values. This mirrors
		/// what OnProjectNodeCreated does for nodes created later.
		/// </summary>
		public override void OnActivated(ProjectViewModel projectViewModel)
		{
			base.OnActivated(projectViewModel);

			//Default daylight values to rooms
			var scene = BuildingDesign.Project.Helper.Scene(projectViewModel.Model);
			foreach (var room in scene.FindSemanticPath("Room"))
				Daylight.Helper.SetDefaultRoomDaylightValues(room as Room.Room);

			//Default daylight values to areas
			foreach (var area in scene.FindSemanticPath("Area"))
				Helper.SetDefaultAreaWdlsValues(area);
		}

		//Construction

		protected override Method[] InitMethods()
		{
			// Declares both methods in this order. GetUsedMethods later picks from these same
			// instances.
			return [
				_daylightValueMethod,
				_supplementalIlluminanceMethod,
				];
		}

		protected override IComputationMethod[] InitComputationMethods()
		{
			return [
				_daylightMethod
				];
		}

		/// <summary>
		/// Runs base setup first and then repeats resource registration. It also hooks
		/// Helper.AddXMLActivators into the document reader's initializators so documents are read
		/// with this plugin's activators.
		/// </summary>
		protected override void OnOneTimeLoaded()
		{
			base.OnOneTimeLoaded();

			InitResources(); //This is necessary even when is called in static constructor.

			//Reader
			DocumentFactory.Instance.Reader.Initializators.Add(Helper.AddXMLActivators);
		}

		/// <summary>
		/// Any application settings change makes DaylightRatioNormal reapply its number format, so
		/// displayed ratios follow the current settings.
		/// </summary>
		protected override void OnApplicationSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnApplicationSettingsPropertyChanged(sender, e);
			DaylightRatioNormal.SetNumberFormat();
		}

		/// <summary>
		/// Makes the observed value read-only for both group types. The template and transformation
		/// properties are disabled in the "Report" context for both, and for
		/// DaylightRatioOnOpeningsGroup also in the context passed as null.
		/// </summary>
		protected override void InitProperties()
		{
			LorsaRa.Common.Metadata.IsReadOnly.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, true, typeof(DaylightRatioInRoomGroup), null);
			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNodeFactory<Vector3>.TemplateProperty.Metadata, false, typeof(DaylightRatioInRoomGroup), "Report");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(DaylightRatioInRoomGroup), "Report");

			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNodeFactory<Vector3>.TemplateProperty.Metadata, false, typeof(DaylightRatioOnOpeningsGroup), "Report");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(DaylightRatioOnOpeningsGroup), "Report");
			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNodeFactory<Vector3>.TemplateProperty.Metadata, false, typeof(DaylightRatioOnOpeningsGroup), null);
			LorsaRa.Common.Metadata.IsEnabled.SetValue(SceneNode<Vector3>.TransformationProperty.Metadata, false, typeof(DaylightRatioOnOpeningsGroup), null);
			LorsaRa.Common.Metadata.IsReadOnly.SetValue(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty.Metadata, true, typeof(DaylightRatioOnOpeningsGroup), null);
			
			// Marks outer illuminance to be shown in the table editor.
			BDMetadata.ShowInTableEditor[Helper.OuterIlluminanceProperty.Metadata] = true;
		}

		/// <summary>
		/// Gives the min, mid and max value properties consecutive ranks 101, 102 and 103 in the
		/// shared comparer's property map, keeping them together in that order.
		/// </summary>
		protected override void InitPropertiesComparer()
		{
			base.InitPropertiesComparer();
			var m = PropertiesGroupNameComparer.Instance.PropertyMap;
			m[DaylightRatioNormal.DaylightRatioNormalMinValueProperty.Name] = 101;
			m[DaylightRatioNormal.DaylightRatioNormalMidValueProperty.Name] = 102;
			m[DaylightRatioNormal.DaylightRatioNormalMaxValueProperty.Name] = 103;
		}

		/// <summary>
		/// Reading these static properties forces their static constructors to run. If a property
		/// read is null, activation stops with InvalidOperationException.
		/// </summary>
		protected override void CallStaticConstructors()
		{
			//Touches static properties so that static constructors register value recalculators for value notifications.
			if (IlluminationNormal.IlluminationNormalDesiredAverageValueProperty == null || DaylightRatioNormal.DaylightRatioNormalDesiredValueProperty == null || IlluminationNormal.IlluminationNormalDesiredAverageValueProperty == null)
				throw new InvalidOperationException("Wdls static constructor exception.");
		}

		/// <summary>
		/// The activator is registered ahead of the base call, so the user settings reader already
		/// has it when base initialization runs. Afterwards the distance tolerance property is
		/// added to application settings under the "EvaluationPointGroups" key.
		/// </summary>
		protected override void InitApplicationSettings()
		{
			//Reader
			AppInitialization.Instance.UserSettingsReader.Initializators.Add(Helper.AddXMLActivators);

			base.InitApplicationSettings();
			ApplicationSettings.Instance.AddProperties("EvaluationPointGroups", Helper.DaylightRatioInTheRoomDistanceToleranceProperty);
		}

		/// <summary>
		/// Appends a video manual link after the base help items.
		/// </summary>
		protected override void InitHelpItems(IList<INamedUri> helpItems)
		{			
			base.InitHelpItems(helpItems);
			helpItems.Add(new NamedUri(new UriContainer(new Uri("http://youtu.be/LhrSoVnHh0Y", UriKind.Absolute)), BuildingDesign.Properties.Resources.VideoManual));			
		}

		protected override void RegisterFactories(ProjectViewModel projectViewModel)
		{
			//Evaluated points
			base.RegisterFactories(projectViewModel);
			var project = projectViewModel.Model;

			project.Register(new DelegateFactory <IEvaluatedPointValue>("SupplementalIlluminanceNormal", () => SupplementalIlluminanceNormal.CreateInitialized(), Resources.SupplementalIlluminance, 11));
			
			// A description gets the plugin name appended only when a factory with the matching
			// "_EN17037" name is already registered; otherwise the plain resource text is used.
			// Each lambda captures the final string, so created values carry the same text as the
			// factory.
			var daylightDescription = Daylight.Properties.Resources.Daylight;
			if (project.FactoryProvider.Factories.Any(f => f.Name == "DaylightNormal_EN17037"))
				daylightDescription += " " + Resources.WdlsName;
			project.Register(new DelegateFactory <IEvaluatedPointValue>("DaylightNormal", () => DaylightNormal.CreateInitialized(daylightDescription), daylightDescription, 12));

			var daylightRatioDescription = Daylight.Properties.Resources.DaylightRatio;
			if (project.FactoryProvider.Factories.Any(f => f.Name == "DaylightRatioNormal_EN17037"))
				daylightRatioDescription += " " + Resources.WdlsName;			
			project.Register(new DelegateFactory <IEvaluatedPointValue>("DaylightRatioNormal", () => DaylightRatioNormal.CreateInitialized(daylightRatioDescription), daylightRatioDescription, 10));

			//SceneNode
			project.Register(new DaylightRatioInRoomGroupFactory { Preference = 110 });
			project.Register(new DaylightRatioOnOpeningsGroupFactory { Preference = 120 });
		}

		/// <summary>
		/// Removes the two group factories by type after the base removal. The observed-value
		/// factories registered by name are not removed here.
		/// </summary>
		protected override void UnRegisterFactories(Project.Project project)
		{
			base.UnRegisterFactories(project);

			project.UnRegister(f => f is DaylightRatioInRoomGroupFactory);
			project.UnRegister(f => f is DaylightRatioOnOpeningsGroupFactory);
		}

		/// <summary>
		/// Newly created rooms and areas get default daylight values.
		/// NotifyAvailablePropertiesChanged is raised afterwards so consumers of the node's
		/// property list see the added values. Nodes with any other semantic are ignored.
		/// </summary>
		protected override void OnProjectNodeCreated(object sender, SceneNodeEventArgs e)
		{
			base.OnProjectNodeCreated(sender, e);

			var node = e.SceneNode;
			var semantic = node.Semantic();
			switch (semantic)
			{
				case "Room":
					Daylight.Helper.SetDefaultRoomDaylightValues(node as Room.Room);
					node.DP.NotifyAvailablePropertiesChanged();
					break;

				case "Area":
					Helper.SetDefaultAreaWdlsValues(node);
					node.DP.NotifyAvailablePropertiesChanged();
					break;
			}
		}

		/// <summary>
		/// Adds or refreshes one report item for each enabled direct child group of the building
		/// that passes the predicate; a null predicate accepts all. Existing items are found by Id
		/// and by Data reference to the group, and new items start with the group's visibility.
		/// Name, template and sort index are reset on every call. Example: building "B1" yields
		/// "&lt;factory text&gt; - B1", and a null name yields "&lt;factory text&gt; - ".
		/// </summary>
		private void AddDaylightRatioOnOpeningsGroups(ISceneNode<Vector3> building, Item parentReportItem, Project.Project project, Predicate<ISceneNode<Vector3>> predicate)
		{
			var buildingName = building.Name;

			if (buildingName == null)
				buildingName = string.Empty;

			foreach (var evaluatedPointsGroup in building.FindDirectSemanticChildren("EvaluatedPointsGroup"))
			{
				if (!evaluatedPointsGroup.IsEnabledInStructure)
					continue;

				if (predicate != null && !predicate(evaluatedPointsGroup))
					continue;

				//Reuse existing item
				var reportItem = parentReportItem.Children.FirstOrDefault(i => string.Equals(i.Id, "EvaluatedPointsGroup") && i.Data == evaluatedPointsGroup);

				if (reportItem == null)
				{
					reportItem = new Item(project, "EvaluatedPointsGroup", evaluatedPointsGroup.IsVisible, true, true);
					reportItem.Data = evaluatedPointsGroup;
					parentReportItem.Children.Add(reportItem);
				}

				reportItem.Name = $"{BuildingDesign.Daylight.Properties.Resources.DaylightRatioOnOpeningsGroupFactory} - {buildingName}";
				reportItem.DataTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(Wdls), "DaylightRatioOnOpeningsGroupReportTemplate");
				reportItem.SortIndex = Item.GetIndexOfNodeItem(evaluatedPointsGroup, 150);
			}
		}

		/// <summary>
		/// Builds the report subtree for each enabled node of the given semantic under parent. The
		/// subtree holds the header and floor plan, room openings, walls and ceilings, solar tubes
		/// and evaluated points groups.
		/// </summary>
		private void AddRoomOrAreaReportItems(ProjectViewModel projectViewModel, ISceneNode<Vector3> parent, IList<Item> parentChildren, string semantic)
		{
			var p = projectViewModel.Model;

			//Special case for areas to check for daylight value
			if (semantic == "Area")
			{
				// Areas are reported only when the daylight value method is used and the
				// supplemental illuminance method is not. Example: daylight used and supplemental
				// unused continues; both used returns; neither used returns.
				var usedDaylightValueMethod = p.UsedMethods.Contains(_daylightValueMethod);
				var usedSupplementalIlluminanceMethod = p.UsedMethods.Contains(_supplementalIlluminanceMethod);
				if (usedDaylightValueMethod == false || usedSupplementalIlluminanceMethod)
					return;
			}

			var areas = parent.FindSemanticPath(semantic).Where(r => r.IsEnabledInStructure);

			var dataTemplate = LorsaRa.UI.WPF.Helper.FindDataTemplate(typeof(DaylightPluginBase), "WallOpeningsReportTemplate");

			foreach (var area in areas)
			{
				var areaHeaderReport = BuildingDesign.Report.Helper.SetupAreaHeaderAndFloorPlanItem(area, parentChildren, projectViewModel);

				BuildingDesign.Report.Helper.RemoveDeletedOrDisabledSceneNodeItems(areaHeaderReport.Children, area, 1);

				//Openings of rooms

				if (BuildingDesign.Project.Helper.IsRoom(area))
				{
					var openings = Daylight.Report.Helper.FindOpeningsForReport(area);
					// A room without openings loses its RoomOpenings item, so that item exists
					// only while there is data to show.
					if (openings.Count == 0)
					{
						LorsaRa.Common.Collections.Helper.Remove(areaHeaderReport.Children, i => i.Id == "RoomOpenings");
					}
					else
					{
						var roomOpenings = areaHeaderReport.Children.FirstOrDefault(i => i.Id == "RoomOpenings");

						if (roomOpenings == null)
						{
							roomOpenings = new Item(p, "RoomOpenings", true, true, false);
							areaHeaderReport.Children.Add(roomOpenings);
						}

						// The fixed sort index, name, data and template are reapplied even on a
						// reused item.
						roomOpenings.SortIndex = 999;
						roomOpenings.Name = BuildingDesign.Properties.Resources.Openings;
						roomOpenings.Data = openings;
						roomOpenings.DataTemplate = dataTemplate;
					}
				}

				foreach (var wall in area.FindDirectSemanticChildren("Wall", "Ceiling"))
				{
					// Walls and ceilings are matched by Data reference only, so an item persists
					// across rebuilds and keeps whatever visibility it has.
					var item = areaHeaderReport.Children.FirstOrDefault(i => i.Data == wall);

					if (item == null)
					{
						//To display walls having not any openings or evaluated points we need to control visibility at initial load here
						//Wall visibility should be reflected in report and constructed by old algorithm which respects Visibility flag of children of ReportSetting nodes.
						var isVisible = wall.FindSemanticChildren("Opening").Where(n => n.IsEnabledInStructure && n.IsVisibleInStructure()).Any();
						item = new Item(p, "WallItem", isVisible, true, false)
						{
							Data = wall,
						};

						// These view settings are applied only when the item is first created;
						// later rebuilds leave them unchanged.
						item.SetValueFast(BuildingDesign.Report.Helper.ViewModeProperty, ViewModes.AutoZoom);
						item.SetValueFast(BuildingDesign.Report.Helper.RoomDimensionSemanticsProperty, new NotifyChangeList<string>(false));
						item.SetValueFast(BuildingDesign.Report.Helper.ShowDescriptionProperty, true);
						areaHeaderReport.Children.Add(item);
					}

					item.DataTemplate = Daylight.Report.Helper.WallReportTemplate;
					item.Name = wall.Name;
					item.SortIndex = Item.GetIndexOfNodeItem(wall, 1000);
				}

				//Optional solar tubes.
				if (BuildingDesign.Project.Helper.IsRoom(area))
				{
					// Collects enabled SolarTube nodes at any depth below each direct SolarTube
					// child. The result is materialized so the length check and the first element
					// come from one snapshot.
					var solarTubes = area.FindDirectSemanticChildren("SolarTube").SelectMany(n => n.ThisAndAllChildren().OfType<SolarTube>()).Where(s => s.IsEnabled).ToArray();

					if (solarTubes.Length == 0)
					{
						LorsaRa.Common.Collections.Helper.Remove(areaHeaderReport.Children, i => i.Id == "SolarTubesItem");
					}
					else
					{
						var item = areaHeaderReport.Children.FirstOrDefault(i => i.Id == "SolarTubesItem");

						if (item == null)
						{
							item = new Item(p, "SolarTubesItem", true, false, true);
							areaHeaderReport.Children.Add(item);
						}

						item.Data = solarTubes;
						item.Name = BuildingDesign.Properties.Resources.SolarTubes;
						item.DataTemplate = Daylight.Report.Helper.SolarTubesReportTemplate;
						// The first collected tube determines the sort position of the whole solar
						// tubes item.
						item.SortIndex = Item.GetIndexOfNodeItem(solarTubes[0], 400);
					}
				}
				
				//Evaluated points

				Predicate<ISceneNode<Vector3>> predicate = n => 
				{
					if (n is DaylightRatioOnOpeningsGroup) //DaylightRatioOnOpeningsGroup handles its children itself. Children of DaylightRatioOnOpeningsGroup are evaluated points in openings.
						return false;

					// Remaining nodes are read as IEvaluatedPointsGroup. Only groups observing
					// daylight, daylight ratio or supplemental illuminance are included.
					var observedValue = (n as IEvaluatedPointsGroup).ObservedValue;
					return 
						observedValue is DaylightNormal || 
						observedValue is DaylightRatioNormal ||
						observedValue is SupplementalIlluminanceNormal;
				};
				
				// The same predicate filters both the area's own groups and those passed to
				// AddBuildingEvaluatedPointGroups.
				BuildingDesign.Report.Helper.AddEvaluatedPointsGroups(area, areaHeaderReport, p, predicate);
				BuildingDesign.Report.Helper.AddBuildingEvaluatedPointGroups(projectViewModel, p, area, predicate);
			}
		}

		/// <summary>
		/// Adds this assembly's resource manager to ResourceValue&lt;string&gt;. The Method display
		/// names created in the constructor resolve through it.
		/// </summary>
		private static void InitResources()
		{
			ResourceValue <string>.AddResourceSet(Resources.ResourceManager);
		}
	}
}
