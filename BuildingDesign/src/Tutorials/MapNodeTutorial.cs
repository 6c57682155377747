/*
 * Builds the "MapNode" tutorial and appends it to a list. The first chapter runs the add-map-layer
 * command and types a query that depends on the language. It then sets the area range, waits until
 * the map view model stops loading, and confirms. The second chapter starts a building geometry
 * and selects the largest seven-point polygon under the map. It moves the cursor to each of that
 * polygon's vertices with a click after each, then sets a height and finishes. The two nested step
 * classes share that polygon through the tutorial's Data under "PolygonNode", so
 * SelectBuildingStep must run before any DrawPolygonNodePointStep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Animations.D3;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Building.Wizard;
using BuildingDesign.Geolocation;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Project;

namespace BuildingDesign.Tutorials
{
    public static class MapNodeTutorial
    {
        public static void Add(IList<Tutorial> tutorials)
        {
            // Returning early keeps repeated calls from adding a second tutorial with the id
            // "MapNode".
            if (tutorials.Any(t => t.Id == "MapNode"))
                return;
            MultiCulture<string> n = new MultiCulture<string>(new CultureInfo("cs"), "Mapový podklad", CultureInfo.InvariantCulture, "Map layer", new CultureInfo("sk"), "Mapový podklad");
            Tutorial tutorial = new Tutorial("MapNode", n.Current, new DateTime(2019, 4, 5), "Velnora", "Wdls", "Mimetra", "EN17037");
            tutorial.AppendNewProjectSimpleChapter("Velnora", "Wdls", "Mimetra", "EN17037");
            Chapter chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Začneme spuštěním příkazu pro přidání nového mapového podkladu.", "Místo pro které chceme načíst mapu můžeme zadat buď pomocí GPS souřadnic nebo vyhledáním adresy.", "Můžeme také nastavit velikost načtené mapy.");
            chapter.AddCommentSK("Začneme spustením príkazu pre pridanie nového mapového podkladu.", "Miesto pre ktoré chceme načítať mapu môžeme zadať buď pomocou GPS súradníc alebo vyhľadaním adresy.", "Môžeme tiež nastaviť veľkosť načítanej mapy.");
            chapter.AddCommentEN("We start by running the command to add a new map layer.", "The location for which we want to load the map can be specified either by GPS coordinates or by address search.", "We can also set the size of the loaded map.");
            chapter.AddCommandStepWithMove<ProjectViewModel>("AddMapNode", null);
            using (chapter.RecordViewModelEditation<MapNodeViewModel>(true))
            {
                chapter.AddUIStep(ch => ch.Tutorial.MoveCursorTo("_queryTextBox"));
                chapter.AddStep(ch =>
                {
                    // Slovak and Czech users get a query for a town in their own country, and
                    // every other language falls back to Paris.
                    if (CultureSelector.Instance.Culture.TwoLetterISOLanguageName == "sk")
                    {
                        ch.Tutorial.ViewModel<MapNodeViewModel>().Query = "Košice";
                    }
                    else if (CultureSelector.Instance.Culture.TwoLetterISOLanguageName == "cs")
                    {
                        ch.Tutorial.ViewModel<MapNodeViewModel>().Query = "Zlín";
                    }
                    else
                    {
                        ch.Tutorial.ViewModel<MapNodeViewModel>().Query = "Paris";
                    }
                });
                chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(MapNodeViewModel.RangeOfAreaProperty));
                chapter.AddStep(ch => ch.Tutorial.ViewModel<MapNodeViewModel>().RangeOfArea = 350);
                // The result stays false while the map or its nodes are still loading, and the OK
                // command step comes only after this one.
                chapter.AddStep(ch => !IsLoading(ch));
                chapter.AddCommandStepWithMove<MapNodeViewModel>("OK");
            }
            chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Nyní můžeme podloženou mapu použít k zadávání geometrií budov.");
            chapter.AddCommentSK("Teraz môžeme podloženú mapu použiť na zadávanie geometrie budov.");
            chapter.AddCommentEN("Now we can use the underlying map to enter building geometries.");
            chapter.AddCommandStepWithMove<ProjectViewModel>("AddBuildingGeometry", null);
            using (chapter.RecordViewModelEditation<BuildingDesign.Building.Wizard.Data>(true))
            {
                chapter.AddNodeFactorySteps("Building_InteractivePolygonBuildingGeometryFactory");
                chapter.AddCommandStepWithMove<BuildingDesign.Building.Wizard.Data>("GoNext", null);
            }
            // The 7 here matches the loop count below. SelectBuildingStep looks for a polygon of
            // exactly seven points, and the loop visits indices 0 through 6.
            chapter.Steps.Add(new SelectBuildingStep(7));
            for (int i = 0; i < 7; i++)
            {
                chapter.Steps.Add(new DrawPolygonNodePointStep(i));
                // A left click follows each cursor move, at that vertex.
                chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            }
            // One extra click follows the seven vertex clicks, with the cursor still at vertex 6.
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(LorsaRa.Modelling.Scene.EditorData<Vector3>.HeightProperty));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.EditorData.Height = 7.5);
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand(SceneNodeFactoryEditor.FinishCommand));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.OnEnter());
            using (chapter.RecordViewModelEditation<BuildingDesign.Building.Wizard.Data>(true))
            {
                chapter.AddCommandStepWithMove<BuildingDesign.Node.Wizard.Data>("Finish");
            }
            tutorials.Add(tutorial);

            // Checks both loading flags, because the map and its nodes load separately.
            bool IsLoading(Chapter chapter)
            {
                MapNodeViewModel vm = chapter.Tutorial.ViewModel<MapNodeViewModel>();
                return vm.IsLoading || vm.IsLoadingMapNodes;
            }
        }

        public class DrawPolygonNodePointStep : IStep
        {
            private int _index;

            public DrawPolygonNodePointStep(int index)
            {
                _index = index;
            }

            /// <summary>
            /// Reads the polygon stored by SelectBuildingStep and takes the vertex at _index in
            /// local coordinates. It maps that vertex to global coordinates only when the node has
            /// a global transformation, then moves the cursor there. This needs a stored polygon
            /// with more than _index points.
            /// </summary>
            public bool DoTheStep(Chapter chapter)
            {
                chapter.Tutorial.Data.TryGetValue("PolygonNode", out object value);
                IGeometryNode node = value as IGeometryNode;
                var p = (node.Geometry as Polygon).Points[_index];
                node.GlobalTransformation?.TransformPoint(ref p);
                chapter.Tutorial.MoveCursorToPoint(p);
                return true;
            }
        }
        
        public class SelectBuildingStep : IStep
        {
            private int _polygonPoints;

            public SelectBuildingStep(int polygonPoints)
            {
                _polygonPoints = polygonPoints;
            }

            public bool DoTheStep(Chapter chapter)
            {
                ProjectViewModel model = chapter.Tutorial.ProjectViewModel;
                // Keeps the geometry nodes among the Map node's direct children whose polygon has
                // exactly _polygonPoints points. It sorts them by squared half-size of the
                // bounding box, so Last takes the biggest, and Last throws if none match.
                var pn = model.Model.Scene().FindSemanticPath("Map")[0].Children.OfType<IGeometryNode>().Where(gn => gn.Geometry is Polygon).Where(gn => ((Polygon)gn.Geometry).Points.Count == _polygonPoints).OrderBy(pn => pn.BoundingBox.HalfSize.NormSquared).Last();
                chapter.Tutorial.Data["PolygonNode"] =  pn;
                IBoundingBox<Vector3> bb = pn.GlobalBoundingBox;
                // Rebuilds the box at the same position with its half-size doubled, so the zoom
                // frames a wider area than the building.
                bb = new BoundingBox(bb.Position, bb.HalfSize * 2.0);

                var w = model.SceneEditor.CurrentRenderWindow;
                var camera = w.SceneViewer.Camera as ProjectionCameraNode;
                var clone = camera.Clone() as ProjectionCameraNode;
                // The unnormalized direction (-0.7, -1, -1) has a length of about 1.578, giving
                // roughly (-0.444, -0.634, -0.634). The camera looks down and toward negative X
                // and Z.
                Vector3 dir = new Vector3(-0.7, -1.0, -1.0).Normalized;
                // Right is the horizontal part of dir turned a quarter turn about E2. Up is right
                // crossed with dir, so the view has no roll.
                Vector3 right = MatrixD3.Rotation(Vector3.E2, -System.Math.PI / 2.0).TransformVector(new Vector3(dir.X1, 0.0, dir.X3));
                Vector3 up = right.CrossProduct(dir);
                clone.SetView(dir, up);
                // Only the clone is changed, so the live camera moves through the animation alone.
                clone.Zoom(bb, new Vector3(0.1), SizeModes3D.RadiusX | SizeModes3D.RadiusY | SizeModes3D.RadiusZ, w.Host.AspectRatio);
                // Animates from the current camera to the clone over
                // ProjectViewModel.LongAnimationTime. Both casts expect a perspective camera.
                model.AnimationManager.AddAnimation(new PerspectiveCameraAnimation(camera as PerspectiveCameraNode, clone as PerspectiveCameraNode, ProjectViewModel.LongAnimationTime));
                return true;
            }
        }
    }
}
