using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using BuildingDesign.CAD;
using BuildingDesign.Server;
using BuildingDesign.Velnora.LuminaireModelFactories;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.Velnora.Room;

namespace BuildingDesign.Velnora;

public static partial class Helper
{
    /// <summary>
    /// These semantic names are plain strings, so they must match wherever they are compared.
    /// </summary>
    public const string LuminaireSemantic = "Luminaire";

    public const string LuminaireGeometrySemantic = "LuminaireGeometry";

    public const string LuminairePoleSemantic = "LuminairePole";
    public const string LuminaireGroupSemantic = "LuminaireGroup";

    public const string RoadSemantic = "Road";
    public const string RoadWaySemantic = "RoadWay";
    public const string SidewalkSemantic = "Sidewalk";
    public const string RoadEmptyLineSemantic = "RoadEmptyLine";
    public const string CrosswalkSemantic = "Crosswalk";
    public const string JunctionSemantic = "Junction";

    /// <summary>
    /// The root luminaire group and the root lamp group share the value 999 but are separate
    /// constants, so either can change without affecting the other.
    /// </summary>
    public const int RootLuminaireGroupId = 999;
    public const int RootLampGroupId = 999;

    /// <summary>
    /// Holds the luminaire model factories. Null until it is assigned.
    /// </summary>
    private static ILuminaireModelFactory[] _luminaireModelFactories;

    /// <summary>
    /// The luminaire models offered for a luminaire; the first is the one a luminaire that names
    /// no model gets.
    /// </summary>
    public static ILuminaireModelFactory[] LuminaireModelFactories
        => _luminaireModelFactories ??= new ILuminaireModelFactory[] { new CuboidFactory(), new ColumnFactory(), new ConeFactory(), new TorusWithHoleFactory(), new StreetLuminaireFactory() };

    /// <summary>
    /// The model factory the luminaire names, or the first one.
    /// </summary>
    public static ILuminaireModelFactory GetLuminaireModelFactory(Luminaire luminaire)
    {
        var id = luminaire.Value(LuminaireModelFactoryIdProperty);
        return LuminaireModelFactories.FirstOrDefault(f => f.Id == id) ?? LuminaireModelFactories[0];
    }

    /// <summary>
    /// The interior room types of EN 12464-1 the plugin holds (maintained illuminance, uniformity,
    /// UGR limit, colour rendering); the first is the type of a new room.
    /// </summary>
    public static readonly IReadOnlyList<Room.RoomType> InteriorRoomTypes = new Room.RoomType[]
    {
        new("0", Properties.Resources.StandardInterior, 500, 0.6, 19, 80),
        new("1.1.1", "Corridors and circulation areas", 100, 0.4, 28, 40),
        new("1.1.2", "Stairs, escalators", 100, 0.4, 25, 40),
        new("1.2.1", "Canteens, pantries", 200, 0.4, 22, 80),
        new("1.2.2", "Rest rooms", 100, 0.4, 22, 80),
        new("1.2.4", "Cloakrooms, washrooms, bathrooms, toilets", 200, 0.4, 25, 80),
        new("1.4.1", "Store and stock rooms", 100, 0.4, 25, 60),
        new("5.26.1", "Filing, copying", 300, 0.4, 19, 80),
        new("5.26.2", "Writing, typing, reading, data processing", 500, 0.6, 19, 80),
        new("5.26.3", "Technical drawing", 750, 0.7, 16, 80),
        new("5.26.5", "Conference and meeting rooms", 500, 0.6, 19, 80),
        new("5.26.6", "Reception desk", 300, 0.6, 22, 80),
        new("5.26.7", "Archives", 200, 0.4, 25, 80),
        new("6.2.2", "Classrooms", 500, 0.6, 19, 80)
    };

    /// <summary>
    /// The outdoor area types of EN 12464-2 the plugin holds; the glare limit is a GR.
    /// </summary>
    public static readonly IReadOnlyList<Room.RoomType> OutdoorAreaTypes = new Room.RoomType[]
    {
        new Room.AreaType("0", Properties.Resources.StandardOutdoor, 20, 0.4, 45, 20),
        new Room.AreaType("5.1.1", "Walkways exclusively for pedestrians", 5, 0.25, 50, 20),
        new Room.AreaType("5.1.2", "Traffic areas for slowly moving vehicles", 10, 0.4, 50, 20),
        new Room.AreaType("5.1.3", "Regular vehicle traffic", 20, 0.4, 45, 20),
        new Room.AreaType("5.1.4", "Pedestrian crossings, vehicle turning, loading and unloading points", 50, 0.4, 45, 20),
        new Room.AreaType("5.9.1", "Parking areas, light traffic", 5, 0.25, 55, 20),
        new Room.AreaType("5.9.3", "Parking areas, heavy traffic", 20, 0.25, 50, 20)
    };

    /// <summary>
    /// The room type of a room, an area or an evaluated points group.
    /// </summary>
    public static Room.RoomType RoomType(this ISceneNode<Vector3> node)
        => node.Value(EvaluatedPointsGroupRoomTypeProperty) as Room.RoomType ?? node.Value(RoomTypeProperty) as Room.RoomType;

    /// <summary>
    /// Gives a room that has no room type the default one of <paramref name="roomTypeService"/>.
    /// </summary>
    public static void SetDefaultRoomVelnoraValues(this BuildingDesign.Room.Room room, IRoomTypeService roomTypeService)
    {
        if (room.Value(RoomTypeProperty) is null && roomTypeService?.DefaultRoomType is { } roomType)
            room.SetValueFast((DynamicProperty)RoomTypeProperty, roomType.Clone());
    }

    /// <summary>
    /// The supplier ids 9996 to 9999 mark pseudo-suppliers and must stay distinct from each other
    /// and from InvalidLuminaireProducerId. A real supplier id in this range would be mistaken for
    /// one of them.
    /// </summary>
    public const int CustomLuminaireUploadsProducerId = 9996;
    public const int UserProducerId = 9999;
    public const int ProjectLuminairesProducerId = 9998;
    public const int RecentlyUsedLuminairesProducerId = 9997;
    /// <summary>
    /// Used for a luminaire whose supplier id is not valid. It lies outside the reserved 9996–9999
    /// range.
    /// </summary>
    private const int InvalidLuminaireProducerId = 99999;
}
