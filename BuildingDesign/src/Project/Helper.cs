/*
 * Central static helper for building-design projects. It registers the dynamic properties that
 * projects and scene nodes carry (scene, camera, working plane, semantic tag, position label and
 * others), defines the semantic tag strings, and builds shared mesh parameters once in the static
 * constructor. Semantic tags form a hierarchy kept in one static dictionary of root-to-leaf paths:
 * AddDefaultSemanticPaths fills it, and CanInsert, GetSemanticParents and every FindSemanticPath
 * overload only read it, so they find nothing until it has been filled. Material factories read
 * line thickness, font size and colours from ApplicationSettings at the time of each call, and any
 * settings change forces every open project's view to be rebuilt. Position labelling, node
 * creation, camera adjustments and polygon cleanup build on the same semantic lookups.
 */
using LorsaRa.Modelling.Scene.Viewers;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Resources;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Documents;
using LorsaRa.Common.MVVM;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Materials;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using Math = System.Math;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.D2;
using BuildingDesign.CAD;
using BuildingDesign.Project.ViewMode;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math;
using LorsaRa.Data.Project;
using LorsaRa.Math.LinearAlgebra;
using System.Diagnostics.CodeAnalysis;
using LorsaRa.Common.IO;
using LorsaRa.Math.LinearAlgebra.Geometry.D2;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Materials;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D2;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using System.Text.RegularExpressions;
using LorsaRa.Common.Events;
using System.ComponentModel;
using LorsaRa.UI;
using BuildingDesign.Project;
using LorsaRa.Products.Electrical;
using static BuildingDesign.Project.Helper;
using LorsaRa.Products;
using System.Text.Encodings.Web;

namespace BuildingDesign.Project;

public static class Helper
{
	/// <summary>
	/// The properties registered with typeof(Project) are read and written on projects through the
	/// extension methods further down; Semantic, Position and CopyId are used on scene nodes
	/// instead.
	/// </summary>
	public static readonly DynamicProperty ActivePluginsProperty = DynamicProperty.Register<PluginList>("ActivePlugins", typeof(Project), null, true, null, true);

	public static readonly DynamicProperty SceneProperty = DynamicProperty.Register<ISceneNode<Vector3>>("Scene", typeof(Project), null, true, null, true);

	public static readonly DynamicProperty DefaultProjectMemoProperty = DynamicProperty.Register<IMultiCulture<string>>("DefaultProjectMemo", null, true, null, true);

	public static readonly DynamicProperty ViewMode3DProperty = DynamicProperty.Register<ViewMode3D>("ViewMode3D", typeof(Project), null, true, null, true);

	public static readonly DynamicProperty SnapperSettingsProperty = DynamicProperty.Register<SnapperSettings>("SnapperSettings", typeof(Project), null, true, null, true);

	public static readonly DynamicProperty WorkingPlaneProperty = DynamicProperty.Register<WorkingPlane<Vector3>>("WorkingPlane", typeof(Project), null, true, null, false);

	public static readonly DynamicProperty CameraProperty = DynamicProperty.Register<ICameraNode<Vector3>>("Camera", typeof(Project), null, true, null, false);

	public static readonly DynamicProperty UserSceneViewsProperty = DynamicProperty.Register<NotifyChangeList<UserSceneView>>("UserSceneViews", typeof(Project), null, true, null, true);

	/// <summary>
	/// Registered with -1, and marked in the static constructor as neither serialized nor kept by
	/// clones; ContainsCopyId tests only whether a node holds the property, not its value.
	/// </summary>
	public static readonly DynamicProperty CopyIdProperty = DynamicProperty.Register<int>("CopyId", -1, true, null, true);

	public static readonly DynamicProperty BackupFileNameProperty = DynamicProperty.Register<string>("BackupFileNameProperty", null, true, null, true);

	/// <summary>
	/// The string tag that places a scene node in the semantic hierarchy. It is read through
	/// Semantic() and compared with ==, so a node with no tag matches none of the constants below.
	/// </summary>
	public static readonly DynamicProperty SemanticProperty = DynamicProperty.Register<string>("Semantic", null, true, null, true);

	/// <summary>
	/// Position label such as "1", "01" or "A", stored on Area, Building, Level and Apartment nodes
	/// by the Create*Node methods and advanced by GetNextPosition.
	/// </summary>
	public static readonly DynamicProperty PositionProperty = DynamicProperty.Register<string>("Position", null, true, null, true);

	public const string CoordinatesOriginSemantic = "CoordinatesOrigin";

	public const string BuildingSemantic = "Building";

	public const string BuildingGeometrySemantic = "BuildingGeometry";

	public const string TextSemantic = "Text";

	public const string GeneralObjectSemantic = "Object";

	public const string RoomObjectSemantic = "RoomObject";

	public const string RoomCutoutSemantic = "RoomCutout";

	public const string RemovedPartSemantic = "RemovedPart";

	public const string AddedPartSemantic = "AddedPart";

	public const string LevelSemantic = "Level";

	public const string ApartmentSemantic = "Apartment";

	public const string RoomSemantic = "Room";

	public const string AreaSemantic = "Area";

	/// <summary>
	/// The values "Wall", "Floor" and "Ceiling" are also written as literals in WallsSemantics,
	/// CanBeDisabled, CheckWallSemantic and AddDefaultSemanticPaths, and the Is* tests below use
	/// literal strings too, so changing a constant's value means changing those places as well.
	/// </summary>
	public const string WallSemantic = "Wall";

	public const string FloorSemantic = "Floor";

	public const string CeilingSemantic = "Ceiling";

	public const string OpeningSemantic = "Opening";

	public const string SolarTubeSemantic = "SolarTube";

	public const string EvaluatedItemsSemantic = "EvaluatedItems";

	public const string EvaluatedPointsGroupSemantic = "EvaluatedPointsGroup";

	public const string EvaluatedPointSemantic = "EvaluatedPoint";

	public const string SurfacesSemantic = "Surfaces";

	public const string WorkingPlaneAxisSemantic = "WorkingPlaneAxis";

	public const string WorkingPlanePlaneSemantic = "WorkingPlanePlane";

	public const string DxfSemantic = "Dxf";

	public const string MapSemantic = "Map";

	public const string LuminescentGeometrySemantic = "LuminescentGeometry";

	public const string DecorationGeometrySemantic = "DecorationGeometry";

	public const string SportsSemantic = "Sport";

	public static readonly string[] WallsSemantics = new string[3] { "Wall", "Floor", "Ceiling" };

	/// <summary>
	/// The step and element count pairs (0.1 with 75, 0.02 with 125) are passed to
	/// SimpleMesher.FixedCount in the static constructor; the luminescent pair gives the finer
	/// setting for LuminescentGeometryMeshParameters.
	/// </summary>
	public static readonly double DefaultMeshStep = 0.1;

	public static readonly double LuminescentGeometryMeshStep = 0.02;

	public static readonly int ElementsCount = 75;

	public static readonly int LuminescenetGeometryElementsCount = 125;

	/// <summary>
	/// Maps each semantic to every path leading to it. Each path is an array that starts with null
	/// (the root) and ends with the key; for example "Room" maps to {null, Area, Building, Level,
	/// Room} and {null, Area, Building, Level, Apartment, Room}. The dictionary is static, so all
	/// projects share it.
	/// </summary>
	private static Dictionary<string, List<string[]>> _semanticPaths = new Dictionary<string, List<string[]>>();

	/// <summary>
	/// Properties registered through AddNodeFactoryProperty. Their changes on a factory are pushed
	/// to the factory's template, and they are copied from item templates to factories.
	/// </summary>
	private static List<DynamicProperty> _factoryProperties = new List<DynamicProperty>();

	public static readonly ChannelDeclaration<Vector3, Vector3> CompoundIlluminationChannel = new ChannelDeclaration<Vector3, Vector3>("CompoundIllumination", ChannelBind.Position, new DefaultValueFiller<Vector3, Vector3>());

	public static readonly ChannelDeclaration<Vector3, Vector3> IlluminationChannel = new ChannelDeclaration<Vector3, Vector3>("Illumination", ChannelBind.Position, new DefaultValueFiller<Vector3, Vector3>());

	public static readonly ChannelDeclaration<Vector3, Vector3> DaylightChannel = new ChannelDeclaration<Vector3, Vector3>("DaylightRatio", ChannelBind.Position, new DefaultValueFiller<Vector3, Vector3>());

	public static readonly SurfaceMeshParameters<Vector3> TextMeshParameters;

	public static readonly SurfaceMeshParameters<Vector3> DefaultMeshParameters;

	public static readonly SurfaceMeshParameters<Vector3> LuminescentGeometryMeshParameters;

	public static readonly SurfaceMeshParameters<Vector3> SimpleMeshParameters;

	public static readonly CurveMeshParameters<Vector3> DefaultCurveMeshParameters;

	public static readonly SurfaceMeshParameters<Vector2> SurfaceMeshParametes2D;

	public static readonly SurfaceMeshParameters<Vector2> SimpleSurfaceMeshParametes2D;

	/// <summary>
	/// The readonly mesh parameter fields can only be set here. The metadata setup, the settings
	/// subscription and the mesher construction all run once, the first time the class is touched.
	/// </summary>
	static Helper()
	{
		// ActivePlugins gets a localized name and the General group, and is flagged read-only for
		// value access while not read-only as a whole.
		Metadata.IsReadOnly[ActivePluginsProperty.Metadata] = false;
		Metadata.Name[ActivePluginsProperty.Metadata] = BuildingDesign.Properties.Resources.LoadedPlugins;
		((IMetadataKey<string, object>)Metadata.Group)[ActivePluginsProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
		Metadata.IsReadOnlyValueAccess[ActivePluginsProperty.Metadata] = true;
		((IMetadataKey<string, object>)Metadata.Group)[DefaultProjectMemoProperty.Metadata] = BuildingDesign.Helper.AddDefaultSufix(LorsaRa.Common.Properties.Resources.Project);
		Metadata.Name.SetValue(DefaultProjectMemoProperty.Metadata, new ResourceValue<string>("DefaultProjectMemo"), null, null);
		Metadata.Name[PositionProperty.Metadata] = LorsaRa.Products.Properties.Resources.Position;
		((IMetadataKey<string, object>)Metadata.Group)[PositionProperty.Metadata] = LorsaRa.Common.Properties.Resources.Group_General;
		// The view-state properties, CopyId and BackupFileName are marked disabled in their
		// metadata.
		Metadata.IsEnabled[ViewMode3DProperty.Metadata] = false;
		Metadata.IsEnabled[CameraProperty.Metadata] = false;
		Metadata.IsEnabled[SnapperSettingsProperty.Metadata] = false;
		Metadata.IsEnabled[WorkingPlaneProperty.Metadata] = false;
		Metadata.IsEnabled[UserSceneViewsProperty.Metadata] = false;
		Metadata.IsEnabled[CopyIdProperty.Metadata] = false;
		// CopyId is not saved; clones keep it while a paste runs, which then resets it on the
		// originals and the clones.
		CopyIdProperty.SerializeValue = false;
		CopyIdProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.Reset;
		Metadata.IsEnabled[BackupFileNameProperty.Metadata] = false;
		BackupFileNameProperty.SerializeValue = false;
		// The backup file name is neither saved nor reset on clone; clones follow the
		// IgnoreIfNotSame mode.
		BackupFileNameProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.IgnoreIfNotSame;
		// Subscribed once, from the static constructor, and never removed; every settings change,
		// whatever its property, reaches OnApplicationSettingsChanged.
		ApplicationSettings.Instance.PropertyChanged += OnApplicationSettingsChanged;
		// This single mesher instance is shared by the default, simple, curve and text parameter
		// sets, which differ only in their channel sets.
		LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher mesher = LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher.FixedCount(ElementsCount, DefaultMeshStep);
		DefaultMeshParameters = new SurfaceMeshParameters<Vector3>(mesher, mesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal), new ChannelSetDeclaration<Vector3>(new IChannelDeclaration<Vector3>[] { CommonChannelsD3.Position, CommonChannelsD3.Normal }), 100.0);
		SimpleMeshParameters = new SurfaceMeshParameters<Vector3>(mesher, mesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal), new ChannelSetDeclaration<Vector3>(new IChannelDeclaration<Vector3>[] { CommonChannelsD3.Position }), 100.0);
		DefaultCurveMeshParameters = new CurveMeshParameters<Vector3>(mesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal), 100.0);
		TextMeshParameters = new SurfaceMeshParameters<Vector3>(mesher, mesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position), 100.0);
		LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher luminescentMesher = LorsaRa.Math.LinearAlgebra.Geometry.D3.SimpleMesher.FixedCount(LuminescenetGeometryElementsCount, LuminescentGeometryMeshStep);
		LuminescentGeometryMeshParameters = new SurfaceMeshParameters<Vector3>(luminescentMesher, luminescentMesher, new ChannelSetDeclaration<Vector3>(CommonChannelsD3.Position, CommonChannelsD3.PolygonNormal), new ChannelSetDeclaration<Vector3>(new IChannelDeclaration<Vector3>[] { CommonChannelsD3.Position, CommonChannelsD3.Normal }), 100.0);
		// Both 2D parameter sets share this mesher; SurfaceMeshParametes2D adds the texture
		// coordinate channel that SimpleSurfaceMeshParametes2D lacks.
		LorsaRa.Math.LinearAlgebra.Geometry.D2.SimpleMesher mesher2D = LorsaRa.Math.LinearAlgebra.Geometry.D2.SimpleMesher.FixedCount(50, 1.0);
		SurfaceMeshParametes2D = new SurfaceMeshParameters<Vector2>(mesher2D, mesher2D, new ChannelSetDeclaration<Vector2>(CommonChannelsD2.Position), new ChannelSetDeclaration<Vector2>(CommonChannelsD2.Position, CommonChannelsD2.TextureCoordinate), 100.0);
		SimpleSurfaceMeshParametes2D = new SurfaceMeshParameters<Vector2>(mesher2D, mesher2D, new ChannelSetDeclaration<Vector2>(CommonChannelsD2.Position), new ChannelSetDeclaration<Vector2>(CommonChannelsD2.Position), 100.0);
	}

	public static ISceneNode<Vector3> Scene(this Project project)
	{
		// Uses 'as', so a stored value of another type reads as null, whereas the other getters
		// cast directly and throw InvalidCastException in that case.
		return project[SceneProperty] as ISceneNode<Vector3>;
	}

	public static void SetScene(this Project project, ISceneNode<Vector3> scene)
	{
		project[SceneProperty] = scene;
	}

	public static ViewMode3D ViewMode3D(this Project project)
	{
		return (ViewMode3D)project[ViewMode3DProperty];
	}

	public static void SetViewMode3D(this Project project, ViewMode3D viewMode)
	{
		project[ViewMode3DProperty] = viewMode;
	}

	public static ICameraNode<Vector3> Camera(this Project project)
	{
		return (ICameraNode<Vector3>)project[CameraProperty];
	}

	public static void SetCameraFast(this Project project, ICameraNode<Vector3> camera)
	{
		// Like SetWorkingPlaneFast, this writes with SetValueFast, whereas the other setters here
		// go through the indexer.
		project.SetValueFast(CameraProperty, camera);
	}

	public static SnapperSettings SnapperSettings(this Project project)
	{
		return (SnapperSettings)project[SnapperSettingsProperty];
	}

	public static void SetSnapperSettings(this Project project, SnapperSettings snapperSettings)
	{
		project[SnapperSettingsProperty] = snapperSettings;
	}

	public static WorkingPlane<Vector3> WorkingPlane(this Project project)
	{
		return (WorkingPlane<Vector3>)project[WorkingPlaneProperty];
	}

	public static void SetWorkingPlaneFast(this Project project, WorkingPlane<Vector3> workingPlane)
	{
		project.SetValueFast(WorkingPlaneProperty, workingPlane);
	}

	public static PluginList ActivePlugins(this Project project)
	{
		return project.Value<PluginList>(ActivePluginsProperty);
	}

	public static NotifyChangeList<UserSceneView> UserSceneViews(this Project project)
	{
		return (NotifyChangeList<UserSceneView>)project[UserSceneViewsProperty];
	}

	public static void SetUserSceneViews(this Project project, NotifyChangeList<UserSceneView> userSceneViews)
	{
		project[UserSceneViewsProperty] = userSceneViews;
	}

	/// <summary>
	/// The direction a dimension text runs along when its up direction is
	/// <paramref name="outgoingDirection"/>: that direction turned a quarter clockwise, so that
	/// the two make a right-handed frame.
	/// </summary>
	public static Vector2 GenerateTextDirection(Vector2 outgoingDirection)
	{
		// For an up direction of (0, 1) this returns (1, 0); for (1, 0) it returns (0, -1). The
		// length is kept.
		return new Vector2(outgoingDirection.X2, -outgoingDirection.X1);
	}

	public static string Semantic(this ISceneNode<Vector3> sceneNode)
	{
		// The value is cast straight to string, so whatever is stored under Semantic must be a
		// string or null.
		sceneNode.DP.GetValueFast(SemanticProperty, out var value);
		return (string)value;
	}

	public static void SetSemantic(this ISceneNode<Vector3> sceneNode, string semantic)
	{
		sceneNode.DP[SemanticProperty] = semantic;
	}

	public static void SetSemanticFast(this ISceneNode<Vector3> sceneNode, string semantic)
	{
		sceneNode.DP.SetValueFast(SemanticProperty, semantic);
	}

	/// <summary>
	/// Registers semantic under parentSemantic by appending, to semantic's list, a copy of each
	/// path the parent has at this moment with semantic added at the end. Paths the parent gains
	/// later are not passed down to children registered earlier, so parents must be fully
	/// registered first. The parent must already have an entry or an InvalidOperationException is
	/// thrown, and registering the same pair twice stores duplicate paths.
	/// </summary>
	public static void AddSemanticPath(string parentSemantic, string semantic)
	{
		ValidationHelper.ValidateNonNullOrEmptyArgument(parentSemantic, "parentSemantic");
		ValidationHelper.ValidateNonNullOrEmptyArgument(semantic, "semantic");
		if (!_semanticPaths.TryGetValue(parentSemantic, out var value))
		{
			throw new InvalidOperationException($"Parent semantics have to be initialized. Parent semantic: {parentSemantic}.");
		}
		List<string[]> list = null;
		if (!_semanticPaths.TryGetValue(semantic, out list))
		{
			list = new List<string[]>();
			_semanticPaths[semantic] = list;
		}
		int i = 0;
		for (int pathCount = value.Count; i < pathCount; i++)
		{
			list.Add(value[i].Concat(new string[1] { semantic }).ToArray());
		}
	}

	public static void ClearSemanticPaths()
	{
		// After this, CanInsert returns false and the FindSemanticPath overloads find nothing
		// until the paths are registered again.
		_semanticPaths.Clear();
	}

	/// <summary>
	/// Returns true when some registered path of childSemantic has parentSemantic directly before
	/// it. A null parentSemantic matches the root, so CanInsert(null, "Area") is true.
	/// CanInsert("Room", "Wall") is true, while CanInsert("Level", "Wall") is false because Wall
	/// only ever follows Room.
	/// </summary>
	public static bool CanInsert(string parentSemantic, string childSemantic)
	{
		if (childSemantic == null)
		{
			return false;
		}
		List<string[]> value = null;
		if (!_semanticPaths.TryGetValue(childSemantic, out value))
		{
			return false;
		}
		foreach (string[] item in value)
		{
			for (int i = 1; i < item.Length; i++)
			{
				if (item[i] == childSemantic && item[i - 1] == parentSemantic)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Assigns fresh root entries for Area, Map and Dxf, each a single path {null, X}, then
	/// registers children in parent-before-child order. Calling this again without
	/// ClearSemanticPaths resets the three roots but appends a second copy of every other path.
	/// </summary>
	public static void AddDefaultSemanticPaths()
	{
		_semanticPaths[AreaSemantic] = new List<string[]> { new string[2] { null, "Area" } };
		_semanticPaths[MapSemantic] = new List<string[]> { new string[2] { null, "Map" } };
		_semanticPaths[DxfSemantic] = new List<string[]> { new string[2] { null, "Dxf" } };
		// Nothing is registered under Map or Dxf here, so they have no children.
		AddSemanticPath(AreaSemantic, BuildingSemantic);
		AddSemanticPath(AreaSemantic, GeneralObjectSemantic);
		AddSemanticPath(AreaSemantic, EvaluatedPointsGroupSemantic);
		AddSemanticPath(BuildingSemantic, LevelSemantic);
		AddSemanticPath(BuildingSemantic, EvaluatedPointsGroupSemantic);
		AddSemanticPath(BuildingSemantic, BuildingGeometrySemantic);
		// BuildingGeometry was registered just above, so the group gets its path {null, Area,
		// Building, BuildingGeometry, EvaluatedPointsGroup}.
		AddSemanticPath(BuildingGeometrySemantic, EvaluatedPointsGroupSemantic);
		AddSemanticPath(LevelSemantic, ApartmentSemantic);
		AddSemanticPath(LevelSemantic, RoomSemantic);
		AddSemanticPath(ApartmentSemantic, RoomSemantic);
		AddSemanticPath(ApartmentSemantic, EvaluatedPointsGroupSemantic);
		AddSemanticPath(RoomSemantic, "Wall");
		AddSemanticPath(RoomSemantic, "Floor");
		AddSemanticPath(RoomSemantic, "Ceiling");
		AddSemanticPath(RoomSemantic, GeneralObjectSemantic);
		AddSemanticPath(RoomSemantic, SolarTubeSemantic);
		AddSemanticPath(RoomSemantic, EvaluatedPointsGroupSemantic);
		AddSemanticPath(RoomSemantic, RoomObjectSemantic);
		AddSemanticPath(RoomSemantic, RoomCutoutSemantic);
		// Room has two paths (through Level and through Apartment), so each of Wall, Floor and
		// Ceiling gets two, and Opening ends up with six.
		AddSemanticPath("Wall", OpeningSemantic);
		AddSemanticPath("Floor", OpeningSemantic);
		AddSemanticPath("Ceiling", OpeningSemantic);
		AddSemanticPath(GeneralObjectSemantic, RemovedPartSemantic);
		AddSemanticPath(GeneralObjectSemantic, AddedPartSemantic);
		AddSemanticPath(BuildingGeometrySemantic, RemovedPartSemantic);
		AddSemanticPath(BuildingGeometrySemantic, AddedPartSemantic);
		AddSemanticPath(AreaSemantic, TextSemantic);
		AddSemanticPath(RoomSemantic, TextSemantic);
		// Registered last so that it copies all six EvaluatedPointsGroup paths (under Area,
		// Building, BuildingGeometry, Apartment and the two Room paths).
		AddSemanticPath(EvaluatedPointsGroupSemantic, EvaluatedPointSemantic);
	}

	/// <summary>
	/// Collects, from every registered path in every entry, the semantic that comes right before
	/// the first occurrence of semantic, together with that semantic's depth. The pairs are
	/// deduplicated on both fields and sorted deepest first. For "Room" the result is (Apartment,
	/// 4) then (Level, 3); for "Area" it is (null, 0), since the root is null.
	/// </summary>
	public static List<Tuple<string, int>> GetSemanticParents(string semantic)
	{
		List<Tuple<string, int>> list = new List<Tuple<string, int>>();
		EqualityComparison<Tuple<string, int>> equalityComparison = delegate(Tuple<string, int> a, Tuple<string, int> b)
		{
			if (!(a.Item1 == b.Item1))
			{
				return false;
			}
			return (a.Item2 == b.Item2) ? true : false;
		};
		IEqualityComparer<Tuple<string, int>> equalityComparer = ComparisonHelper.ToEqualityComparer(equalityComparison, null);
		foreach (List<string[]> value in _semanticPaths.Values)
		{
			foreach (string[] item in value)
			{
				int semanticIndex = Array.IndexOf(item, semantic);
				// An index of 0 would mean semantic is null and matched the root slot, which has
				// no parent; -1 means the path does not contain it.
				if (semanticIndex > 0)
				{
					list.AddNotContained(new Tuple<string, int>(item[semanticIndex - 1], semanticIndex - 1), equalityComparer);
				}
			}
		}
		// List.Sort is not stable, so pairs with equal depth may come back in any order.
		list.Sort((Tuple<string, int> a, Tuple<string, int> b) => b.Item2.CompareTo(a.Item2));
		return list;
	}

	/// <summary>
	/// Scans only direct children, in child order, and returns null when none has the semantic.
	/// </summary>
	public static ISceneNode<Vector3> FirstOrDefaultDirectSemanticChild(this ISceneNode<Vector3> node, string semantic)
	{
		for (int i = 0; i < node.Children.Count; i++)
		{
			if (node.Children[i].Semantic() == semantic)
			{
				return node.Children[i];
			}
		}
		return null;
	}

	public static IEnumerable<ISceneNode<Vector3>> FindDirectSemanticChildren(this ISceneNode<Vector3> node, params string[] semantics)
	{
		return node.Children.Where((ISceneNode<Vector3> n) => semantics.Contains(n.Semantic()));
	}

	/// <summary>
	/// ThisAndAllChildren includes the node itself, so a node whose own semantic matches is
	/// returned along with its matching descendants. The query is lazy and reflects the tree as it
	/// is when enumerated.
	/// </summary>
	public static IEnumerable<ISceneNode<Vector3>> FindSemanticChildren(this ISceneNode<Vector3> node, params string[] semantics)
	{
		return node.ThisAndAllChildren().Where((ISceneNode<Vector3> n) => semantics.Contains(n.Semantic()));
	}

	/// <summary>
	/// For a single string argument the compiler picks this overload over the params one, and both
	/// give the same result.
	/// </summary>
	public static IEnumerable<ISceneNode<Vector3>> FindDirectSemanticChildren(this ISceneNode<Vector3> node, string semantic)
	{
		return node.Children.Where((ISceneNode<Vector3> n) => n.Semantic() == semantic);
	}

	public static IEnumerable<ISceneNode<Vector3>> FindSemanticChildren(this ISceneNode<Vector3> node, string semantic, bool onlyEnabled = false)
	{
		// With onlyEnabled, nodes are kept only when IsEnabledInStructure is true.
		return from n in node.ThisAndAllChildren()
			where n.Semantic() == semantic && (!onlyEnabled || n.IsEnabledInStructure)
			select n;
	}

	/// <summary>
	/// Checks the node itself first, then each ancestor, and returns null after passing the root.
	/// Room(), Level() and the similar methods below therefore return the node itself when it
	/// already has that semantic.
	/// </summary>
	public static ISceneNode<Vector3> FindSemanticParent(this ISceneNode<Vector3> node, params string[] semantics)
	{
		while (node != null && !semantics.Contains(node.Semantic()))
		{
			node = node.Parent;
		}
		return node;
	}

	public static ISceneNode<Vector3> FindSemanticParent(this ISceneNode<Vector3> node, string semantic)
	{
		while (node != null && semantic != node.Semantic())
		{
			node = node.Parent;
		}
		return node;
	}

	public static void SwitchSemanticNodes(this ISceneNode<Vector3> parent, string semantic, bool isEnabled)
	{
		// The search includes parent itself, so parent is switched too when its own semantic
		// matches. The lazy query is enumerated once for the emptiness check and again in the
		// loop.
		IEnumerable<ISceneNode<Vector3>> enumerable = FindSemanticChildren(parent, semantic);
		if (enumerable.IsNullOrEmpty())
		{
			return;
		}
		foreach (ISceneNode<Vector3> item in enumerable)
		{
			item.IsEnabled = isEnabled;
		}
	}

	public static bool CanBeHidden(this ISceneNode<Vector3> node)
	{
		// Every node can be hidden; the node is not inspected.
		return true;
	}

	public static bool CanBeDisabled(this ISceneNode<Vector3> node)
	{
		// Walls, ceilings and floors cannot be disabled; any other semantic, including none, can.
		string a = node.Semantic();
		if (!(a == "Wall") && !(a == "Ceiling") && !(a == "Floor"))
		{
			return true;
		}
		return false;
	}

	public static List<ISceneNode<Vector3>> FindSemanticPath(this ISceneNode<Vector3> node, string semantic, bool onlyEnabled = false)
	{
		ValidationHelper.ValidateNonNullArgument(node, "node");
		// A HashSet collects each node once even when several paths reach it; the order of the
		// returned list follows the set's enumeration.
		HashSet<ISceneNode<Vector3>> hashSet = new HashSet<ISceneNode<Vector3>>();
		node.FindSemanticPath(semantic, hashSet, onlyEnabled);
		return hashSet.ToList();
	}

	public static List<ISceneNode<Vector3>> FindSemanticPath(this ISceneNode<Vector3> node, string semantic, string forbidenPart, bool onlyEnabled = false)
	{
		ValidationHelper.ValidateNonNullArgument(node, "node");
		HashSet<ISceneNode<Vector3>> hashSet = new HashSet<ISceneNode<Vector3>>();
		node.FindSemanticPath(semantic, forbidenPart, hashSet, onlyEnabled);
		return hashSet.ToList();
	}

	/// <summary>
	/// For each registered path of semantic, finds where root's own semantic sits in that path and
	/// walks down the rest of the path through direct children. For a Building root and "Room", the
	/// path through Level yields rooms directly under levels, and the path through Apartment yields
	/// rooms in apartments. A root with no semantic matches the leading null of every path, so
	/// searching from an untagged scene root starts with its Area children.
	/// </summary>
	public static void FindSemanticPath(this ISceneNode<Vector3> root, string semantic, HashSet<ISceneNode<Vector3>> result, bool onlyEnabled = false)
	{
		ValidationHelper.ValidateNonNullArgument(root, "root");
		if (!_semanticPaths.TryGetValue(semantic, out var value))
		{
			return;
		}
		foreach (string[] array in value)
		{
			// Array.IndexOf takes the first occurrence; if the root's semantic is the target
			// itself, the walk yields the root alone.
			int rootIndex = Array.IndexOf(array, root.Semantic());
			if (rootIndex < 0)
			{
				continue;
			}
			foreach (ISceneNode<Vector3> item in root.FindSemanticPath(rootIndex, array))
			{
				if (!onlyEnabled || item.IsEnabledInStructure)
				{
					result.Add(item);
				}
			}
		}
	}

	/// <summary>
	/// The same search, but it skips every path that contains forbinedPart. With "Room" and
	/// "Apartment" as the forbidden part, only rooms directly under levels are found.
	/// </summary>
	public static void FindSemanticPath(this ISceneNode<Vector3> root, string semantic, string forbinedPart, HashSet<ISceneNode<Vector3>> result, bool onlyEnabled = false)
	{
		ValidationHelper.ValidateNonNullArgument(root, "root");
		if (!_semanticPaths.TryGetValue(semantic, out var value))
		{
			return;
		}
		foreach (string[] array in value)
		{
			if (forbinedPart == null || !array.Contains(forbinedPart))
			{
				int rootIndex = Array.IndexOf(array, root.Semantic());
				if (rootIndex < 0)
				{
					continue;
				}
				foreach (ISceneNode<Vector3> item in root.FindSemanticPath(rootIndex, array))
				{
					if (!onlyEnabled || item.IsEnabledInStructure)
					{
						result.Add(item);
					}
				}
			}
		}
	}

	/// <summary>
	/// Combines the forbidden-part search with a type filter. For an unknown semantic it returns an
	/// empty array and leaves result untouched; otherwise it fills the given set, or a new one when
	/// result is null, and returns that set.
	/// </summary>
	public static ICollection<T> FindSemanticPath<T>(this ISceneNode<Vector3> root, string semantic, string forbinedPart, HashSet<T> result, bool onlyEnabled, bool addChildren) where T : ISceneNode<Vector3>
	{
		ValidationHelper.ValidateNonNullArgument(root, "root");
		if (!_semanticPaths.TryGetValue(semantic, out var value))
		{
			return Array.Empty<T>();
		}
		if (result == null)
		{
			result = new HashSet<T>();
		}
		foreach (string[] array in value)
		{
			if (forbinedPart != null && array.Contains(forbinedPart))
			{
				continue;
			}
			int rootIndex = Array.IndexOf(array, root.Semantic());
			if (rootIndex < 0)
			{
				continue;
			}
			foreach (ISceneNode<Vector3> item in root.FindSemanticPath(rootIndex, array))
			{
				if (onlyEnabled && !item.IsEnabledInStructure)
				{
					continue;
				}
				// A found node that is not a T is left out of the result, but with addChildren its
				// descendants are still searched.
				if (item is T item2)
				{
					result.Add(item2);
				}
				if (!addChildren)
				{
					continue;
				}
				// With addChildren, descendants of each found node are added too, but only those
				// that have the same semantic and are of type T, filtered by the same enabled
				// check; this picks up nodes nested inside one another.
				foreach (ISceneNode<Vector3> item3 in item.AllChildren())
				{
					if ((onlyEnabled && !item3.IsEnabledInStructure) || !(item3 is T item4) || !(item4.Semantic() == semantic))
					{
						continue;
					}
					result.Add(item4);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The index counts only the nodes with the matching semantic. For semantics [Wall, Floor,
	/// Wall], index 1 with "Wall" returns the third element. A negative index or one past the last
	/// match gives null.
	/// </summary>
	public static IGeometryNode<Vector3> FindSemanticNodeAtIndex(this IList<IGeometryNode<Vector3>> sceneNodes, int index, string semantic)
	{
		ValidationHelper.ValidateNonNullArgument(sceneNodes, "sceneNodes");
		int matchCount = 0;
		for (int i = 0; i < sceneNodes.Count; i++)
		{
			if (sceneNodes[i].Semantic() == semantic)
			{
				if (matchCount == index)
				{
					return sceneNodes[i];
				}
				matchCount++;
			}
		}
		return null;
	}

	/// <summary>
	/// Starts from the node alone and, for each path entry after startIndex, replaces the current
	/// set with the direct children that carry that entry's semantic. The result is lazy, so it is
	/// evaluated only when the caller enumerates it.
	/// </summary>
	private static IEnumerable<ISceneNode<Vector3>> FindSemanticPath(this ISceneNode<Vector3> node, int startIndex, string[] semanticPath)
	{
		ValidationHelper.ValidateNonNullArgument(node, "node");
		IEnumerable<ISceneNode<Vector3>> enumerable = node.ToEnumerable();
		int pathIndex = startIndex;
		while (pathIndex < semanticPath.Length - 1)
		{
			// The semantic variable is declared inside the loop, so each deferred SelectMany
			// lambda captures its own step's value; a single shared variable would make every step
			// filter by the last semantic.
			string semantic = semanticPath[++pathIndex];
			enumerable = enumerable.SelectMany((ISceneNode<Vector3> n) => n.FindDirectSemanticChildren(semantic));
		}
		return enumerable;
	}

	public static CurveMaterial<Vector3> CreateHighlightedCurveMaterial(CurveDashStyle dashStyle = null)
	{
		// Twice the configured line thickness, with depth testing turned off, so it is drawn
		// without regard to what lies in front of it.
		return CreateCurveMaterialFromApplicationSettings(DefaultMaterials.HighlightingColor, 2.0, enableDepthTest: false, dashStyle, 1.0);
	}

	public static CurveMaterial<Vector3> CreateLineWorkingPlaneMaterial()
	{
		return CreateCurveMaterialFromApplicationSettings(new ColorSRGB(0, 0, 0), 1.0, enableDepthTest: true, null, 1.0);
	}

	public static TextMaterial<Vector3> CreateTextMaterial()
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		return CreateTextMaterial(LorsaRa.Common.Colors.Colors.Black, value);
	}

	public static TextMaterial<Vector3> CreateTextMaterial(IColor color, double size = -1.0, RelativePositions anchor = RelativePositions.Center)
	{
		// A negative size means the font size is taken from the settings at this call; 0 is kept
		// as given.
		if (size < 0.0)
		{
			size = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		}
		ContentBox<Vector3> renderCallback = new ContentBox<Vector3>(Size2.Zero, anchor, Alignment.Center, Alignment.Center);
		return new TextMaterial<Vector3>("Arial", size, color: color, renderCallback: renderCallback);
	}

	public static TextMaterial<Vector2> CreateTextMaterial2D(IColor color, double size = -1.0, RelativePositions anchor = RelativePositions.Center)
	{
		if (size < 0.0)
		{
			size = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		}
		ContentBox<Vector2> renderCallback = new ContentBox<Vector2>(Size2.Zero, anchor, Alignment.Center, Alignment.Center);
		return new TextMaterial<Vector2>("Arial", size, color: color, renderCallback: renderCallback);
	}

	public static TextMaterial<Vector3> CreateTextMaterialForTextNodeFactory()
	{
		ContentBox<Vector3> renderCallback = new ContentBox<Vector3>(Size2.Zero, RelativePositions.Top, Alignment.Center, Alignment.Center);
		// Uses a fixed size of 1000 and a Top anchor instead of the configured font size.
		return new TextMaterial<Vector3>("Arial", 1000.0, color: LorsaRa.Common.Colors.Colors.Black, renderCallback: renderCallback);
	}

	public static TextMaterial<Vector3> CreateSufficientValueMaterial()
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		// These three value materials differ only in the colour read from settings; the font size
		// is read on every call.
		return CreateTextMaterial(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.SufficientValueColorProperty), value);
	}

	public static TextMaterial<Vector3> CreateDesiredValueMaterial()
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		return CreateTextMaterial(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.DesiredValueColorProperty), value);
	}

	public static TextMaterial<Vector3> CreateInsufficientValueMaterial()
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.FontSizeProperty);
		return CreateTextMaterial(ApplicationSettings.Instance.GetValue<IColor>(BuildingDesign.Helper.InsufficientValueProperty), value);
	}

	public static PointMaterial<Vector3> CreatePointMaterial()
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.PointSizeProperty);
		return CreatePointMaterial(LorsaRa.Common.Colors.Colors.Green, value, PointMaterial<Vector3>.Shapes.Square);
	}

	public static PointMaterial<Vector3> CreatePointMaterial(IColor color, double size, PointMaterial<Vector3>.Shapes shape = PointMaterial<Vector3>.Shapes.Square)
	{
		return new PointMaterial<Vector3>(size, shape, new ColorBrush(color));
	}

	public static CurveMaterial<Vector3> CreateCurveMaterial()
	{
		return CreateCurveMaterialFromApplicationSettings(LorsaRa.Common.Colors.Colors.Black);
	}

	public static CurveMaterial<Vector3> CreateSnapLineMaterial()
	{
		return CreateCurveMaterialFromApplicationSettings(LorsaRa.Common.Colors.Colors.MediumBlue, 1.0, enableDepthTest: true, CurveDashStyles.Dash, 0.75);
	}

	public static SurfaceMaterial<Vector3> CreateLuminescentGeometryMaterial()
	{
		ColorSRGB fill = new ColorSRGB(253, 253, 128);
		// A fixed fill colour with the finer luminescent mesh parameters and no line material.
		return new SurfaceMaterial<Vector3>(SurfaceModes.Fill, new ColorBrush(fill), LuminescentGeometryMeshParameters, null);
	}

	public static CurveMaterial<Vector3> CreateCurveMaterialFromApplicationSettings(IColor color, double thicknessRatio = 1.0, bool enableDepthTest = true, CurveDashStyle dashStyle = null, double opacity = 1.0)
	{
		double value = ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.LinesThicknessProperty);
		// The final thickness is the configured line thickness times thicknessRatio; with a
		// setting of 1.5 and a ratio of 2 the curve is 3.0 thick.
		return new CurveMaterial<Vector3>(value * thicknessRatio, new ColorBrush(color, opacity, enableDepthTest), dashStyle, DefaultCurveMeshParameters);
	}

	public static CurveMaterial<Vector3> CreateCurveMaterial(IColor color, double thickness, bool enableDepthTest = true, CurveDashStyle dashStyle = null, double opacity = 1.0)
	{
		// Unlike the settings-based variant, thickness is absolute here and not scaled.
		return new CurveMaterial<Vector3>(thickness, new ColorBrush(color, opacity, enableDepthTest), dashStyle, DefaultCurveMeshParameters);
	}

	/// <summary>
	/// Created on first access and then shared, so callers that modify it affect every user.
	/// </summary>
	private static CurveMaterial<Vector3> _defaultRedWireMaterial;

	/// <summary>
	/// A thin red line, made once.
	/// </summary>
	public static CurveMaterial<Vector3> DefaultRedWireMaterial => _defaultRedWireMaterial ??= CreateCurveMaterial(new ColorSRGB(255, 0, 0), 1.0);

	public static CurveMaterial<Vector3> CreateIsolineMaterial(IColor color)
	{
		// The thickness comes from the iso-line setting at each call.
		return new CurveMaterial<Vector3>(ApplicationSettings.Instance.GetValue<double>(BuildingDesign.Helper.IsoLinesThicknessProperty), new ColorBrush(color), null, DefaultCurveMeshParameters);
	}

	public static IlluminationMaterial CreateGeneralObjectIlluminationMaterial()
	{
		return CreateIlluminationMaterial(BuildingDesign.Helper.GeneralObjectMaterialProperty);
	}

	public static IlluminationMaterial CreateOpeningLiningIlluminationMaterial()
	{
		return CreateIlluminationMaterial(BuildingDesign.Helper.OpeningMaterialProperty);
	}

	public static IlluminationMaterial CreateOpeningFrameIlluminationMaterial()
	{
		return CreateIlluminationMaterial(BuildingDesign.Opening.Helper.OpeningFrameMaterialProperty);
	}

	public static SurfaceMaterial<Vector3> CreateSurfaceMaterial(IColor color, double opacity = 1.0, CurveDashStyle dashStyle = null, IColor wireColor = null)
	{
		ColorBrush colorBrush = new ColorBrush(color, opacity);
		// Without wireColor the outline uses the very same brush as the fill, including its
		// opacity; with wireColor it gets its own brush, which is given no opacity argument.
		ColorBrush lineColorBrush = colorBrush;
		if (wireColor != null)
		{
			lineColorBrush = new ColorBrush(wireColor);
		}
		CurveMaterial<Vector3> lineMaterial = new CurveMaterial<Vector3>(1.0, lineColorBrush, dashStyle, DefaultMeshParameters);
		return new SurfaceMaterial<Vector3>(SurfaceModes.Fill, colorBrush, DefaultMeshParameters, lineMaterial);
	}

	public static SurfaceMaterial<Vector3> CreateSurfaceMaterial(IColor fillColor, IColor wireColor, double wireThickness = 1.0, double fillOpacity = 1.0, double wireOpacity = 1.0, bool enableDepthTest = true)
	{
		// The wire and fill brushes share the same depth-test flag but can have different
		// opacities.
		ColorBrush brush = new ColorBrush(wireColor, wireOpacity, enableDepthTest);
		ColorBrush colorBrush = new ColorBrush(fillColor, fillOpacity, enableDepthTest);
		CurveMaterial<Vector3> lineMaterial = new CurveMaterial<Vector3>(wireThickness, brush, null, DefaultMeshParameters);
		return new SurfaceMaterial<Vector3>(SurfaceModes.Fill, colorBrush, DefaultMeshParameters, lineMaterial);
	}

	public static SurfaceMaterial<Vector2> CreateDimensionsMaterial(IColor color)
	{
		ColorBrush brush = new ColorBrush(color);
		// The fill and the outline use one brush, and both use the 2D mesh parameters that include
		// texture coordinates.
		CurveMaterial<Vector2> lineMaterial = new CurveMaterial<Vector2>(1.0, brush, null, SurfaceMeshParametes2D);
		return new SurfaceMaterial<Vector2>(SurfaceModes.Fill, brush, SurfaceMeshParametes2D, lineMaterial);
	}

	public static TextMaterial<Vector2> CreateDimension2TextMaterial(IColor color, double size = 7.0)
	{
		// The two dimension text materials differ only in their anchor: LeftBottom here and Top in
		// CreateDimension1TextMaterial.
		ContentBox<Vector2> renderCallback = new ContentBox<Vector2>(Size2.Zero, RelativePositions.LeftBottom, Alignment.Center, Alignment.Center);
		return new TextMaterial<Vector2>("Arial", size, color: color, renderCallback: renderCallback);
	}

	public static TextMaterial<Vector2> CreateDimension1TextMaterial(IColor color, double size = 7.0)
	{
		ContentBox<Vector2> renderCallback = new ContentBox<Vector2>(Size2.Zero, RelativePositions.Top, Alignment.Center, Alignment.Center);
		return new TextMaterial<Vector2>("Arial", size, color: color, renderCallback: renderCallback);
	}

	/// <summary>
	/// A negative reflectance means it is computed from the colour itself. The reflectance is then
	/// cut to 30% (0.5 becomes 0.15) and the colour's spectrum is rescaled to it.
	/// </summary>
	public static ColorScRGB GetDarkerColor(this ColorScRGB color, double reflectance = -1.0)
	{
		Vector3 value = new Vector3(color.R, color.G, color.B);
		if (reflectance < 0.0)
		{
			reflectance = IlluminationMaterial.ComputeReflectance(value);
		}
		reflectance *= 0.3;
		Vector3 vector = IlluminationMaterial.UpdateSpectrum(reflectance, value);
		return new ColorScRGB((float)vector.X1, (float)vector.X2, (float)vector.X3);
	}

	public static IlluminationMaterial CreateIlluminationMaterial(DynamicProperty property)
	{
		// A missing material in the settings fails the validation. The returned material is a new
		// object built from the setting's fill and spectra, but with DefaultMeshParameters.
		IlluminationMaterial value = ApplicationSettings.Instance.GetValue<IlluminationMaterial>(property);
		ValidationHelper.ValidateNonNullArgument(value, "material");
		return new IlluminationMaterial(SurfaceModes.Fill, value.Fill, DefaultMeshParameters, value.ReflectanceSpectrum, value.TransparencySpectrum);
	}

	/// <summary>
	/// Created lazily and shared by every caller that reads DefaultSceneViewMode2D.
	/// </summary>
	static SceneViewMode<Vector2> _defaultSceneViewMode2D;

	/// <summary>
	/// The shared 2D view mode; views clone it before changing it.
	/// </summary>
	public static SceneViewMode<Vector2> DefaultSceneViewMode2D => _defaultSceneViewMode2D ??= CreateSceneViewMode2D();

	/// <summary>
	/// Both properties build a new material on every access, unlike the cached
	/// DefaultRedWireMaterial.
	/// </summary>
	public static TextMaterial<Vector2> DimensionTextMaterial => CreateDimension2TextMaterial(Colors.Black);

	public static SurfaceMaterial<Vector2> DimensionsMaterial => CreateDimensionsMaterial(Colors.Black);

	public static SceneViewMode<Vector2> CreateSceneViewMode2D()
	{
		// Starts from the library's default 2D view mode and installs the geometry viewers on it.
		SceneViewMode<Vector2> obj = LorsaRa.Modelling.Scene.Helper.CreateDefaultSceneViewMode2D() as SceneViewMode<Vector2>;
		ViewerSets.SetGeometryViewers(obj);
		return obj;
	}

	public static PointMaterial<Vector3> CreateManipulationNodeMaterial()
	{
		// The plain, mid and highlighted manipulation points use sizes 10, 12 and 15.5; only the
		// highlighted one turns off depth testing.
		return new PointMaterial<Vector3>(10.0, PointMaterial<Vector3>.Shapes.Square, new ColorBrush(DefaultMaterials.ManipulationPointsColor));
	}

	public static PointMaterial<Vector3> CreateManipulationMidNodeMaterial()
	{
		return new PointMaterial<Vector3>(12.0, PointMaterial<Vector3>.Shapes.Boxed, new ColorBrush(DefaultMaterials.ManipulationPointsColor));
	}

	public static PointMaterial<Vector3> CreateHighlightedManipulationNodeMaterial()
	{
		return new PointMaterial<Vector3>(15.5, PointMaterial<Vector3>.Shapes.Circle, new ColorBrush(DefaultMaterials.HighlightingColor, 1.0, enableDepthTest: false));
	}

	public static ISceneNode<Vector3> CreateManipulationNodeTemplate()
	{
		// A point node at the default Point value; the templates below differ only in their
		// material.
		return new LorsaRa.Math.LinearAlgebra.Geometry.D3.Point().Node3D(CreateManipulationNodeMaterial());
	}

	public static ISceneNode<Vector3> CreateManipulationMidPointNodeTemplate()
	{
		return new LorsaRa.Math.LinearAlgebra.Geometry.D3.Point().Node3D(CreateManipulationMidNodeMaterial());
	}

	public static bool IsBuildingDesignLayer(this ISceneNodeLayer layer)
	{
		ValidationHelper.ValidateNonNullArgument(layer, "layer");
		// Only a Tag that is the string "BuildingDesign" counts; any other tag type gives false,
		// and a null layer fails validation.
		return string.Equals("BuildingDesign", layer.Tag as string);
	}

	public static bool IsBlock(this ISceneNode<Vector3> sceneNode)
	{
		// An exact type check, so nodes whose type derives from GroupNode are not blocks.
		return sceneNode.GetType() == typeof(LorsaRa.Modelling.Scene.Nodes.D3.GroupNode);
	}

	public static bool IsBuilding(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Building");
	}

	public static bool IsLevel(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Level");
	}

	public static bool IsRoom(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Room");
	}

	public static bool IsArea(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Area");
	}

	public static bool IsApartment(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Apartment");
	}

	public static bool IsOpening(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "Opening");
	}

	public static bool IsEvaluatedPointsGroup(this ISceneNode<Vector3> sceneNode)
	{
		return string.Equals(sceneNode.Semantic(), "EvaluatedPointsGroup");
	}

	public static bool IsRoomOrArea(this ISceneNode<Vector3> sceneNode)
	{
		string a = sceneNode.Semantic();
		// True for either "Room" or "Area", and false for a null semantic.
		if (!string.Equals(a, "Room"))
		{
			return string.Equals(a, "Area");
		}
		return true;
	}

	public static ISceneNode<Vector3> Room(this ISceneNode<Vector3> sceneNode)
	{
		return sceneNode.FindSemanticParent("Room");
	}

	public static ISceneNode<Vector3> Apartment(this ISceneNode<Vector3> sceneNode)
	{
		return sceneNode.FindSemanticParent("Apartment");
	}

	public static ISceneNode<Vector3> Area(this ISceneNode<Vector3> sceneNode)
	{
		return sceneNode.FindSemanticParent("Area");
	}

	public static ISceneNode<Vector3> Building(this ISceneNode<Vector3> sceneNode)
	{
		return sceneNode.FindSemanticParent("Building");
	}

	public static ISceneNode<Vector3> Level(this ISceneNode<Vector3> sceneNode)
	{
		return sceneNode.FindSemanticParent("Level");
	}

	public static IEnumerable<IGeometryNode<Vector3>> AreaSurfaces(this ISceneNode<Vector3> area)
	{
		// Area surfaces are the area's direct "Object" children that are geometry nodes with
		// planar geometry.
		return area.FindDirectSemanticChildren("Object").OfType<IGeometryNode<Vector3>>().Where((IGeometryNode<Vector3> gn) => gn.Geometry is IPlanarGeometry);
	}

	public static string GetTextAddress(this Project project)
	{
		// Returns null when there is no project or address. Otherwise it joins the current city
		// and street with ", ": a city "X" and street "Y" give "X, Y", only a street gives "Y",
		// and neither gives an empty string.
		if (!project.IsNull() && !project.Address.IsNull())
		{
			AddressWithCountry address = project.Address;
			if (!address.IsNull())
			{
				string text = string.Empty;
				if (!address.City.IsNull() && !string.IsNullOrEmpty(address.City.Current))
				{
					text += address.City.Current;
				}
				if (!address.Street.IsNull() && !string.IsNullOrEmpty(address.Street.Current))
				{
					if (!string.IsNullOrEmpty(text))
					{
						text += ", ";
					}
					text += address.Street.Current;
				}
				return text;
			}
		}
		return null;
	}

	/// <summary>
	/// Numbers after the count of existing siblings: with two rooms under parent, prefix "Room"
	/// gives "Room 3". Because it counts rather than looks at names, deleting a node and adding
	/// another can repeat a name. The deep count also includes parent itself if its semantic
	/// matches.
	/// </summary>
	public static string GetDefaultName(ISceneNode<Vector3> parent, string semantic, string namePrefix, bool onlyDirectChildren = true)
	{
		if (parent.IsNull())
		{
			return namePrefix + " " + 1;
		}
		if (onlyDirectChildren)
		{
			return namePrefix + " " + (parent.FindDirectSemanticChildren(semantic).Count() + 1);
		}
		return namePrefix + " " + (parent.FindSemanticChildren(semantic).Count() + 1);
	}

	/// <summary>
	/// The box whose position is moved to the origin for the computations, so that a model far from
	/// the origin keeps its precision: the box of the areas of the scene, else of the whole scene.
	/// </summary>
	public static IBoundingBox<Vector3> GetBoundingBoxForOffset(ISceneNode<Vector3> scene)
	{
		if (scene == null)
		{
			return null;
		}
		// Only the direct Area children of the scene are considered, and areas without a global
		// box are skipped.
		var areaBoxes = scene.FindDirectSemanticChildren("Area").Select(a => a.GlobalBoundingBox).NonNull().ToArray();
		return areaBoxes.Length > 0 ? areaBoxes.Merge() : scene.GlobalBoundingBox;
	}

	/// <summary>
	/// Picks the highest existing label among direct children with the given semantic, where a
	/// longer label wins and labels of equal length are compared with string.CompareTo; "9" and
	/// "10" give "10", and "Z" and "AA" give "AA". That label is then advanced.
	/// </summary>
	public static string GetNextPosition(this ISceneNode<Vector3> parent, string semantic, PositionFormat positionFormat)
	{
		if (parent.IsNull())
		{
			return GenerateInitialPosition(positionFormat);
		}
		string position = string.Empty;
		foreach (ISceneNode<Vector3> item in parent.FindDirectSemanticChildren(semantic))
		{
			string text = item.Value<string>(PositionProperty);
			if (!string.IsNullOrEmpty(text) && (text.Length > position.Length || (text.Length == position.Length && text.CompareTo(position) > 0)))
			{
				position = text;
			}
		}
		return GetNextPosition(position, positionFormat);
	}

	public static string GetNextPosition(string position, PositionFormat positionFormat)
	{
		if (string.IsNullOrEmpty(position))
		{
			return GenerateInitialPosition(positionFormat);
		}
		// Numeric labels are incremented; DoubleDigit pads results below 10, so "01" becomes "02"
		// and "09" becomes "10", while "99" becomes "100". A numeric label is advanced this way
		// whatever the format.
		if (int.TryParse(position, out var result))
		{
			result++;
			if (result < 10 && positionFormat == PositionFormat.DoubleDigit)
			{
				return result.ToString("00");
			}
			return result.ToString();
		}
		// Labels made only of letters are advanced by OpenDocumentHelper.NextColumnName; mixed
		// labels such as "A1" start over at the initial position.
		if (position.All((char ch) => char.IsLetter(ch)))
		{
			return OpenDocumentHelper.NextColumnName(position);
		}
		return GenerateInitialPosition(positionFormat);
	}

	public static string GenerateInitialPosition(PositionFormat positionFormat)
	{
		// None and any unlisted value give an empty label.
		switch (positionFormat)
		{
		case PositionFormat.None:
			return string.Empty;
		case PositionFormat.Letter:
			return "A";
		case PositionFormat.SingleDigit:
			return "1";
		case PositionFormat.DoubleDigit:
			return "01";
		default:
			return string.Empty;
		}
	}

	public static PositionFormat GetPositionFormat(string semantic)
	{
		// Only Area, Building, Level, Apartment and Room have a configured format; any other
		// semantic gets None.
		if (semantic == "Area")
		{
			return ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.AreaPositionFormatProperty);
		}
		if (semantic == "Building")
		{
			return ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.BuildingPositionFormatProperty);
		}
		if (semantic == "Level")
		{
			return ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.LevelPositionFormatProperty);
		}
		if (semantic == "Apartment")
		{
			return ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.ApartmentPositionFormatProperty);
		}
		if (semantic == "Room")
		{
			return ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.RoomPositionFormatProperty);
		}
		return PositionFormat.None;
	}

	public static ISceneNode<Vector3> CreateAreaNode(ISceneNode<Vector3> parent)
	{
		SceneNode<Vector3> sceneNode = new SceneNode<Vector3>();
		sceneNode.SetSemantic("Area");
		// The position is computed from parent's existing Area children before this node is added
		// anywhere, and the node is not added to parent here; a null parent gives the initial
		// position.
		PositionFormat value = ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.AreaPositionFormatProperty);
		((DynamicProperties)sceneNode).SetValueFast(PositionProperty, GetNextPosition(parent, "Area", value));
		((SceneItem)sceneNode).Name = BuildingDesign.Properties.Resources.Area;
		return sceneNode;
	}

	public static ISceneNode<Vector3> CreateBuildingNode(ISceneNode<Vector3> parent)
	{
		SceneNode<Vector3> sceneNode = new SceneNode<Vector3>();
		sceneNode.SetSemantic("Building");
		((SceneItem)sceneNode).Name = BuildingDesign.Properties.Resources.Building;
		PositionFormat value = ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.BuildingPositionFormatProperty);
		((DynamicProperties)sceneNode).SetValueFast(PositionProperty, GetNextPosition(parent, "Building", value));
		return sceneNode;
	}

	public static ISceneNode<Vector3> CreateLevelNode(ISceneNode<Vector3> parent)
	{
		SceneNode<Vector3> sceneNode = new SceneNode<Vector3>();
		sceneNode.SetSemantic("Level");
		((SceneItem)sceneNode).Name = BuildingDesign.Properties.Resources.Level;
		PositionFormat value = ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.LevelPositionFormatProperty);
		((DynamicProperties)sceneNode).SetValueFast(PositionProperty, GetNextPosition(parent, "Level", value));
		return sceneNode;
	}

	public static ISceneNode<Vector3> CreateApartmentNode(ISceneNode<Vector3> parent)
	{
		SceneNode<Vector3> sceneNode = new SceneNode<Vector3>();
		sceneNode.SetSemantic("Apartment");
		((SceneItem)sceneNode).Name = BuildingDesign.Properties.Resources.Apartment;
		PositionFormat value = ApplicationSettings.Instance.GetValue<PositionFormat>(BuildingDesign.Helper.ApartmentPositionFormatProperty);
		((DynamicProperties)sceneNode).SetValueFast(PositionProperty, GetNextPosition(parent, "Apartment", value));
		return sceneNode;
	}

	public static void AddArea(ProjectViewModel projectViewModel)
	{
		// Adds the new area directly under the project's scene root, makes it the only selected
		// item, and then notifies the view model, in that order.
		Project model = projectViewModel.Model;
		ISceneNode<Vector3> sceneNode = model.Scene();
		ISceneNode<Vector3> sceneNode2 = CreateAreaNode(sceneNode);
		sceneNode.Children.Add(sceneNode2);
		model.SelectedItems.SetFrom(sceneNode2);
		projectViewModel.OnNodeCreated(sceneNode2);
	}

	public static void SetCameraView(this ICameraNode<Vector3> camera, CameraView view = CameraView.Front)
	{
		// Only projection cameras are changed; any other camera, and any view value not listed,
		// leaves the camera as it is.
		if (!(camera is ProjectionCameraNode projectionCameraNode))
		{
			return;
		}
		switch (view)
		{
		case CameraView.Top:
			projectionCameraNode.SetView(-Vector3.E3, Vector3.E2);
			break;
		case CameraView.Bottom:
			projectionCameraNode.SetView(Vector3.E3, Vector3.E2);
			break;
		case CameraView.Front:
			projectionCameraNode.SetView(Vector3.E1, Vector3.E2);
			break;
		case CameraView.Back:
			projectionCameraNode.SetView(-Vector3.E1, Vector3.E2);
			break;
		case CameraView.Left:
			projectionCameraNode.SetView(-Vector3.E2, -Vector3.E3);
			break;
		case CameraView.Right:
			projectionCameraNode.SetView(Vector3.E2, Vector3.E3);
			break;
		}
	}

	public static string CheckWallSemantic(string semantic)
	{
		// Folds ceilings and floors into "Wall"; every other value, including null, is returned as
		// given.
		if (semantic == "Ceiling" || semantic == "Floor")
		{
			return "Wall";
		}
		return semantic;
	}

	public static void AddAndMoveByOthers(this ISceneNode<Vector3> node, ISceneNode<Vector3> peerSource, ISceneNode<Vector3> parent, double spacing, Vector3 direction, int index, params string[] semantics)
	{
		// The node is reparented at index only when parent differs. The shift is computed after
		// that, so the node's global box is taken in its new place.
		if (parent != node.Parent)
		{
			BuildingDesign.Helper.AddChildAccordingToIsGenerated(parent, node, index);
		}
		MatrixD3 matrix = node.MoveByOthersTransformation(peerSource, spacing, direction, semantics);
		node.Transform(matrix);
	}

	/// <summary>
	/// Moves the node along direction past every peer found under peerSource with the given
	/// semantics. For direction E1, a node spanning x 2..4 and peers reaching x 5 and 7: the node
	/// starts at 2, the largest peer end is 7, so the shift is 5, and a spacing of 0.5 gives a
	/// translation of 5.5, leaving the node starting at 7.5. The projections are true distances
	/// only when direction has length 1.
	/// </summary>
	public static MatrixD3 MoveByOthersTransformation(this ISceneNode<Vector3> node, ISceneNode<Vector3> peerSource, double spacing, Vector3 direction, params string[] semantics)
	{
		HashSet<ISceneNode<Vector3>> hashSet = new HashSet<ISceneNode<Vector3>>();
		foreach (string semantic in semantics)
		{
			peerSource.FindSemanticPath(semantic, hashSet);
		}
		if (hashSet.Count == 0)
		{
			return MatrixD3.Identity;
		}
		double nodeStart = 0.0;
		if (node.GlobalBoundingBox is IBoundingBox<Vector3> boundingBox)
		{
			// nodeStart is the node's own extent start along direction: the lowest projection of its box
			// corners. It stays 0 when the node has no global bounding box.
			nodeStart = boundingBox.Corners.Select((Vector3 v) => v.DotProduct(direction)).Min();
		}
		double requiredShift = double.MinValue;
		bool flag = false;
		foreach (ISceneNode<Vector3> item in hashSet)
		{
			// The node itself and peers with no global box are ignored; if none remain, flag stays
			// false and identity is returned.
			if (node == item || !(item.GlobalBoundingBox is IBoundingBox<Vector3> boundingBox2))
			{
				continue;
			}
			double peerDistance = boundingBox2.Corners.Select((Vector3 v) => v.DotProduct(direction)).Max() - nodeStart;
			if (peerDistance > requiredShift)
			{
				requiredShift = peerDistance;
				flag = true;
			}
		}
		if (double.MinValue == requiredShift)
		{
			requiredShift = 0.0;
		}
		if (flag)
		{
			// The shift can be negative when all peers lie behind the node, in which case the node
			// is pulled back to spacing beyond the farthest peer end.
			return MatrixD3.Translation(direction * (requiredShift + spacing));
		}
		return MatrixD3.Identity;
	}

	public static void AddNodeFactoryProperty(DynamicProperty property)
	{
		// Each property is subscribed and stored once; registering it again does nothing.
		if (!_factoryProperties.Contains(property))
		{
			property.PropertyChanged += OnFactoryPropertyValueChanged;
			_factoryProperties.Add(property);
		}
	}

	public static void CopyItemTemplatePropertiesToNodeFactory(this ISceneNode<Vector3> itemTemplate, ISceneNode<Vector3> nodeFactory)
	{
		foreach (DynamicProperty property in itemTemplate.DP.Properties)
		{
			// Only properties that the template holds and that are registered through
			// AddNodeFactoryProperty are copied.
			if (_factoryProperties.Contains(property))
			{
				nodeFactory.DP.SetValueFast(property, itemTemplate.DP[property]);
			}
		}
	}

	/// <summary>
	/// Removes consecutive points closer than 0.001 and then a closing point equal to the first, so
	/// [A, A', B, C, A] becomes [A, B, C]. Lists with fewer than 3 points are left as they are, and
	/// read-only lists such as arrays throw. The result can have fewer than 3 points, and if every
	/// point lies within the tolerance of its neighbour the list ends up empty.
	/// </summary>
	public static void SanitizePolygon(IList<Vector3> polygonPoints)
	{
		if (polygonPoints.IsNull() || polygonPoints.Count < 3)
		{
			return;
		}
		if (polygonPoints.IsReadOnly)
		{
			throw new InvalidOperationException("polygonPoints can not be fixed size list (array).");
		}
		double epsilon = 0.001;
		// Walking backwards means a removal never shifts the indices still to be checked.
		for (int pointIndex = polygonPoints.Count - 1; pointIndex >= 1; pointIndex--)
		{
			if (polygonPoints[pointIndex].VectorEqual(polygonPoints[pointIndex - 1], epsilon))
			{
				polygonPoints.RemoveAt(pointIndex);
			}
		}
		if (polygonPoints[0].VectorEqual(polygonPoints[polygonPoints.Count - 1], epsilon))
		{
			polygonPoints.RemoveAt(polygonPoints.Count - 1);
		}
	}

	public static void FixCameraTransformation(this ICameraNode<Vector3> camera)
	{
		MatrixD3 matrixD = camera.View.ToMatrixD3();
		double determinant = matrixD.Determinant;
		// Rescales only when the view determinant lies outside 1e-12 to 1e12; a determinant of
		// 1e-14, for example, gives a uniform scale of 1e-7.
		if (determinant < 1E-12 || determinant > 1000000000000.0)
		{
			camera.Transform(MatrixD3.Scaling(Math.Sqrt(determinant)));
		}
	}

	public static bool IsOrthoCameraTopView(this ICameraNode<Vector3> camera)
	{
		// Only orthographic cameras qualify, and then only when the look direction has a positive
		// component along -E2.
		if (!(camera is OrthographicCameraNode orthographicCameraNode))
		{
			return false;
		}
		return orthographicCameraNode.LookDirection.DotProduct(-Vector3.E2) > 0.0;
	}

	public static bool ContainsCopyId(this ISceneNode<Vector3> node)
	{
		// Tests whether the node holds the property at all, whatever its value.
		return node.DP.Contains(CopyIdProperty);
	}

	/// <summary>
	/// Handles changes of registered factory properties. It acts only when the sender is a
	/// SceneNodeFactory with a template and the arguments carry the property and its new value, and
	/// then writes that value to the template with the regular setter.
	/// </summary>
	private static void OnFactoryPropertyValueChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (!(sender is SceneNodeFactory<Vector3> sceneNodeFactory))
		{
			return;
		}
		ISceneNode<Vector3> template = sceneNodeFactory.Template;
		if (!template.IsNull() && e is DynamicProperties.PropertyChangedEventArgs propertyChangedEventArgs)
		{
			template.DP.SetValue(propertyChangedEventArgs.Property, ((LorsaRa.Common.Events.PropertyChangedEventArgs)propertyChangedEventArgs).NewValue);
		}
	}

	/// <summary>
	/// A null old predicate yields newPredicate itself; otherwise the combined predicate evaluates
	/// newPredicate only when oldPredicate returns true.
	/// </summary>
	public static Predicate<T> AppendAnd<T>(this Predicate<T> oldPredicate, Predicate<T> newPredicate)
	{
		if (oldPredicate == null)
		{
			return newPredicate;
		}
		return (T param) => oldPredicate(param) && newPredicate(param);
	}

	/// <summary>
	/// Runs for every settings change, whichever property changed. For each open document holding a
	/// project with a view model, it rebuilds that project's current render window, if there is
	/// one.
	/// </summary>
	private static void OnApplicationSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		foreach (IDocument item in AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.Model)
		{
			if (!(item.Data is Project project))
			{
				continue;
			}
			if (AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel.GetProjectViewModel(project) is ProjectViewModel projectViewModel)
			{
				projectViewModel.SceneEditor.CurrentRenderWindow?.SceneViewer.ForceCompleteViewRecreation();
			}
		}
	}

	/// <summary>
	/// Puts <paramref name="data"/> on the clipboard in the format <paramref name="format"/> (such as
	/// <see cref="System.Windows.DataFormats.UnicodeText"/>).
	/// </summary>
	public static void SetClipboardData(string format, object data)
	{
		// WPF's Clipboard must be used from an STA thread; elsewhere it throws
		// ThreadStateException.
		System.Windows.Clipboard.SetData(format, data);
	}
}
