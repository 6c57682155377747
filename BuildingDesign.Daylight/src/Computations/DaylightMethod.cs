/*
 * Prepares and finishes the daylight light computation for a room by filling a Radiosity object
 * with daylight sources. Preparation sets the sky characteristic and three pollution factors on
 * the radiosity. It then adds one OpeningSide per polygon of every room opening, each linked to
 * the radiosity of the room or area on the other side. It also adds one LuminescentGeometry per
 * enabled solar tube surface. After processing, each opening's pollution factor is written back
 * onto its scene node, and ClearComputedValues removes those stored values again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Lighting;
using LorsaRa.Lighting.Radiosity;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.Channels;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Materials;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Computations;
using BuildingDesign.Daylight.SolarTubes;
using BuildingDesign.Opening;
using BuildingDesign.Project;
using BuildingDesign.Room;
using LorsaRa.Products.Electrical;
using Vector3F = LorsaRa.Math.LinearAlgebra.Vector3F;
using ProjectHelper = BuildingDesign.Project.Helper;
using ComputationsHelper = BuildingDesign.Computations.Helper;
using OpeningHelper = BuildingDesign.Opening.Helper;
using CollectionsHelper = LorsaRa.Common.Collections.Helper;
using LinearAlgebraHelper = LorsaRa.Math.LinearAlgebra.Helper;
using GeometryHelper = LorsaRa.Math.LinearAlgebra.Geometry.D3.Helper;
using LuminescentElement = LorsaRa.Lighting.Radiosity.Helper.LuminescentElement;

namespace BuildingDesign.Daylight.Computations
{
    /// <summary>
    /// Daylight variant of the light computation method: it supplies extra prepare and process
    /// steps and static helpers for glass characteristics and reduction factors, and it shares one
    /// mesh parameter object across all instances.
    /// </summary>
    public abstract class DaylightMethod : LightComputationMethod
    {
        #region Constructors

        /// <summary>
        /// Builds the shared mesh parameters once per type: uniform curve and surface meshers with
        /// argument 2, and a position-only channel declaration used for both channel arguments.
        /// They are used to turn opening glass meshes and generated illumination geometries into
        /// polygon meshes.
        /// </summary>
        static DaylightMethod()
        {
            ChannelSetDeclaration<Vector3> ncv = new ChannelSetDeclaration<Vector3>( CommonChannelsD3.Position );
            _openingMeshParameters = new SurfaceMeshParameters<Vector3>(
                new UniformParametricCurveMesher( 2 ), new UniformParametricSurfaceMesher( 2 ), ncv, ncv, 100 );
        }

        #endregion

        #region ComputationMethod implementation

        public override ComputationType ComputationType
        {
            get
            {
                return ComputationType.Daylight;
            }
        }

        /// <summary>
        /// Requires both the base checks and that the root is a room or an area; any other node
        /// type is rejected even if the base accepts it.
        /// </summary>
        public override bool CanCompute( ISceneNode<Vector3> root )
        {
            return base.CanCompute( root ) && ProjectHelper.IsRoomOrArea( root );
        }

        /// <summary>
        /// Besides the base cleanup, removes the stored opening pollution factor from every
        /// "Opening" and "SolarTube" semantic node under the given node and from all of their
        /// descendants. These are the values written by SetOpeningNodePolutions and
        /// AddSolarTubeLuminescents.
        /// </summary>
        public override void ClearComputedValues( ProjectViewModel projectViewModel, ISceneNode<Vector3> node, ISceneNode<Vector3> oldParent )
        {
            base.ClearComputedValues( projectViewModel, node, oldParent );

            foreach ( ISceneNode<Vector3> openingSemantic in ProjectHelper.FindSemanticPath( node, "Opening", false ) )
            {
                openingSemantic.DP.ClearValueFast( Helper.OpeningPolutionFactorProperty );
                foreach ( ISceneNode<Vector3> child in CollectionsHelper.AllChildren( openingSemantic ) )
                    child.DP.ClearValueFast( Helper.OpeningPolutionFactorProperty );
            }

            foreach ( ISceneNode<Vector3> openingSemantic in ProjectHelper.FindSemanticPath( node, "SolarTube", false ) )
            {
                openingSemantic.DP.ClearValueFast( Helper.OpeningPolutionFactorProperty );
                foreach ( ISceneNode<Vector3> child in CollectionsHelper.AllChildren( openingSemantic ) )
                    child.DP.ClearValueFast( Helper.OpeningPolutionFactorProperty );
            }
        }

        /// <summary>
        /// A radiosity is usable only when it exists and has daylight computation switched on; a
        /// null radiosity yields false rather than an exception.
        /// </summary>
        public override bool IsRadiosityUsable( Radiosity radiosity )
        {
            return radiosity != null && radiosity.ComputeDaylight;
        }

        #endregion

        #region Public members

        /// <summary>
        /// Picks the transmission curve from glass type and pane count. A count of zero or less
        /// always gives the empty window, whatever the type. Pure glass gives the simple window for
        /// one pane and the double window for two or more. Wire glass always gives the double
        /// window, and Empty gives the empty window. Any other enum value throws.
        /// </summary>
        public static Func<float, float> GetGlassCharacteristic( GlassType glassType, int glassCount )
        {
            if ( glassCount <= 0 )
                return WindowCharacteristic.EmptyWindow;

            switch ( glassType )
            {
                case GlassType.Pure:
                    if ( glassCount > 1 )
                        return WindowCharacteristic.DoubleWindow;
                    else
                        return WindowCharacteristic.SimpleWindow;

                case GlassType.Wire:
                    return WindowCharacteristic.DoubleWindow;

                case GlassType.Empty:
                    return WindowCharacteristic.EmptyWindow;

                default:
                    throw new InvalidOperationException( string.Format( "Unknown glass type: {0}.", glassType ) );
            }
        }

        /// <summary>
        /// Reflectance is what the glass does not let through, scaled by 0.95; for example, a
        /// reduction factor of 0.8 gives (1 - 0.8) * 0.95 = 0.19.
        /// </summary>
        public static double ComputeGlassReflectance( double glassReductionFactor )
        {
            return ( 1 - glassReductionFactor ) * 0.95;
        }

        #endregion

        #region LightComputationMethod implementation

        /// <summary>
        /// Appends the three daylight prepare steps after the base steps: adding openings, adding
        /// solar tube luminescent geometries and setting the radiosity's sky and pollution values.
        /// </summary>
        protected override IEnumerable<ComputationStep> CreatePrepareSteps()
        {
            return base.CreatePrepareSteps().Concat( new[]
                                                      {
                                                          new ComputationStep( "Daylight:AddOpenings", 10, false, AddOpenings ),
                                                          new ComputationStep( "Daylight:AddSolarTubeLuminescentGeometries", 11, true, AddSolarTubes ),
                                                          new ComputationStep( "Daylight:SetRadiosityValues", 1, false, SetRadiosityValues ),
                                                      } );
        }

        /// <summary>
        /// Adds one process step after the base ones, which copies each computed opening pollution
        /// factor back onto its opening node.
        /// </summary>
        protected override IEnumerable<ComputationStep> CreateProcessSteps()
        {
            return base.CreateProcessSteps().Concat( new[]
                                                      {
                                                          new ComputationStep( "Wdls:SetOpeningNodePolutions", 20, true, SetOpeningNodePolutions )
                                                      } );
        }

        #endregion

        #region Private members

        /// <summary>
        /// Selects the sky characteristic from the node's sky type and ORs in the Daylight flag, so
        /// computation flags already set stay on. It then copies the node's horizontal, vertical
        /// and slant pollution factors onto the radiosity; AddOpeningSides reads these three values
        /// from both this radiosity and the outer one.
        /// </summary>
        private static void SetRadiosityValues( ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator )
        {
            SkyType skyType = node.Value( Helper.SkyTypeProperty );
            // Only the uniformly snowy type changes the characteristic from the overcast one.
            if ( skyType == SkyType.UniformlyOvercast )
                radiosity.SkyCharacteristic = Sky.OvecastSky;
            else if ( skyType == SkyType.UniformlySnowy )
                radiosity.SkyCharacteristic = Sky.SnowySky;
            else
                radiosity.SkyCharacteristic = Sky.OvecastSky;
            radiosity.ComputationType |= Radiosity.ComputationTypeEnum.Daylight;

            radiosity.HorizontalPolutionFactor = (float)OpeningsPolution.HorizontalPolutionFactor( node );
            radiosity.VerticalPolutionFactor = (float)OpeningsPolution.VerticalPolutionFactor( node );
            radiosity.SlantPolutionFactor = (float)OpeningsPolution.SlantPolutionFactor( node );
        }

        /// <summary>
        /// Runs after processing and stores each OpeningSide's pollution factor on the node it came
        /// from. An opening node split into several polygons is written once per polygon.
        /// </summary>
        private static void SetOpeningNodePolutions( ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator )
        {
            foreach ( OpeningSide openingSide in radiosity.Openings )
                openingSide.Node.DP.SetValueFast( Helper.OpeningPolutionFactorProperty, openingSide.PolutionFactor );
        }

        /// <summary>
        /// Adapter that matches the step delegate signature by reordering the arguments for the
        /// worker overload.
        /// </summary>
        private static void AddOpenings( ISceneNode<Vector3> root, Radiosity radiosity, LightCalculator lightCalculator )
        {
            AddOpenings( root, lightCalculator, radiosity );
        }

        /// <summary>
        /// Adds solar tube luminescents to the radiosity's solar tube list, placed with the
        /// radiosity's offset.
        /// </summary>
        private static void AddSolarTubes( ISceneNode<Vector3> node, Radiosity radiosity, LightCalculator lightCalculator )
        {
            AddSolarTubeLuminescents( node, radiosity.SolarTubeGeometries, radiosity.Offset );
        }

        /// <summary>
        /// Creates one LuminescentGeometry for each luminescent child of each enabled solar tube in
        /// a room; non-room roots add nothing.
        /// </summary>
        private static void AddSolarTubeLuminescents( ISceneNode<Vector3> root, IList<LuminescentGeometry> luminescents, Vector3 offset )
        {
            if ( !ProjectHelper.IsRoom( root ) )
                return;

            // The mesh cache and the point, element, weight and surface lists are created once and
            // passed to every FillLuminescentSurfaces call in this loop.
            double divisionFactor = Helper.OpeningDivisionFactor( root );
            List<ISceneNode<Vector3>> semantics = ProjectHelper.FindSemanticPath( root, "SolarTube", false );
            List<PolygonMesh> meshes = new List<PolygonMesh>();
            List<Vector3> points = new List<Vector3>();
            List<LuminescentElement> elements = new List<LuminescentElement>();
            List<float> weights = new List<float>();
            List<LuminescentSurface> surfaces = new List<LuminescentSurface>();
            MeshCache<PolygonMesh> cache = new MeshCache<PolygonMesh>();

            // Created lazily on the first enabled tube and then shared by every luminescent
            // geometry added in this call.
            LuminousCharacteristic fc = null;

            ISceneNode<Vector3> areaNode = ProjectHelper.Area( root );
            // A single pollution factor serves every tube in the room. It combines the room's and
            // its area's horizontal, vertical and slant factors, using the E2 axis as the surface
            // normal.
            float factor = OpeningSide.ComputePolutionFactor( (float)OpeningsPolution.HorizontalPolutionFactor( root ),
                                                               (float)OpeningsPolution.VerticalPolutionFactor( root ),
                                                               (float)OpeningsPolution.SlantPolutionFactor( root ),
                                                               (float)OpeningsPolution.HorizontalPolutionFactor( areaNode ),
                                                               (float)OpeningsPolution.VerticalPolutionFactor( areaNode ),
                                                               (float)OpeningsPolution.SlantPolutionFactor( areaNode ),
                                                               Vector3F.E2 );

            foreach ( ISceneNode<Vector3> semantic in semantics )
            {
                if ( !semantic.IsEnabledInStructure )
                    continue;

                // Stores the shared factor on the tube's semantic node so that ClearComputedValues
                // can remove it later.
                semantic.DP.SetValueFast( Helper.OpeningPolutionFactorProperty, factor );

                if ( fc == null )
                    fc = Helper.CreateSolarTubeCharacteristic();

                foreach ( IGeometryNode<Vector3> luminescent in ProjectHelper.FindSemanticChildren( semantic, "LuminescentGeometry", false ).OfType<IGeometryNode<Vector3>>() )
                {
                    // Only children whose direct parent is an enabled SolarTube are used; any
                    // other luminescent child is skipped.
                    SolarTube solarTube = luminescent.Parent as SolarTube;
                    if ( solarTube == null || !solarTube.IsEnabledInStructure )
                        continue;

                    IGeometry<Vector3> geometry = luminescent.Geometry;
                    // Effective area is the geometry area divided by π, multiplied by the
                    // pollution factor and by each reduction factor present on the tube. For
                    // example, area 0.5 gives about 0.159, and a factor of 0.9 brings that to
                    // about 0.143. An absent property leaves the value unchanged.
                    double area = ( (IArea)geometry ).Area / Math.PI;

                    area *= factor;
                    if ( solarTube.Contains( Helper.SolarTubeTopReductionFactorProperty ) )
                        area *= solarTube.Value( Helper.SolarTubeTopReductionFactorProperty );
                    if ( solarTube.Contains( Helper.SolarTubeBottomReductionFactorProperty ) )
                        area *= solarTube.Value( Helper.SolarTubeBottomReductionFactorProperty );
                    if ( solarTube.Contains( Helper.SolarTubeReductionFactor ) )
                        area *= solarTube.Value( Helper.SolarTubeReductionFactor );
                    if ( solarTube.Contains( Helper.SolarTubeShieldingFactorProperty ) )
                        area *= solarTube.Value( Helper.SolarTubeShieldingFactorProperty );

                    // The global transformation is followed by the radiosity offset, so the
                    // luminescent lies in the same shifted space as the openings, which use the
                    // same offset.
                    MatrixD3 matrix = LinearAlgebraHelper.ToMatrixD3( luminescent.GlobalTransformation );
                    matrix.Append( MatrixD3.Translation( offset ) );

                    // The bounding box is cloned before it is transformed, so the geometry's own
                    // box stays in local coordinates.
                    IBoundingBox<Vector3> box = geometry.BoundingBox.Clone() as IBoundingBox<Vector3>;
                    box.Transform( matrix );

                    FillLuminescentSurfaces( cache, divisionFactor, new IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>[] { geometry as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3> },
                                             meshes, points, elements, weights, surfaces, matrix );

                    // The box position, the ellipse's plane normal and the arrays of the current
                    // weights and surfaces describe this luminescent; the intensity argument is
                    // fixed at 1.
                    luminescents.Add( new LuminescentGeometry( box.Position, ( geometry as Ellipse ).PlaneNormal, matrix, fc,
                                                 (float)area, 1.0f, weights.ToArray(), surfaces.ToArray() ) );
                }
            }
        }

        /// <summary>
        /// Adds opening sides only for a room that lies in a building with an area; in any other
        /// case it returns silently without adding anything.
        /// </summary>
        private static void AddOpenings( ISceneNode<Vector3> root, LightCalculator lightCalculator, Radiosity radiosity )
        {
            if ( !ProjectHelper.IsRoom( root ) )
                return;

            ISceneNode<Vector3> building = ProjectHelper.Building( root );
            if ( building == null )
                return;

            ISceneNode<Vector3> area = ProjectHelper.Area( building );
            if ( area == null )
                return;

            double divisionFactor = Helper.OpeningDivisionFactor( root );

            List<KeyValuePair<bool, IGeometryNode>> allOpenings = new List<KeyValuePair<bool, IGeometryNode>>();
            // Each entry pairs an opening geometry node with a flag that is passed on as whether
            // the opening's bottom faces into this room.
            ComputationsHelper.FindRoomOpenings( root as Room.Room, allOpenings );

            // The other candidate rooms are every room in the building except the one being
            // computed.
            HashSet<ISceneNode<Vector3>> rooms = new HashSet<ISceneNode<Vector3>>();
            ProjectHelper.FindSemanticPath( building, "Room", rooms, true );
            rooms.Remove( root );

            // Only the first computation mode of the project is used; First throws if the project
            // yields no modes.
            Mode mode = ComputationsHelper.ComputationModes( lightCalculator.Project ).First();
            foreach ( KeyValuePair<bool, IGeometryNode> openingInfo in allOpenings )
            {
                ISceneNode<Vector3> secondRoom = OpeningHelper.FindOpeningSecondRoom( openingInfo.Value, root, rooms, Tolerance );

                if ( secondRoom == null ) //It means that opening is on the border of the building
                    secondRoom = area;

                // Each opening needs the radiosity of the space on its far side. If that radiosity
                // is missing or invalid, the space is prepared with the same offset and looked up
                // again.
                Radiosity outerRadiosity = ComputationsHelper.LightCalculation( secondRoom, mode );

                if ( outerRadiosity == null || !outerRadiosity.IsValid )
                {
                    BuildingDesign.Computations.RadiosityComputation.Prepare( secondRoom, lightCalculator, true, false, radiosity.Offset );

                    outerRadiosity = ComputationsHelper.LightCalculation( secondRoom, mode );
                }
                AddOpeningSides( outerRadiosity, lightCalculator, openingInfo.Value, openingInfo.Key, allOpenings.Select( o => o.Value ), (float)divisionFactor, radiosity );
            }
        }

        /// <summary>
        /// Converts one opening into OpeningSide entries, one per polygon of its glass mesh, and
        /// may add matching illuminated geometries.
        /// </summary>
        private static void AddOpeningSides( Radiosity outerRadiosity, LightCalculator lightCalculator, IGeometryNode openingNode, bool bottomIsInTheRoom, IEnumerable<IGeometryNode> allOpenings, float divisionFactor, Radiosity radiosity )
        {
            GlassType glassType = openingNode.Value( Helper.GlassTypeProperty );
            int glassCount = openingNode.Value( Helper.GlassCountProperty );
            double glassReductionFactor = openingNode.Value( Helper.GlassReductionFactorProperty );
            double regulationReductionFactor = openingNode.Value( Helper.RegulationReductionFactorProperty );
            double buildingReductionFactor = openingNode.Value( Helper.BuildingReductionFactorProperty );

            Func<float, float> characteristic = GetGlassCharacteristic( glassType, glassCount );
            ISurfaceMeshParameters<Vector3> meshParameters = openingNode.Material.MeshParameters as ISurfaceMeshParameters<Vector3>;

            PolygonMesh mesh = openingNode.Value<PolygonMesh>( OpeningHelper.OpeningGlassMeshProperty );

            // New illuminated geometries get ids starting after those already present, so polygon
            // index i receives offset + i.
            int illuminatedGeometriesOffset = GetIlluminatedGeometriesIdOffset( radiosity.IlluminatedGeometries );
            double constructionReductionFactor = openingNode.Value( OpeningHelper.ConstructionReductionFactorProperty );
            bool ignoreConstructionReductionFactor = true;

            SurfaceMeshParameters<Vector3> illuminationSmallMashParameters, illuminationMashParameters;
            CreateIlluminatedGeometryMeshParameters( 0.25, 0.25, out illuminationSmallMashParameters, out illuminationMashParameters );

            // Without a stored glass mesh, the opening shape is rebuilt from its lining and the
            // construction reduction factor is kept. With a stored mesh, that factor is forced to
            // 1 and illuminated geometries are added for each polygon.
            if ( mesh == null )
            {
                ignoreConstructionReductionFactor = false;

                IExtrudable createdIlluminationGeometry = CreateIlluminationGeometry( openingNode, allOpenings, meshParameters, bottomIsInTheRoom );
                if ( createdIlluminationGeometry != null )
                    mesh = createdIlluminationGeometry.ToPolygons( _openingMeshParameters );
            }
            else
            {
                constructionReductionFactor = 1;
                mesh = mesh.ToPolygons( _openingMeshParameters );
            }

            // If no mesh could be built, for example from a non-extruded opening geometry, the
            // opening adds nothing.
            if ( mesh != null )
            {
                double reductionFactor = ComputeReductionFactor( glassType, glassCount, glassReductionFactor, constructionReductionFactor,
                                                                 regulationReductionFactor, buildingReductionFactor );
                double glassReflectance = ComputeGlassReflectance( glassReductionFactor );
                // The normal is the opening's local Z axis in global space, reversed when the
                // bottom does not face into the room.
                Vector3F normal = (Vector3F)LinearAlgebraHelper.ToMatrixD3( openingNode.GlobalTransformation ).TransformVector( Vector3.E3 );
                if ( !bottomIsInTheRoom )
                    normal.Negate();

                for ( int index = 0; index < mesh.ChildrenIndexes.Count; ++index )
                {
                    Polygon polygon = mesh.CreateGeometry( index ); //Geometries from mesh are cached, so we need clone it
                    // A polygon that forms a rectangle is replaced by that rectangle; otherwise
                    // the polygon itself is used.
                    IGeometry<Vector3> container = GeometryHelper.PolygonPointsToRectangle( polygon.Points, polygon.PlaneNormal );
                    if ( container == null )
                        container = polygon;
                    // Empty openings get a pollution factor of 1. Glazed openings combine this
                    // room's and the outer radiosity's pollution factors along the opening normal.
                    float divisionFactorOne = ( glassType == GlassType.Empty ? 1 : OpeningSide.ComputePolutionFactor( radiosity.HorizontalPolutionFactor, radiosity.VerticalPolutionFactor, radiosity.SlantPolutionFactor,
                                                                     outerRadiosity.HorizontalPolutionFactor, outerRadiosity.VerticalPolutionFactor, outerRadiosity.SlantPolutionFactor, normal ) );

                    radiosity.Openings.Add( new OpeningSide( outerRadiosity, normal, container as IMeshable<ISurfaceMeshParameters<Vector3>, Vector3>, openingNode, DistanceSteps, divisionFactor,
                                                              (float)reductionFactor, characteristic, radiosity.Offset, divisionFactorOne ) );

                    if ( ignoreConstructionReductionFactor )
                    {
                        // The clone is flipped when the bottom faces into the room and is given
                        // the glass reflectance as a uniform colour.
                        Polygon cloned = polygon.CloneOrDefault( null );
                        if ( bottomIsInTheRoom )
                            cloned.Flip();

                        radiosity.IlluminatedGeometries.Add( new IlluminatedGeometry( 
                            cloned.ToPolygons( illuminationSmallMashParameters ),
                            illuminatedGeometriesOffset + index, false, cloned.BoundingBox.MinCorner, cloned.BoundingBox.MaxCorner, MatrixD3.Identity, 1, new Vector3( glassReflectance ), "Opening" ) );
                    }
                }
            }
        }

        /// <summary>
        /// Multiplies the construction, regulation and building factors, plus the glass factor
        /// raised to the pane count unless the glass is Empty. For example, glass 0.9 with 2 panes,
        /// construction 0.8, regulation 1 and building 0.9 gives 0.81 * 0.8 * 1 * 0.9 = 0.5832.
        /// </summary>
        public static double ComputeReductionFactor( GlassType glassType, int glassCount, double glassReductionFactor, double constructionReductionFactor, double regulationReductionFactor, double buildingReductionFactor )
        {
            if ( glassType == GlassType.Empty )
                return constructionReductionFactor * regulationReductionFactor * buildingReductionFactor;
            else
                return Math.Pow( glassReductionFactor, glassCount ) * constructionReductionFactor * regulationReductionFactor * buildingReductionFactor;
        }

        /// <summary>
        /// Rebuilds the glazed outline of an extruded opening from its lining; for any other
        /// geometry type it returns null.
        /// </summary>
        private static IExtrudable CreateIlluminationGeometry( IGeometryNode opening, IEnumerable<IGeometryNode> allOpenings, ISurfaceMeshParameters<Vector3> meshParameters, bool bottomInRoom )
        {
            ExtrudedGeometryVector geometry = opening.Geometry as ExtrudedGeometryVector;
            if ( geometry == null )
                return null;
            
            List<Vector3> points = new List<Vector3>();
            HashSet<int> indexes = new HashSet<int>();
            List<Vector3[]> adjacentWindows = new List<Vector3[]>();
            OpeningHelper.GenerateBasePoints( opening, geometry, meshParameters, allOpenings, points, adjacentWindows, indexes, false );

            double distance = opening.Value( OpeningHelper.GlassToParapetDistanceProperty );
            List<Vector3> topEdge = new List<Vector3>();

            Vector3 extrusionVector = geometry.ExtrusionVector;

            LiningInclination liningInclination = opening.Value( OpeningHelper.LiningAnglesConfigurationProperty );
            LiningDirection liningDirection = opening.Value( OpeningHelper.LiningDirectionProperty );

            // The extrusion vector is adjusted for the inner lining part using the
            // glass-to-parapet distance, and the returned length is used to generate the lining.
            double length = OpeningHelper.ModifyExtrusionVector( OpeningLiningType.InnerPart, liningDirection, ref extrusionVector, distance );

            List<double> multiplicators;
            bool differentLiningDirections;
            OpeningHelper.ApplyLiningDirection( liningDirection, liningInclination, points, LinearAlgebraHelper.ToMatrixD3( opening.GlobalTransformation ), ref extrusionVector, geometry.ExtrusionVector, out multiplicators, out differentLiningDirections );

            OpeningHelper.GenerateLining( points, extrusionVector, multiplicators, differentLiningDirections, topEdge, length, indexes );

            Polygon result;

            // When the lining runs from outside in, the outline is the generated top edge;
            // otherwise it is the base points. Both are reversed to set the polygon's winding.
            if ( liningDirection == LiningDirection.FromOutsideIn )
                result = new Polygon( Enumerable.Reverse( topEdge ).ToArray() );
            else
                result = new Polygon( Enumerable.Reverse( points ).ToArray() );
            // After colinear edges are removed, a rectangle is returned when the outline forms
            // one, otherwise the polygon. Either result is flipped when the bottom is not in the
            // room.
            result.RemoveColinearEdges();
            Rectangle converted = GeometryHelper.PolygonPointsToRectangle( result.Points, result.PlaneNormal );
            if ( converted != null )
            {
                if ( !bottomInRoom )
                    converted.Flip();
                return converted;
            }
            else
            {
                if ( !bottomInRoom )
                    result.Flip();
                return result;
            }
        }

        #endregion

        #region Member

        /// <summary>
        /// Shared by all instances and assigned once in the static constructor.
        /// </summary>
        private static SurfaceMeshParameters<Vector3> _openingMeshParameters;

        #endregion
    }
}
