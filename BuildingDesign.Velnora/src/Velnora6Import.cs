/*
 * Reads a version-numbered binary project stream and builds a Project from it. The scene gets an
 * area, building and level node, and under the level come rooms holding luminaire groups, floor
 * evaluation grids and object nodes. Import makes a fresh instance, and ImportFrowVelnora6x wraps
 * the stream in the shared reader and calls ImportProject. ImportProject reads the header and then
 * calls CreateImportRoom once per room, which in turn reads its child records in stream order.
 * Every method shares _reader and _velnoraDocVersion, so each read or skip must match the file's
 * field order and widths exactly; most fields are consumed only to advance the position. Catalogue
 * lookups are cached per producer id, and unresolved luminaires are counted and reported in one
 * warning after the import.
 */
using LorsaRa.Common;
using LorsaRa.Common.Colors;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Data;
using LorsaRa.Lighting.Materials;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.Products.Electrical;
using BuildingDesign.EvaluatedPoints;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Room;
using BuildingDesign.Velnora.EvaluatedPoints.ObservedValues;
using BuildingDesign.Velnora.LuminaireGroups;
using WW;
using BuildingDesign.Plugin;
using BuildingDesign.Velnora.Room;
using BuildingDesign.Project;
using Microsoft.Extensions.DependencyInjection;
using RgbColor = LorsaRa.Common.Colors.ColorScRGB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace BuildingDesign.Velnora;

/// <summary>
/// A stateful reader meant for one stream at a time. The reader, version and counter are set per
/// import, but the three caches are never cleared, so reusing an instance keeps earlier catalogue
/// queries.
/// </summary>
public class Velnora6Import
{
    /// <summary>
    /// Assigned in ImportFrowVelnora6x and disposed in its finally block. Every other method reads
    /// from it, so they can only run inside that call.
    /// </summary>
    private BinaryReader _reader;

    /// <summary>
    /// Read as the first Int32 of the stream. Each block guarded by "&gt;= N" exists only in files
    /// of version N or later, so a wrong threshold shifts every later read. A value below 1000
    /// stops the import with an empty project.
    /// </summary>
    private int _velnoraDocVersion;

    /// <summary>
    /// Luminaire queries keyed by luminaire producer id. The query is built the first time a
    /// producer id is met and reused for later groups of the same producer, in any room.
    /// </summary>
    private Dictionary<int, IQueryable<Luminaire>> _luminaireCache = new System.Collections.Generic.Dictionary<int, System.Linq.IQueryable<Luminaire>>();

    /// <summary>
    /// Lamp queries keyed by lamp producer id, filled the same way as the luminaire cache.
    /// </summary>
    private Dictionary<int, IQueryable<LorsaRa.Products.Electrical.Lamp>> _lampCache = new System.Collections.Generic.Dictionary<int, System.Linq.IQueryable<LorsaRa.Products.Electrical.Lamp>>();

    /// <summary>
    /// Luminous characteristic queries, keyed by the luminaire producer id rather than the lamp
    /// producer id, because characteristics are looked up by luminaire.
    /// </summary>
    private Dictionary<int, IQueryable<LuminousCharacteristicData>> _characteristicCache = new System.Collections.Generic.Dictionary<int, System.Linq.IQueryable<LuminousCharacteristicData>>();

    /// <summary>
    /// Counts luminaire groups whose luminaire, lamp or characteristic could not be resolved. It is
    /// reset at the start of each import and reported once at the end if nonzero.
    /// </summary>
    private int _notFoundLuminairesCount;

    /// <summary>
    /// Creates a new instance per call, so caches and counters start empty for every stream.
    /// </summary>
    public static LorsaRa.Common.Documents.IDocument Import(Stream stream)
    {
        var import =new Velnora6Import();        

        return import.ImportFrowVelnora6x(stream);
    }

    /// <summary>
    /// Runs the whole import: it builds a project bound to the enabled plugin, fills it from the
    /// stream, warns about unresolved luminaires, then sets up the camera and a fallback name. It
    /// returns a document wrapping the project. The reader is disposed in the finally block even
    /// when reading throws, and because it was created without leaveOpen this also closes the
    /// passed stream.
    /// </summary>
    public LorsaRa.Common.Documents.IDocument ImportFrowVelnora6x(Stream stream)
    {
        this._notFoundLuminairesCount = 0;
        // The local copy is what the finally block disposes, while the field is what every reading
        // method uses.
        BinaryReader binaryReader =(_reader = new BinaryReader(stream));
        try
        {
            // First throws InvalidOperationException when no enabled plugin has this Id, so the
            // import fails before anything is read from the stream.
            IPlugin velnora = BuildingDesignInitialization.Instance.PluginHost.EnabledPlugins.First((IPlugin p) => p.Id == "Velnora");
            BuildingDesign.Project.Project project = BuildingDesign.Project.Project.CreateInitialized(new IPlugin[1] { velnora }, "CZ");
            LorsaRa.Common.Documents.Document<BuildingDesign.Project.Project> document = new LorsaRa.Common.Documents.Document<BuildingDesign.Project.Project>(project);
            // Reads the entire stream into the project. Everything after this only adjusts
            // presentation and naming.
            ImportProject(project);
            // The warning is shown once for all rooms, with the total count formatted into the
            // resource text.
            if (_notFoundLuminairesCount != 0)
            {
                LorsaRa.Common.MVVM.Helper.ShowMessageBox(LorsaRa.Common.MVVM.NavigationService.Current, string.Format(Properties.Resources.NotFoundImportLuminaires, _notFoundLuminairesCount), ApplicationInfo.Instance.Name, BradazaMessageBoxButton.OK, BradazaMessageBoxImage.Warning, BradazaMessageBoxResult.None);
            }

            // The camera is adjusted only after the content has been imported, so the scene
            // bounding box used for the zoom covers the imported rooms.
            PerspectiveCameraNode perspectiveCameraNode = BuildingDesign.Project.Helper.Camera(project) as PerspectiveCameraNode;
            perspectiveCameraNode.SetCameraView(CameraView.Axonometric1);
            IBoundingBox<Vector3> boundingBox = BuildingDesign.Project.Helper.Scene(project).BoundingBox;
            // The zoom is skipped when the scene reports no bounding box.
            if (boundingBox != null)
            {
                perspectiveCameraNode.Zoom(boundingBox, new Vector3(0.05, 0.05, 10.0));
            }

            // The file name is used as the project name only when the header gave no name and the
            // stream is a FileStream. Files below version 1014 carry no name, and for example a
            // file named Hall.ext gives the name Hall.
            if (string.IsNullOrEmpty(project.Name.Invariant) && stream is FileStream fileStream)
            {
                project.Name = new LorsaRa.Common.Collections.MultiCulture<string>(Path.GetFileNameWithoutExtension(fileStream.Name));
            }

            return document;
        }
        finally
        {
            binaryReader?.Dispose();
        }
    }

    /// <summary>
    /// Reads the document header and then the rooms. Most header fields are skipped by fixed width,
    /// and only the name, supplier name and date are kept. The method then builds the Area,
    /// Building and Level nodes and appends one room per record under the level.
    /// </summary>
    private void ImportProject(BuildingDesign.Project.Project project)
    {
        // Reused for the catalogue entry count and then for the room count.
        int count = 0;
        // Separators used to split the date string into its parts.
        char[] separator =['.', '/'];
        // The first four bytes of the stream, which every version check below depends on.
        _velnoraDocVersion = _reader.ReadInt32();
        if (_velnoraDocVersion < 1000)
        {
            // For versions below 1000 nothing more is read, and the project keeps its initial
            // state.
            return;
        }

        // From version 1014 the header starts with the project name, followed by an Int32 that is
        // discarded.
        if (_velnoraDocVersion >= 1014)
        {
            project.Name = new LorsaRa.Common.Collections.MultiCulture<string>(LorsaRa.Common.Helper.ReadCString(_reader));
            _ = _reader.ReadInt32();
        }

        // Fixed header fields that are skipped. Their count and widths must stay exactly as
        // written to keep later reads aligned.
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        if (project.Supplier is Company)
        {
            (project.Supplier as Company).Name = new LorsaRa.Common.Collections.MultiCulture<string>(LorsaRa.Common.Helper.ReadCString(_reader));
        }

        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        // Version 1012 inserts one extra Int32 at this point.
        if (_velnoraDocVersion >= 1012)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        LorsaRa.Common.Helper.SkipInt32(_reader);
        // From version 1021 two Int32 fields are followed by a date string. Its parts, split on
        // '.' or '/' with empty parts dropped, are taken as day, month and year.
        if (_velnoraDocVersion >= 1021)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            string[] array = LorsaRa.Common.Helper.ReadCString(_reader).Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // At least three parts are needed. Fewer parts, or any part that fails to parse,
            // leaves project.Date unchanged.
            if (!LorsaRa.Common.Collections.Helper.IsNullOrEmpty(array) && array.Count() >= 3)
            {
                try
                {
                    // The parts are passed to the DateTime constructor in reversed order, as year,
                    // month and day.
                    if (int.TryParse(array[0], out var result) && int.TryParse(array[1], out var result2) && int.TryParse(array[2], out var result3))
                    {
                        project.Date = new DateTime(result3, result2, result);
                    }
                }
                catch
                {
                    // DateTime throws ArgumentOutOfRangeException for combinations such as month
                    // 13 or day 32, and in that case the current time is used.
                    project.Date = DateTime.Now;
                }
            }
        }

        if (_velnoraDocVersion >= 1005)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1007)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1015)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1012)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1013)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        // From version 1016, four bytes are skipped and then a counted list of catalogue entries
        // is consumed. A zero or negative count reads no entries.
        if (_velnoraDocVersion >= 1016)
        {
            _ = _reader.ReadBytes(4);
            count = _reader.ReadInt32();
            for (int i = 0; i <= count - 1; i++)
            {
                // Each entry is read only to advance the stream, and nothing from it is kept.
                ReadImportLuminaireLamp();
            }
        }

        if (_velnoraDocVersion >= 1020)
        {
            LorsaRa.Common.Helper.ReadCString(_reader);
            LorsaRa.Common.Helper.ReadCString(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1024)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1025)
        {
            LorsaRa.Common.Helper.ReadCString(_reader);
        }

        if (_velnoraDocVersion >= 1026)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        // The usable supplier lists are fetched once and passed to every room. The Producer of
        // each resolved luminaire and lamp is chosen from these lists.
        System.Collections.Generic.List<LorsaRa.Data.Company> list = Helper.FindUsableLuminaireSuppliers();
        System.Collections.Generic.List<LorsaRa.Data.Company> list2 = Helper.FindUsableLampSuppliers();
        // Each node is created with its parent and then added to that parent's Children, giving
        // the chain scene, area, building, level.
        LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = BuildingDesign.Project.Helper.Scene(project);
        LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode2 = BuildingDesign.Project.Helper.CreateAreaNode(sceneNode);
        sceneNode.Children.Add(sceneNode2);
        LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode3 = BuildingDesign.Project.Helper.CreateBuildingNode(sceneNode2);
        sceneNode2.Children.Add(sceneNode3);
        LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode4 = BuildingDesign.Project.Helper.CreateLevelNode(sceneNode3);
        sceneNode3.Children.Add(sceneNode4);
        // The room count follows directly after the header. Rooms are stored back to back with no
        // length prefix, so each one must be read completely.
        count = _reader.ReadInt32();
#nullable disable
        // Observed-value factories are collected once and passed to every room.
        IFactory<IEvaluatedPointValue>[] observedValueFactories = project.FactoryProvider.Factories.OfType<IFactory<IEvaluatedPointValue>>().ToArray();
        for (int j = 0; j <= count - 1; j++)
        {
            // Each room is read completely before it is placed. The helper receives the level node
            // twice, along with the initial wall thickness, Vector3.E1, -1 and the semantics Room
            // and Area.
            BuildingDesign.Project.Helper.AddAndMoveByOthers(CreateImportRoom(observedValueFactories, project, list, list2), sceneNode4, sceneNode4, BuildingDesign.Helper.InitialWallThickness, LorsaRa.Math.LinearAlgebra.Vector3.E1, -1, new string[] { "Room", "Area" });
        }
#nullable restore
    }

    /// <summary>
    /// Reads one room record. It builds the room's extruded box from the stored dimensions and
    /// applies surface colours, computation and maintenance settings. It then reads the child
    /// collections in fixed order: view settings, luminaire groups, floor grids, lamp states or
    /// wall grids, objects, and trailing arrays and a vector. Only luminaire groups, floor grids
    /// and non-null object nodes become children of the room.
    /// </summary>
    private BuildingDesign.Room.Room CreateImportRoom(IEnumerable<IFactory<IEvaluatedPointValue>> observedValueFactories, BuildingDesign.Project.Project project, System.Collections.Generic.List<LorsaRa.Data.Company> usableLuminaireSuppliers, System.Collections.Generic.List<LorsaRa.Data.Company> usableLampSuppliers)
    {
        // Layer that receives the evaluated-point groups created for this room.
        ISceneNodeLayer layer = project.GetLayer(BuildingDesign.Project.Project.EvaluatedPointsLayerId);
        int count = 0;
        double height = 0.0;
        double extrusionHeight = 0.0;
        string name = string.Empty;
        name = LorsaRa.Common.Helper.ReadCString(_reader);
        // A value of 1 disables the room below, and any other value leaves it enabled.
        int planeCalculation = _reader.ReadInt32();
        double length = _reader.ReadDouble();
        height = _reader.ReadDouble();
        extrusionHeight = _reader.ReadDouble();
        // The floor rectangle is length by height. It is turned a quarter turn about the X axis
        // and then extruded by extrusionHeight, so the file's vertical dimension becomes the
        // extrusion.
        LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle rectangle =(new LorsaRa.Math.LinearAlgebra.Geometry.D3.Rectangle(new LorsaRa.Math.LinearAlgebra.Size2(length, height)));
        rectangle.Transform(MatrixD3.Rotation(new Vector3(1.0, 0.0, 0.0), -System.Math.PI / 2.0));
        LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector extruded = new LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector(rectangle, extrusionHeight);
        extruded.Flip();
        IRoomTypeService roomTypeService = BuildingDesignInitialization.Instance.ServiceProvider.GetService<IRoomTypeService>();
        BuildingDesign.Room.Room room = new BuildingDesign.Room.Room(extruded, BuildingDesign.Project.Helper.CreateGeneralObjectIlluminationMaterial());
        // Defaults are applied first so that the name, semantic and every setting read later
        // override them.
        room.SetDefaultRoomVelnoraValues(roomTypeService);
        room.Name = name;
        room.SetSemantic("Room");
        // A room whose planeCalculation flag is 1 is imported but disabled.
        if (planeCalculation == 1)
        {
            room.IsEnabled = false;
        }

        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        if (_velnoraDocVersion >= 1021)
        {
            LorsaRa.Common.Helper.ReadCString(_reader);
        }

        if (_velnoraDocVersion >= 1015)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        // Stays null for versions below 1013. It is passed to every object record of this room,
        // and in those versions each object takes its colour from it.
        byte[] xRgb = null;
        // From version 1013 the room stores three packed surface colours and a fourth colour that
        // later serves as the default object colour in older layouts.
        if (_velnoraDocVersion >= 1013)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            // Each Int32 is split into bytes in machine byte order, and bytes 0 to 2 give the
            // colour channels. On a little-endian machine the value 0x00112233 gives bytes 33, 22,
            // 11, 00, so the colour is built from 0x33, 0x22 and 0x11.
            byte[] bytes = BitConverter.GetBytes(_reader.ReadInt32());
            byte[] bytes2 = BitConverter.GetBytes(_reader.ReadInt32());
            byte[] bytes3 = BitConverter.GetBytes(_reader.ReadInt32());
            xRgb = BitConverter.GetBytes(_reader.ReadInt32());
            LorsaRa.Common.Helper.SkipInt32(_reader);
            int nodeIndex = 0;
            // The nodes are copied to an array so the first and last index can be found. The index
            // counts every node, including nodes without an IlluminationMaterial. With six nodes,
            // node 0 gets the first colour, node 5 the third, and nodes 1 to 4 the second.
            IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3>[] array = room.ExplodedNodes.ToArray();
            foreach (LorsaRa.Modelling.Scene.Nodes.IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3> geometryNode in array)
            {
                if (geometryNode.Material is LorsaRa.Lighting.Materials.IlluminationMaterial illuminationMaterial)
                {
                    RgbColor color;
                    if (nodeIndex == 0)
                    {
                        color = new RgbColor(bytes[0], bytes[1], bytes[2]);
                    }
                    else if (nodeIndex == array.Length - 1)
                    {
                        color = new RgbColor(bytes3[0], bytes3[1], bytes3[2]);
                    }
                    else
                    {
                        color = new RgbColor(bytes2[0], bytes2[1], bytes2[2]);
                    }

                    // The material is rebuilt with the new colour, and its mode, mesh parameters,
                    // reflectance, opacity and wire settings are copied over.
                    geometryNode.Material = new LorsaRa.Lighting.Materials.IlluminationMaterial(illuminationMaterial.Mode, color, illuminationMaterial.MeshParameters, illuminationMaterial.Reflectance, illuminationMaterial.Opacity, illuminationMaterial.Wire);
                }

                nodeIndex++;
            }
        }

        if (_velnoraDocVersion >= 1015)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1018)
        {
            LorsaRa.Common.Helper.ReadCString(_reader);
            LorsaRa.Common.Helper.ReadCString(_reader);
        }

        if (_velnoraDocVersion >= 1019)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        // Automatic mesh step computation is turned off before the explicit raster step read from
        // the file is stored.
        double rasterValue = _reader.ReadDouble();
        BuildingDesign.Computations.Helper.SetComputeComputationMeshStep(room, false);
        BuildingDesign.Computations.Helper.SetComputationMeshStep(room, rasterValue);
        // The same variable is reused: the next double is the division factor.
        rasterValue = _reader.ReadDouble();
        BuildingDesign.Velnora.Computations.Helper.SetDivisionFactor(room, rasterValue);
        // The iteration count is stored on the room as an unsigned value.
        count = _reader.ReadInt32();
        BuildingDesign.Computations.Helper.SetIterationsCount(room, (uint)count);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        if (_velnoraDocVersion >= 1008)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1010)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1012)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        // From version 1003 six doubles are discarded, and then the maintenance block follows.
        if (_velnoraDocVersion >= 1003)
        {
            _ = _reader.ReadDouble();
            _ = _reader.ReadDouble();
            _ = _reader.ReadDouble();
            _ = _reader.ReadDouble();
            _ = _reader.ReadDouble();
            _ = _reader.ReadDouble();
            int explodedNodeCount = room.ExplodedNodes.Count();
            int visitedNodeCount = 0;
            foreach (LorsaRa.Modelling.Scene.Nodes.IGeometryNode<LorsaRa.Math.LinearAlgebra.Vector3> item in room.ExplodedNodes)
            {
                if (!(item.Material is LorsaRa.Lighting.Materials.IlluminationMaterial))
                {
                    visitedNodeCount++;
                }
                else
                {
                    visitedNodeCount++;
                }
            }

            // The maintenance fields are read in a fixed order even when they go unused, because
            // the stream must advance past them.
            int lampsChangingInterval = _reader.ReadInt32();
            int luminairesCleaningInterval = _reader.ReadInt32();
            int maintenanceInterval = _reader.ReadInt32();
            double functionalReliability = _reader.ReadDouble();
            double roomMaintenanceFactor = _reader.ReadDouble();
            LorsaRa.Common.Helper.SkipDouble(_reader);
            int maintenanceCalculated = _reader.ReadInt32();
            int lampsChangingType = _reader.ReadInt32();
            int cleanness = _reader.ReadInt32();
            // The flag is always stored. A value of 1 applies the detailed parameters, and any
            // other value applies only the single room maintenance factor.
            room.SetIsMaintenanceCalculated(maintenanceCalculated == 1);
            if (maintenanceCalculated == 1)
            {
                // Lamp changing type 1 leaves the lamp changing interval at its default.
                if (lampsChangingType != 1)
                {
                    room.SetLampsChangingInterval(lampsChangingInterval);
                }

                room.SetLuminairesCleaningInterval(luminairesCleaningInterval);
                room.SetMaintenanceInterval(maintenanceInterval);
                // The file stores reliability as a fraction, for example 0.95, and the room
                // receives it scaled to 95.
                room.SetFunctionalReliability(functionalReliability * 100.0);
                // File codes start at 1 and enum values at 0, so code 2 becomes enum value 1.
                room.SetLampsChangingType((LampsChanging)(byte)(lampsChangingType - 1));
                // Code 5 is folded into code 4 before the shift, so both 4 and 5 become enum value
                // 3.
                if (cleanness == 5)
                {
                    cleanness--;
                }

                room.SetCleanness((Cleanness)(byte)(cleanness - 1));
            }
            else
            {
                room.SetRoomMaintenanceFactor(roomMaintenanceFactor);
            }
        }

        if (_velnoraDocVersion >= 1024)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1026)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        // View settings exist from version 1017. Versions 1017 to 1020 store an Int32 followed by
        // a counted list of blocks, and from 1021 there is a single block.
        if (_velnoraDocVersion >= 1017)
        {
            if (_velnoraDocVersion >= 1021)
            {
                ReadViewSettings();
            }
            else
            {
                LorsaRa.Common.Helper.SkipInt32(_reader);
                count = _reader.ReadInt32();
                for (int j = 0; j <= count - 1; j++)
                {
                    ReadViewSettings();
                }
            }
        }

        // Luminaire groups come first among the child lists. A group that comes back null is not
        // added, but its record has still been fully consumed.
        count = _reader.ReadInt32();
        for (int k = 0; k <= count - 1; k++)
        {
            BuildingDesign.Velnora.LuminaireGroups.ILuminaireGroup luminaireGroup = ReadLuminaireGroup(room, k, project, usableLuminaireSuppliers, usableLampSuppliers);
            if (luminaireGroup != null)
            {
                room.Children.Add(luminaireGroup);
            }
        }

        // Floor grids are read with onWall false, so their grid geometry is set and they become
        // children of the room.
        count = _reader.ReadInt32();
        for (int l = 0; l <= count - 1; l++)
        {
            BuildingDesign.EvaluatedPointsGroups.GridEvaluatedPointsGroupInRoom child = ReadEvaluatePointsGroup(layer, room, observedValueFactories, onWall: false);
            room.Children.Add(child);
        }

        // From version 1016 this list holds lamp state records. Earlier files hold wall grids
        // instead. Both are read only to advance the stream and are never attached to the room.
        if (_velnoraDocVersion >= 1016)
        {
            count = _reader.ReadInt32();
            for (int m = 0; m <= count - 1; m++)
            {
                ReadLampState(layer, room, observedValueFactories);
            }
        }
        else
        {
            count = _reader.ReadInt32();
            for (int n = 0; n <= count - 1; n++)
            {
                ReadEvaluatePointsGroup(layer, room, observedValueFactories, onWall: true);
            }
        }

        // Object records come last. A record whose repeat counts are zero yields null and is
        // skipped.
        count = _reader.ReadInt32();
        for (int objectIndex = 0; objectIndex <= count - 1; objectIndex++)
        {
            LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> sceneNode = ReadGridNodeObjects(xRgb, project);
            if (sceneNode != null)
            {
                sceneNode.SetSemantic("Object");
                room.Children.Add(sceneNode);
            }
        }

        // Trailing string arrays and a vector are read only to advance the stream. From version
        // 1015 a third array precedes the last one.
        string[] array2 = null;
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref array2);
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref array2);
        if (_velnoraDocVersion >= 1015)
        {
            LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref array2);
        }

        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref array2);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        return room;
    }

    /// <summary>
    /// Reads one object record and returns a scene node for it. The node is null when either repeat
    /// count is zero. Every field is consumed before that check so the stream stays aligned for the
    /// next record.
    /// </summary>
    private LorsaRa.Modelling.Scene.Nodes.ISceneNode<LorsaRa.Math.LinearAlgebra.Vector3> ReadGridNodeObjects(byte[] xRgb, BuildingDesign.Project.Project project)
    {
        string text = LorsaRa.Common.Helper.ReadCString(_reader);
        int firstDirectionCount = _reader.ReadInt32();
        int secondDirectionCount = _reader.ReadInt32();
        double reflectance = _reader.ReadDouble();
        double gridPointsSpacing = _reader.ReadDouble();
        _ = _reader.ReadInt32();
        _ = _reader.ReadInt32();
        int disabledFlag = 0;
        if (_velnoraDocVersion >= 1010)
        {
            disabledFlag = _reader.ReadInt32();
        }

        // Versions below 1013 store no colour in the record and use the room-level colour bytes.
        // Later versions read an Int32 of their own.
        byte[] array = ((_velnoraDocVersion < 1013) ? xRgb : BitConverter.GetBytes(_reader.ReadInt32()));
        if (_velnoraDocVersion >= 1019)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        // The vector read from version 1016 is discarded.
        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        }

        double x2 = 0.0;
        double y2 = 0.0;
        double z2 = 0.0;
        // Six vectors are read in order: the origin point, then the length, width and height
        // edges, then the two repeat steps.
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x2, ref y2, ref z2);
        double x3 = 0.0;
        double y3 = 0.0;
        double z3 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x3, ref y3, ref z3);
        double x4 = 0.0;
        double y4 = 0.0;
        double z4 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x4, ref y4, ref z4);
        double x5 = 0.0;
        double y5 = 0.0;
        double z5 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x5, ref y5, ref z5);
        double x6 = 0.0;
        double y6 = 0.0;
        double z6 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x6, ref y6, ref z6);
        double x7 = 0.0;
        double y7 = 0.0;
        double z7 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x7, ref y7, ref z7);
        // If either repeat count is zero there is nothing to create, and this happens only after
        // all fields have been read.
        if (firstDirectionCount == 0 || secondDirectionCount == 0)
        {
            return null;
        }
#nullable disable
        // File coordinates (x, y, z) map to scene (x, z, -y), so the file's z axis becomes the
        // scene's second axis. For example, (1, 2, 3) becomes (1, 3, -2).
        Vector3 vector = new Vector3(x3, z3, 0.0 - y3);
        Vector3 vector2 = new Vector3(x4, z4, 0.0 - y4);
        Vector3 vector3 = new Vector3(x5, z5, 0.0 - y5);
        Vector3 point = new Vector3(x2, z2, 0.0 - y2);
        Vector3 vector4 = new Vector3(x6, z6, 0.0 - y6);
        Vector3 r = new Vector3(x7, z7, 0.0 - y7);
        ISceneNode<Vector3> parentNode = CreateObjectsNode(project, point, vector, vector2, vector3, vector4, r, firstDirectionCount, secondDirectionCount, text, array, reflectance, gridPointsSpacing);
        // A flag value of 1 disables the whole object node or group.
        if (disabledFlag == 1)
        {
            parentNode.IsEnabled = false;
        }

        return parentNode;
    }

    /// <summary>
    /// Consumes one lamp state record: a discarded name, then a counted list of evaluated-point
    /// groups. The groups are read with the default onWall true and are returned to no one.
    /// </summary>
    private void ReadLampState(LorsaRa.Modelling.Scene.ISceneNodeLayer evaluatedPointsLayer, BuildingDesign.Room.Room room, IEnumerable<IFactory<IEvaluatedPointValue>> observedValueFactories)
    {
        LorsaRa.Common.Helper.ReadCString(_reader);
        int groupCount = _reader.ReadInt32();
        for (long groupIndex = 0L; groupIndex <= groupCount - 1; groupIndex++)
        {
            ReadEvaluatePointsGroup(evaluatedPointsLayer, room, observedValueFactories);
        }
    }

    /// <summary>
    /// Reads one evaluated-point group record. The group starts as normal illumination on the
    /// room's first floor node, and a stored code can switch its observed value. Only grids read
    /// with onWall false get their grid layout from the stored vectors. Individual point records
    /// are consumed but not used.
    /// </summary>
    private BuildingDesign.EvaluatedPointsGroups.GridEvaluatedPointsGroupInRoom ReadEvaluatePointsGroup(LorsaRa.Modelling.Scene.ISceneNodeLayer sceneNodeLayer, BuildingDesign.Room.Room room, IEnumerable<IFactory<IEvaluatedPointValue>> observedValueFactories, bool onWall = true)
    {
        int pointCount = 0;
        // Normal illumination is the default observed value, and it is kept unless a recognised
        // code is found below.
        BuildingDesign.EvaluatedPointsGroups.GridEvaluatedPointsGroupInRoom gridEvaluatedPointsGroup = BuildingDesign.EvaluatedPointsGroups.GridEvaluatedPointsGroupInRoom.CreateInitialized(BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.IlluminationNormal.CreateInitialized(), sceneNodeLayer, false);
        // Both floor and wall grids point at the room's first floor node.
        gridEvaluatedPointsGroup.SurfaceNode = room.GetFirstFloorNode();
        gridEvaluatedPointsGroup.Name = LorsaRa.Common.Helper.ReadCString(_reader);
        int pointsXCount = _reader.ReadInt32();
        int pointsYCount = _reader.ReadInt32();
        LorsaRa.Common.Helper.SkipDouble(_reader);
        int safetyCoe = _reader.ReadInt32();
        // An Int32 equal to 1 disables the group.
        if (_reader.ReadInt32() == 1)
        {
            gridEvaluatedPointsGroup.IsEnabled = false;
        }

        LorsaRa.Common.Helper.SkipInt32(_reader);
        if (_velnoraDocVersion >= 1012)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1013)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1018)
        {
            LorsaRa.Common.Helper.ReadCString(_reader);
        }

        if (_velnoraDocVersion >= 1019)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        // Stays 0 for versions below 1007, so the default observed value is kept for those files.
        int justify = 0;
        if (_velnoraDocVersion >= 1007)
        {
            justify = _reader.ReadInt32();
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        // Codes 95, 96, 89, 161 and 160 select cylindric, spheric, UGR, GR and camera illumination
        // respectively. Any other code keeps normal illumination.
        if (justify == 95)
        {
            gridEvaluatedPointsGroup.ObservedValue = IlluminationCylindric.CreateInitialized();
        }
        else if (justify == 96)
        {
            gridEvaluatedPointsGroup.ObservedValue = IlluminationSpheric.CreateInitialized();
        }
        else if (justify == 89)
        {
            gridEvaluatedPointsGroup.ObservedValue = BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.UGR.CreateInitialized();
        }
        else if (justify == 161)
        {
            gridEvaluatedPointsGroup.ObservedValue = GR.CreateInitialized();
        }
        else if (justify == 160)
        {
            gridEvaluatedPointsGroup.ObservedValue = BuildingDesign.Velnora.EvaluatedPoints.ObservedValues.IlluminationCamera.CreateInitialized();
        }

        if (_velnoraDocVersion >= 1010)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1014)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1022)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1015)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1026)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1021)
        {
            ReadViewSettings();
        }

        // The point count is followed by that many point records. Each one is consumed and its
        // result ignored.
        pointCount = _reader.ReadInt32();
        double x2 = 0.0;
        double y2 = 0.0;
        double z2 = 0.0;
        double x3 = 0.0;
        double y3 = 0.0;
        double z3 = 0.0;
        double x4 = 0.0;
        double y4 = 0.0;
        double z4 = 0.0;
        for (long pointIndex = 0L; pointIndex <= pointCount - 1; pointIndex++)
        {
            ReadEvaluatePoint();
        }

        // After the points come five vectors, plus a sixth from version 1007. The first goes to
        // x4, the second to x2 and the third to x3, and the rest are discarded.
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x4, ref y4, ref z4);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x2, ref y2, ref z2);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x3, ref y3, ref z3);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        if (_velnoraDocVersion >= 1007)
        {
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        }

        // For floor grids, the grid receives the safety value, both point counts, x and y of the
        // second vector, y and z of the third, and all of the first vector.
        if (!onWall)
        {
            gridEvaluatedPointsGroup.SetGridNodePointsGroup(room, safetyCoe, pointsXCount, pointsYCount, x2, y2, y3, z3, x4, y4, z4);
        }

        return gridEvaluatedPointsGroup;
    }

    /// <summary>
    /// Consumes one point record whose width depends on the version. From 1015 it ends with three
    /// count-prefixed lists of doubles. It always returns null, and its callers ignore the result.
    /// </summary>
    private EvaluatedPoint ReadEvaluatePoint()
    {
        int valueCount = 0;
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        if (_velnoraDocVersion >= 1007)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        if (_velnoraDocVersion >= 1009)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1010)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1013)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1014)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1022)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1015)
        {
            // Each list is prefixed by its length. A zero or negative length skips no doubles.
            valueCount = _reader.ReadInt32();
            for (int i = 0; i <= valueCount - 1; i++)
            {
                LorsaRa.Common.Helper.SkipDouble(_reader);
            }

            valueCount = _reader.ReadInt32();
            for (int j = 0; j <= valueCount - 1; j++)
            {
                LorsaRa.Common.Helper.SkipDouble(_reader);
            }

            valueCount = _reader.ReadInt32();
            for (int k = 0; k <= valueCount - 1; k++)
            {
                LorsaRa.Common.Helper.SkipDouble(_reader);
            }
        }
#nullable disable
        return null;
    }

    /// <summary>
    /// Reads one luminaire group record. The four catalogue ids are resolved to a luminaire, lamp
    /// and luminous characteristic, with a placeholder used if any of them is missing. The
    /// placements are read into a custom group, and the group becomes a regular grid group when no
    /// main luminaires exist and both step vectors are horizontal.
    /// </summary>
    private BuildingDesign.Velnora.LuminaireGroups.ILuminaireGroup ReadLuminaireGroup(BuildingDesign.Room.Room room, int item, BuildingDesign.Project.Project project, System.Collections.Generic.List<LorsaRa.Data.Company> usableLuminaireProducers, System.Collections.Generic.List<LorsaRa.Data.Company> usableLampProducers)
    {
        int lampCount = 0;
        string text = LorsaRa.Common.Helper.ReadCString(_reader);
        int luminaireId = _reader.ReadInt32();
        int luminaireProducerId = _reader.ReadInt32();
        int lampId = _reader.ReadInt32();
        int lampProducerId = _reader.ReadInt32();
        Luminaire luminaire = null;
        LorsaRa.Products.Electrical.Lamp lamp = null;
        LuminousCharacteristic luminousCharacteristic = null;
        // All four ids must be positive. Otherwise no lookup is made and the group falls through
        // to the placeholder.
        if (luminaireId > 0 && luminaireProducerId > 0 && lampId > 0 && lampProducerId > 0)
        {
            using (CompressedXmlDataSource compressedXmlDataSource = Helper.OpenLuminairesDataSource(luminaireProducerId))
            {
                // A producer with no luminaire data source leaves everything unresolved.
                if (compressedXmlDataSource != null)
                {
                    if (!_luminaireCache.TryGetValue(luminaireProducerId, out var value))
                    {
                        value = compressedXmlDataSource.Query<Luminaire>();
                        _luminaireCache[luminaireProducerId] = value;
                    }
                    // Catalogue items are matched on the id stored in the file, not on their own
                    // keys.
                    luminaire = value.FirstOrDefault((Luminaire s) => Helper.VelnoraId(s) == luminaireId);
                    if (luminaire != null)
                    {
                        // Producer is taken from the usable supplier list, and it is null if no
                        // supplier matches the id.
                        luminaire.Producer = usableLuminaireProducers.FirstOrDefault((LorsaRa.Data.Company p) => Helper.VelnoraId(p) == luminaireProducerId);
                        // The lamp source is opened only after the luminaire is found, so a
                        // missing luminaire never touches the lamp cache.
                        using (CompressedXmlDataSource compressedXmlDataSource2 = Helper.OpenLampsDataSource(lampProducerId))
                        {
                            if (!_lampCache.TryGetValue(lampProducerId, out var value2))
                            {
                                value2 = compressedXmlDataSource2.Query<LorsaRa.Products.Electrical.Lamp>();
                                _lampCache[lampProducerId] = value2;
                            }
                                lamp = value2.FirstOrDefault((LorsaRa.Products.Electrical.Lamp s) => Helper.VelnoraId(s) == lampId);
                                if (lamp != null)
                            {
                                lamp.Producer = usableLampProducers.FirstOrDefault((LorsaRa.Data.Company p) => Helper.VelnoraId(p) == lampProducerId);
                            }
                        }

                        // The characteristic is looked up only when a lamp was found. The lookup
                        // uses the luminaire producer's source and matches the luminaire id.
                        if (lamp != null)
                        {
                            using CompressedXmlDataSource compressedXmlDataSource3 = Helper.OpenCharacteristicsDataSource(luminaireProducerId);
                            if (!_characteristicCache.TryGetValue(luminaireProducerId, out var value3))
                            {
                                value3 = compressedXmlDataSource3.Query<LuminousCharacteristicData>();
                                _characteristicCache[luminaireProducerId] = value3;
                            }
                            LuminousCharacteristicData luminousCharacteristicData = value3.FirstOrDefault((LuminousCharacteristicData ch) => ch.VelnoraId == luminaireId);
                            if (luminousCharacteristicData != null)
                            {
                                luminousCharacteristic = luminousCharacteristicData.LuminousCharacteristic;
                            }
                        }
                    }
                }
            }
        }

        // If any of the three parts is missing, the group is counted and a placeholder luminaire
        // is made from the group's index within the room.
        if (TypeHelper.IsNull(luminaire) || TypeHelper.IsNull(lamp) || TypeHelper.IsNull(luminousCharacteristic))
        {
            _notFoundLuminairesCount++;
            luminaire = Helper.CreateInvalidLuminaire(item, project);
        }
        else
        {
            // The lamp count property has parts separated by ';', and only the first is used. For
            // "2;4" the luminaire gets 2 lamps. If the property is absent the count stays 1, and
            // if the first part does not parse, TryParse sets it to 0.
            string text2 = luminaire[LorsaRa.Products.Electrical.Helper.LuminaireLampsCountProperty] as string;
            string[] array = ((text2 != null) ? text2.Split(';') : null);
            int itemValue = 1;
            if (!LorsaRa.Common.Collections.Helper.IsNullOrEmpty(array))
            {
                _ = int.TryParse(array[0],out itemValue);
            }

            // Any catalogue lamp list is replaced with a single entry pairing the found lamp with
            // the parsed count.
            luminaire.Lamps = new LorsaRa.Common.Collections.NotifyChangeList<LorsaRa.Common.ItemQuantityWritable<LorsaRa.Products.Electrical.Lamp,int>>(new[] { new LorsaRa.Common.ItemQuantityWritable<LorsaRa.Products.Electrical.Lamp, int>(lamp, itemValue) });
            luminaire.LuminousCharacteristic = luminousCharacteristic;
        }

        if (_velnoraDocVersion >= 1002)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1004)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1006)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        _ = _reader.ReadDouble();
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        // Any nonzero Int32 counts as true for both flags.
        bool rotateByYAxis = _reader.ReadInt32() != 0;
        bool isMainLuminairesExists = _reader.ReadInt32() != 0;
        LorsaRa.Common.Helper.SkipInt32(_reader);
        int disabledFlag = _reader.ReadInt32();
        int numX = _reader.ReadInt32();
        int numY = _reader.ReadInt32();
        // Three angles in degrees, converted with DegreeToRadian when the grid rotation is built.
        double angleAboutE1 = _reader.ReadDouble();
        double angleAboutE2 = _reader.ReadDouble();
        double secondAngleAboutE2 = _reader.ReadDouble();
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        // Ten fixed triples of double, double and Int32, arranged as two by five, all skipped.
        for (int i = 0; i <= 1; i++)
        {
            for (int j = 0; j <= 4; j++)
            {
                LorsaRa.Common.Helper.SkipDouble(_reader);
                LorsaRa.Common.Helper.SkipDouble(_reader);
                LorsaRa.Common.Helper.SkipInt32(_reader);
            }
        }

        // The group starts as a custom group so individual lamp placements can be attached. Its
        // Luminaire is set before the lamps are read, because ReadOneLamp clones the group's
        // Template for each placement.
        BuildingDesign.Velnora.LuminaireGroups.ILuminaireGroup luminaireGroup = new BuildingDesign.Velnora.LuminaireGroups.CustomLuminaireGroup(text, project.GetLayer(Helper.LuminaireLayerId));
        luminaireGroup.Luminaire = luminaire;
        if (disabledFlag == 1)
        {
            luminaireGroup.IsEnabled = false;
        }

        // Each placement record is always consumed, and it is attached only when ReadOneLamp
        // returns a node.
        lampCount = _reader.ReadInt32();
        for (long lampIndex = 0L; lampIndex <= lampCount - 1; lampIndex++)
        {
            ISceneNode<Vector3> sceneNode = ReadOneLamp(luminaireGroup);
            if (sceneNode != null && luminaireGroup is BuildingDesign.Velnora.LuminaireGroups.CustomLuminaireGroup customLuminaireGroup)
            {
                customLuminaireGroup.Children.Add(sceneNode);
            }
        }

        if (_velnoraDocVersion >= 1011)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
        }

        if (_velnoraDocVersion >= 1013)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        if (_velnoraDocVersion >= 1026)
        {
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        // These vectors share x, y and z and are read only to advance the stream.
        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        }

        if (_velnoraDocVersion >= 1001)
        {
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
            LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        }

        double x2 = 0.0;
        double y2 = 0.0;
        double z2 = 0.0;
        // The first vector gives the grid offsets and mounting height, and the next two are the
        // grid step vectors.
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x2, ref y2, ref z2);
        double x3 = 0.0;
        double y3 = 0.0;
        double z3 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x3, ref y3, ref z3);
        double x4 = 0.0;
        double y4 = 0.0;
        double z4 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x4, ref y4, ref z4);
        // The null return comes only after the whole record has been read, so the next group still
        // starts at the right position.
        if (luminaire == null)
        {
            return null;
        }

        // With no main luminaires and both step vectors within 0.0001 of zero in z, the custom
        // group and its placements are dropped. A new grid group takes over the name, luminaire
        // and disabled state.
        if (!isMainLuminairesExists && Math.Abs(z3) <= 0.0001 && Math.Abs(z4) <= 0.0001)
        {
            luminaireGroup = BuildingDesign.Velnora.LuminaireGroups.GridLuminaireGroupInRoom.CreateInitialized(project.GetLayer(Helper.LuminaireLayerId));
            luminaireGroup.Name = text;
            luminaireGroup.Luminaire = luminaire;
            if (disabledFlag == 1)
            {
                luminaireGroup.IsEnabled = false;
            }

            (luminaireGroup as BuildingDesign.Velnora.LuminaireGroups.GridLuminaireGroupInRoom).SurfaceNode = room.GetFirstFloorNode();
            BuildingDesign.Velnora.LuminaireGroups.GridLuminaireGroupInRoom gridLuminaireGroupInRoom = luminaireGroup as BuildingDesign.Velnora.LuminaireGroups.GridLuminaireGroupInRoom;
            gridLuminaireGroupInRoom.WidthCount = numX;
            gridLuminaireGroupInRoom.DepthCount = numY;
            // The step vectors may come in either order. For example, with x3 = 0, y4 = 0, x4 =
            // 1.5 and y3 = 2.0, the else branch gives a width step of 1.5 and a depth step of 2.0.
            if (x3 > 0.0 || y4 > 0.0)
            {
                gridLuminaireGroupInRoom.WidthStep = Math.Abs(x3);
                gridLuminaireGroupInRoom.DepthStep = Math.Abs(y4);
            }
            else
            {
                gridLuminaireGroupInRoom.WidthStep = Math.Abs(x4);
                gridLuminaireGroupInRoom.DepthStep = Math.Abs(y3);
            }

            // Offsets and height come straight from the file components, without the (x, z, -y)
            // axis mapping used for scene vectors.
            gridLuminaireGroupInRoom.LeftPadding = x2;
            gridLuminaireGroupInRoom.FrontPadding = y2;
            gridLuminaireGroupInRoom.Height = z2;
            gridLuminaireGroupInRoom.SetRequiredIlluminance(0.0);
            // With Y-axis rotation, three rotations are appended in order: E2 by angleAboutE2
            // minus 90, E1 by angleAboutE1, then E2 by secondAngleAboutE2 minus 90. An
            // angleAboutE2 of 90 makes the first rotation zero.
            if (rotateByYAxis)
            {
                MatrixD3 matrixD = MatrixD3.Rotation(Vector3.E2, AngleHelper.DegreeToRadian(angleAboutE2 - 90.0));
                MatrixD3 target = MatrixD3.Rotation(Vector3.E1, AngleHelper.DegreeToRadian(angleAboutE1));
                MatrixD3 source = MatrixD3.Rotation(Vector3.E2, AngleHelper.DegreeToRadian(secondAngleAboutE2 - 90.0));
                matrixD.Append(target);
                matrixD.Append(source);
                gridLuminaireGroupInRoom.ItemRotation = matrixD;
            }
            else
            {
                // Otherwise only one rotation about E2 is used. A second angle of 0 gives a 90
                // degree rotation.
                gridLuminaireGroupInRoom.ItemRotation = MatrixD3.Rotation(Vector3.E2, AngleHelper.DegreeToRadian(secondAngleAboutE2 + 90.0));
            }
        }

        return luminaireGroup;
    }

    /// <summary>
    /// Reads one placement record: a disabled flag, from version 1016 a double array, then
    /// position, aim direction and a second direction. It returns a transformed clone of the
    /// group's template. It returns null when the group is not custom or has no template, and in
    /// that case the record has still been consumed.
    /// </summary>
    private ISceneNode<Vector3> ReadOneLamp(BuildingDesign.Velnora.LuminaireGroups.ILuminaireGroup luminaireGroup)
    {
        double[] arr = null;
        int disabledFlag = _reader.ReadInt32();
        if (_velnoraDocVersion >= 1016)
        {
            LorsaRa.Common.Helper.DeserializeDoubleArray(_reader, ref arr);
        }

        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        double x2 = 0.0;
        double y2 = 0.0;
        double z2 = 0.0;
        double x3 = 0.0;
        double y3 = 0.0;
        double z3 = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x2, ref y2, ref z2);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x3, ref y3, ref z3);
        if (!(luminaireGroup is BuildingDesign.Velnora.LuminaireGroups.CustomLuminaireGroup customLuminaireGroup))
        {
            return null;
        }

        if (customLuminaireGroup.Template == null)
        {
            return null;
        }
#nullable disable
        ISceneNode<Vector3> sceneNode = customLuminaireGroup.Template.Clone() as ISceneNode<Vector3>;
        // The name is the resource text plus the child count plus 1, so with two placements
        // already added the new one is numbered 3.
        sceneNode.Name = LorsaRa.Products.Electrical.Properties.Resources.Luminaire + " " + ((customLuminaireGroup.Children).Count + 1);
        if (disabledFlag == 1)
        {
            sceneNode.IsEnabled = false;
        }

        // The aim direction is mapped to scene axes and normalised, and the first rotation turns
        // the template's negative E2 axis onto it.
        Vector3 vector =(new Vector3(x2, z2, 0.0 - y2).Normalized);
        MatrixD3 matrixD = MatrixD3.Rotation(Vector3.E2Negated, vector, Vector3.Zero);
        Vector3 vector2 = Vector3.Zero;
        // For an aim with a vertical part, crossing it with its vertical mirror gives a horizontal
        // axis perpendicular to its horizontal projection. For (a, b, c) the result is (2bc, 0,
        // -2ab). A straight vertical aim yields zero, and no correction is appended.
        if (System.Math.Abs(vector.X2) > 0.0001)
        {
            Vector3 vector3 = vector;
            vector3.X2 = -vector3.X2;
            vector2 = vector.CrossProduct(vector3);
            if (vector2 != Vector3.Zero)
            {
                Vector3 eX = Vector3.E1;
                eX = matrixD.TransformVector(Vector3.E1);
                matrixD.Append(MatrixD3.Rotation(eX, vector2, Vector3.Zero));
            }
        }
        else
        {
            // For a horizontal aim (a, 0, c), E2 crossed with it gives the horizontal
            // perpendicular (c, 0, -a).
            Vector3 vector3 = Vector3.E2;
            vector2 = vector3.CrossProduct(vector);
        }

        Vector3 vector4 = new Vector3(x3, z3, 0.0 - y3).Normalized;
        // With no perpendicular axis, the roll is taken from E3 onto the second direction.
        // Otherwise it goes from the perpendicular onto the second direction crossed with the aim.
        // A rotation that comes out NaN, for example from zero-length input, is left out.
        if (vector2 == Vector3.Zero)
        {
            MatrixD3 matrixD2 = MatrixD3.Rotation(Vector3.E3, vector4, Vector3.Zero);
            if (!matrixD2.IsNaN)
            {
                matrixD.Append(matrixD2);
            }
        }
        else
        {
            MatrixD3 matrixD3 = MatrixD3.Rotation(vector2, vector4.CrossProduct(vector), Vector3.Zero);
            if (!matrixD3.IsNaN)
            {
                matrixD.Append(matrixD3);
            }
        }

        // The rotation is applied before the translation so the clone turns about the origin and
        // then moves to the position mapped as (x, z, -y).
        sceneNode.Transform(matrixD);
        sceneNode.Transform(MatrixD3.Translation(x, z, 0.0 - y));
        return sceneNode;
    }

    /// <summary>
    /// Consumes one view settings block. Versions from 1021 carry extra fields, and 1023 adds one
    /// more Int32. Nothing is kept.
    /// </summary>
    private void ReadViewSettings()
    {
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        if (_velnoraDocVersion >= 1021)
        {
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            if (_velnoraDocVersion >= 1023)
            {
                LorsaRa.Common.Helper.SkipInt32(_reader);
            }

            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipInt32(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
            LorsaRa.Common.Helper.SkipDouble(_reader);
        }

        double x = 0.0;
        double y = 0.0;
        double z = 0.0;
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        LorsaRa.Common.Helper.Deserialize3DVector(_reader, ref x, ref y, ref z);
        string[] arr = null;
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref arr);
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref arr);
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref arr);
        LorsaRa.Common.Helper.DeserializeStringArray(_reader, ref arr);
    }

    /// <summary>
    /// Consumes one catalogue entry of six strings, four Int32 values and one double. Nothing is
    /// kept.
    /// </summary>
    private void ReadImportLuminaireLamp()
    {
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.ReadCString(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipInt32(_reader);
        LorsaRa.Common.Helper.SkipDouble(_reader);
    }

    /// <summary>
    /// Builds the geometry for an object record and places it. Edges that lie exactly on the axes
    /// produce a corner-origin cuboid, and any other edges produce an extruded parallelogram. The
    /// material takes the given reflectance. A count of 1 by 1 returns the single node at point,
    /// and larger counts return a group of clones stepped by r1 and r2.
    /// </summary>
    private static ISceneNode<Vector3> CreateObjectsNode(BuildingDesign.Project.Project project, Vector3 point, Vector3 length, Vector3 width, Vector3 height, Vector3 r1, Vector3 r2, int n1, int n2, string text, byte[] rgb, double reflectance, double transparency)
    {
        IGeometryNode<Vector3> geometryNode = null;
        // Exact zero comparisons: the length must lie purely along X1, height along X2 and width
        // along X3.
        if (length.X2 == 0.0 && length.X3 == 0.0 && width.X1 == 0.0 && width.X2 == 0.0 && height.X1 == 0.0 && height.X3 == 0.0)
        {
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Cuboid cuboid = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Cuboid(System.Math.Abs(length.X1), System.Math.Abs(height.X2), System.Math.Abs(width.X3));
            cuboid.OriginLocation = OriginLocation3D.Corner;
            geometryNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(cuboid, BuildingDesign.Project.Helper.CreateGeneralObjectIlluminationMaterial());
            Vector3 offset = Vector3.Zero;
            // The cuboid uses absolute sizes, so negative edges are restored by shifting. A length
            // of (-2, 0, 0) gives a box 2 long moved by -2 along X1. Height is shifted when
            // negative, and width is shifted when its X3 part is positive.
            if (length.X1 < 0.0)
            {
                offset.X1 = length.X1;
            }

            if (height.X2 < 0.0)
            {
                offset.X2 = height.X2;
            }

            if (width.X3 > 0.0)
            {
                offset.X3 = width.X3;
            }

            if (!offset.IsZero)
            {
                geometryNode.Transform(MatrixD3.Translation(offset));
            }
        }
        else
        {
            // The parallelogram's corners are 0, L, L + W and W, walked in that order.
            Vector3[] corners = new Vector3[4];
            corners[0] = Vector3.Zero;
            corners[1] = corners[0] + length;
            corners[2] = corners[1] + width;
            corners[3] = corners[2] - length;
            LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon polygon = new LorsaRa.Math.LinearAlgebra.Geometry.D3.Polygon(corners);
            Vector3 planeNormal = polygon.PlaneNormal;
            // The extrusion uses only the height's length, so the polygon is flipped when its
            // normal points against height. This makes the extrusion follow the height direction.
            if (height.DotProduct(planeNormal) < 0.0)
            {
                polygon.Flip();
            }

            geometryNode = LorsaRa.Modelling.Scene.Nodes.Helper.Node3D(new LorsaRa.Math.LinearAlgebra.Geometry.D3.ExtrudedGeometryVector(polygon, height.Norm, false), BuildingDesign.Project.Helper.CreateGeneralObjectIlluminationMaterial());
            geometryNode.Transformation = null;
        }

        if (geometryNode.Material is LorsaRa.Lighting.Materials.IlluminationMaterial illuminationMaterial)
        {
            // Reflectance is replaced, and the opacity is taken from the existing fill.
            geometryNode.Material = new LorsaRa.Lighting.Materials.IlluminationMaterial(illuminationMaterial.Mode, illuminationMaterial.Color, illuminationMaterial.MeshParameters, reflectance, illuminationMaterial.Fill.Opacity, illuminationMaterial.Wire);
        }

        geometryNode.Name = text;
        geometryNode.Layer = project.GetLayer(BuildingDesign.Project.Project.GeneralObjectsLayerId);
        // A single copy is placed at point and returned directly, with no group around it.
        if (n1 == 1 && n2 == 1)
        {
            geometryNode.Transform(MatrixD3.Translation(point));
            geometryNode.SetSemantic("Object");
            return geometryNode;
        }

        // The group holds n1 times n2 clones, and the node built above serves only as the
        // template. With n1 = 2 and n2 = 3 there are six clones, and clone (1, 2) sits at point +
        // r1 + 2·r2.
        GroupNode groupNode = new GroupNode();
        groupNode.Name = text;
        for (int i = 0; i <= n1 - 1; i++)
        {
            for (int j = 0; j <= n2 - 1; j++)
            {
                ISceneNode<Vector3> copy = geometryNode.Clone() as ISceneNode<Vector3>;
                copy.Transform(MatrixD3.Translation(point));
                copy.Transform(MatrixD3.Translation(i * r1));
                copy.Transform(MatrixD3.Translation(j * r2));
                copy.SetSemantic("Object");
                groupNode.Children.Add(copy);
            }
        }

        return groupNode;
    }
}
