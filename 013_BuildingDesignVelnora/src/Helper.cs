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
