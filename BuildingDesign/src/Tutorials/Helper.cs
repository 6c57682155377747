/*
 * Builds the steps of guided tutorial tours for the building-design application and moves a real
 * on-screen cursor for them. Most public methods are extension methods that append chapters to a
 * Tutorial or steps to a Chapter. Each step is a lambda that is not run here; it later receives
 * the chapter, so project view models, bounding boxes and corner callbacks are read when the step
 * runs, not when the chapter is built. Wizard interactions follow one pattern: a command step
 * opens a wizard, and AddNodeFactorySteps picks a factory by id inside a RecordViewModelEditation
 * scope. For interactive factories, scene clicks are appended with that scope closed, and the
 * wizard is finished in a fresh scope. Cursor movement goes through SetCursorPosition, which
 * animates the attached CursorPositionProperty on the main window; each change reaches
 * OnCursorPositionChanged, which calls SetCursorPos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.Reports;
using LorsaRa.Data.Project;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.D3.Factories;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using LorsaRa.UI.WPF.MVVM;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.UI.WPF.Reports;
using BuildingDesign.Area.Factories;
using BuildingDesign.Area.Wizard;
using BuildingDesign.Building.Factories;
using BuildingDesign.Building.Wizard;
using BuildingDesign.Computations.Summary;
using BuildingDesign.Computations.Summary.Results;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.EvaluatedPointsGroups.Wizard;
using BuildingDesign.Node.Wizard;
using BuildingDesign.Project;
using BuildingDesign.Project.Tree;
using BuildingDesign.Project.Wizard;
using BuildingDesign.Report;
using BuildingDesign.Room.Factories;
using BuildingDesign.Room.Wizard;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using ProjectsViewModel = BuildingDesign.Project.ProjectsViewModel;
using ReportViewViewModel = BuildingDesign.Report.ReportViewViewModel;

namespace BuildingDesign.Tutorials
{
    /// <summary>
    /// Contains methods for tutorial tour creation.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Gets or sets duration of cursor animation to desired position in milliseconds.
        /// </summary>
        public static int CursorPositionAnimationDuration { get; set; } = 1000;

        /// <summary>
        /// In this chapter the user creates a new project.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="pluginIds">List of plugin identifiers to activate.</param>
        /// <exception cref="ArgumentException">Plugin is not found.</exception>
        public static void AppendNewProjectChapter(this Tutorial tutorial, params string[] pluginIds)
        {
            // Each language array holds four sentences in the same order: starting a project,
            // filling only the needed fields, using the data for printed documentation, and
            // checking the active plugins before closing. Keep the CS, SK and EN arrays aligned
            // when editing any one of them.
            var descriptionCS = new[]
            {
                "Začneme vytvořením nového projektu.",
                "Vyplnit můžeme jen data, která jsou pro nás důležitá.",
                "Údaje vyplněné na tomto okně se použijí při tisku dokumentace k výpočtu.",
                "Před zavřením dialogu se musíme přesvědčit, že máme aktivovány správné výpočetní moduly.",
            };

            var descriptionSK = new[]
            {
                "Začneme vytvorením nového projektu.",
                "Vyplniť môžeme len dáta, ktoré sú pre nás dôležitá.",
                "Údaje vyplnené na tomto okne sa použijú pri tlači dokumentácie k výpočtu.",
                "Pred zatvorením dialógu sa musíme presvedčiť, že máme aktivované správne výpočtové moduly.",
            };

            var descriptionEN = new[]
            {
                "Lets start by creating a new project.",
                "We only have to fill in data, that are important to us.",
                "Data entered on this window will be used when printing documentation.",
                "We have to make sure that we have enable correct plugins before closing the dialogue."
            };

            // The chapter first receives the comments for all three languages, then an empty step.
            // Only after that comes the step that runs the New command of ProjectsViewModel with a
            // cursor move to it.
            Chapter newProject = tutorial.AddChapter();
            newProject.AddCommentCS(descriptionCS);
            newProject.AddCommentSK(descriptionSK);
            newProject.AddCommentEN(descriptionEN);
            newProject.AddEmptyStep();
            newProject.AddCommandStepWithMove<ProjectsViewModel>(nameof(ProjectsViewModel.New));

            // Steps appended inside this using block are added while the recording scope for
            // Project.Wizard.Data is open. The scope is disposed right after the OK command step,
            // so the final step that reads ProjectViewModel is added outside it.
            using (newProject.RecordViewModelEditation<Project.Wizard.Data>())
            {
                // Each field is handled as a pair: a step that moves the cursor to the property,
                // then a step that writes the value into the wizard's project. The name is the
                // tutorial's own Name wrapped by Invariant, and it is read when the step runs.
                newProject.AddStep(ch => ch.Tutorial.MoveCursorToProperty(LorsaRa.Data.Project.Project.NameProperty));
                newProject.AddStep(ch => ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.Name = (LorsaRa.Common.Collections.Helper.Invariant(ch.Tutorial.Name)));

                newProject.AddStep(ch => ch.Tutorial.MoveCursorToProperty(Project.Helper.ActivePluginsProperty.Property));
                // Plugins are matched by Id against the plugin host's EnabledPlugins at the moment
                // the step runs. Ids with no enabled match drop out of the filter, and an empty
                // pluginIds array yields an empty set. A duplicated id does not duplicate a
                // plugin, because the filter walks the enabled list once and only tests
                // membership.
                newProject.AddStep(ch => ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.ActivePlugins().SetFrom(BuildingDesignInitialization.Instance.PluginHost.EnabledPlugins
                                                                                                                                        .Where(p => pluginIds.Contains(p.Id))
                                                                                                                                        .ToArray(),
                                                                                                              50));

                newProject.AddStep(ch => ch.Tutorial.MoveCursorToProperty("Supplier.Name"));
                // Supplier must be a LorsaRa.Data.Company; otherwise the as-cast yields null and
                // the Name assignment throws NullReferenceException when the step runs. The name
                // is the Company resource text from LorsaRa.Data, wrapped by Invariant.
                newProject.AddStep(ch => (ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.Supplier as LorsaRa.Data.Company).Name = (LorsaRa.Common.Collections.Helper.Invariant(LorsaRa.Data.Properties.Resources.Company)));

                newProject.AddStep(ch => ch.Tutorial.MoveCursorToProperty("Supplier.Address"));
                newProject.AddStep(ch =>
                                   {
                                       // The supplier is fetched once, and all three address
                                       // fields are written in a single step, while the cursor was
                                       // moved only to Supplier.Address as a whole. The same
                                       // Company requirement as in the previous step applies here.
                                       var company = ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.Supplier as LorsaRa.Data.Company;
                                       company.Address.City = LorsaRa.Common.Collections.Helper.Invariant("Sampleton");
                                       company.Address.Street = LorsaRa.Common.Collections.Helper.Invariant("Example Street 1");
                                       company.Address.ZipCode = "000 00";
                                   });

                // Pressing OK is the last step recorded against Project.Wizard.Data.
                newProject.AddCommandStepWithMove<Project.Wizard.Data>("OK");
            }

            // The step returns false and changes nothing while the tutorial has no
            // ProjectViewModel yet. Once one exists, it is added to the tutorial's ViewModels and
            // the step returns true. The other chapter methods reach the project through
            // ch.Tutorial.ProjectViewModel.
            newProject.AddStep(ch =>
                               {
                                   var projectViewModel = ch.Tutorial.ProjectViewModel;

                                   if (projectViewModel == null)
                                   {
                                       return false;
                                   }

                                   ch.Tutorial.ViewModels.Add(projectViewModel);

                                   return true;
                               });
        }

        /// <summary>
        /// In this chapter the user creates a new project.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="pluginIds">List of plugin identifiers to activate.</param>
        /// <exception cref="ArgumentException">Plugin is not found.</exception>
        public static void AppendNewProjectSimpleChapter(this Tutorial tutorial, params string[] pluginIds)
        {
            // Same opening as AppendNewProjectChapter, but with one comment sentence per language.
            // The wizard steps come from AppendNewProjectSteps, which leaves out the supplier name
            // and address.
            Chapter newProject = tutorial.AddChapter();
            newProject.AddCommentCS("Začneme vytvořením nového projektu.");
            newProject.AddCommentSK("Začneme vytvorením nového projektu.");
            newProject.AddCommentEN("Lets start by creating a new project.");
            newProject.AddEmptyStep();

            newProject.AppendNewProjectSteps(pluginIds);
        }

        /// <summary>
        /// Appends steps for new project.
        /// </summary>
        /// <param name="chapter"></param>
        /// <param name="pluginIds"></param>
        /// <exception cref="ArgumentException">Plugin is not found.</exception>
        public static void AppendNewProjectSteps(this Chapter chapter, params string[] pluginIds)
        {
            // Same wizard sequence as AppendNewProjectChapter without the supplier steps: open
            // New, set the name, set the active plugins, press OK, then wait for the project view
            // model. It adds no comments, so a caller can place it in any chapter.
            chapter.AddCommandStepWithMove<ProjectsViewModel>(nameof(ProjectsViewModel.New));

            using (chapter.RecordViewModelEditation<Project.Wizard.Data>())
            {
                chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(LorsaRa.Data.Project.Project.NameProperty));
                chapter.AddStep(ch => ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.Name = LorsaRa.Common.Collections.Helper.Invariant(ch.Tutorial.Name));

                chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(Project.Helper.ActivePluginsProperty.Property));
                chapter.AddStep(ch => ch.Tutorial.ViewModel<Project.Wizard.Data>().Project.ActivePlugins().SetFrom(BuildingDesignInitialization.Instance.PluginHost.EnabledPlugins
                                                                                                                                         .Where(p => pluginIds.Contains(p.Id))
                                                                                                                                         .ToArray()!,
                                                                                                            50));
                chapter.AddCommandStepWithMove<Project.Wizard.Data>("OK");
            }

            // Matches the closing step of AppendNewProjectChapter: it returns false until
            // ProjectViewModel exists, then registers that view model in ViewModels and returns
            // true.
            chapter.AddStep(ch =>
                            {
                                var projectViewModel = ch.Tutorial.ProjectViewModel;

                                if (projectViewModel == null)
                                {
                                    return false;
                                }

                                ch.Tutorial.ViewModels.Add(projectViewModel);

                                return true;
                            });
        }

        /// <summary>
        /// In this chapter the user is introduced to the basics of <see cref="ProjectViewModel"/> UI.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        public static void AppendProjectUIOrientationChapter(this Tutorial tutorial)
        {
            // Builds four chapters in a row: menu and toolbar, project tree, properties panel and
            // status bar. Each has comments in three languages followed by cursor moves and empty
            // steps. None of these steps changes the model; they only point at parts of the
            // project window.
            Chapter menu = tutorial.AddChapter();

            menu.AddCommentCS("V horní části okna projektu vidíme menu a lištu s tlačítky.");
            menu.AddCommentSK("V hornej časti okna projektu vidíme menu a lištu s tlačidlami.");
            menu.AddCommentEN("At the top of the project window, we see a menu and toolbar with buttons.");

            // The menu and the toolbar tray are located by control type alone, with no name or
            // view-model test.
            menu.AddStep(ch => ch.Tutorial.MoveCursorTo<System.Windows.Controls.Menu>());

            menu.AddEmptyStep();

            menu.AddStep(ch => ch.Tutorial.MoveCursorTo<System.Windows.Controls.ToolBarTray>());

            menu.AddEmptyStep();

            Chapter tree = tutorial.AddChapter();

            // Here each sentence is passed in its own call, while AppendNewProjectChapter passes
            // arrays to the comment methods.
            tree.AddCommentCS("V levé části se nachází stromeček projektu.");
            tree.AddCommentCS("Zde se objeví položky jakmile začneme plnit projekt.");
            tree.AddCommentSK("V ľavej časti sa nachádza stromček projektu.");
            tree.AddCommentSK("Tu sa objavia položky akonáhle začneme plniť projekt.");
            tree.AddCommentEN("In left part is the project tree.");
            tree.AddCommentEN("Items will appear here when we start filling the project.");

            // The tree panel is found by a predicate: an element that is a ViewHost whose
            // ViewModel is a TreeViewModel. For any element that is not a ViewHost, the as-cast
            // gives null and the null-conditional makes the test false.
            tree.AddStep(ch => ch.Tutorial.MoveCursorTo(d => (d as ViewHost)?.ViewModel is TreeViewModel));

            tree.AddEmptyStep();
            tree.AddEmptyStep();

            Chapter properties = tutorial.AddChapter();

            properties.AddCommentCS("Ve spodní části zobrazujeme vlastnosti aktuálně vybrané položky.");
            properties.AddCommentSK("V spodnej časti zobrazujeme vlastnosti aktuálne vybranej položky.");
            properties.AddCommentEN("At the bottom we show the properties of the currently selected item.");

            // The properties panel is matched by type through a predicate, as the status bar is
            // further down through the Primitives StatusBar class.
            properties.AddStep(ch => ch.Tutorial.MoveCursorTo(d => d is PropertiesControl));

            properties.AddEmptyStep();
            properties.AddEmptyStep();

            Chapter statusBar = tutorial.AddChapter();

            statusBar.AddCommentCS("Dole vidíme stavový řádek.");
            statusBar.AddCommentCS("Vlevo se zobrazuje pozice kurzoru.");
            statusBar.AddCommentCS("Vpravo jsou tlačítka zobrazující různá nastavení.");
            statusBar.AddCommentSK("Dole potom vidíme stavový riadok.");
            statusBar.AddCommentSK("Vľavo sa zobrazuje pozícia kurzora.");
            statusBar.AddCommentSK("Vpravo sú tlačidlá zobrazujúce rôzne nastavenia.");
            statusBar.AddCommentEN("At the bottom we see the status bar.");
            statusBar.AddCommentEN("On the left side, we show position of the cursor.");
            statusBar.AddCommentEN("On the right are buttons displaying various settings.");

            statusBar.AddStep(ch => ch.Tutorial.MoveCursorTo(d => d is System.Windows.Controls.Primitives.StatusBar));

            statusBar.AddEmptyStep();
            statusBar.AddEmptyStep();
        }

        /// <summary>
        /// In this chapter the user adds cuboid-shaped building.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="width">Width of the building to set or 0 to leave the default value.</param>
        /// <param name="height">Height of the building to set or 0 to leave the default value.</param>
        /// <param name="depth">Depth of the building to set or 0 to leave the default value.</param>
        public static Chapter AppendAddBuildingGeometryChapterWithoutComments(Tutorial tutorial, double width = 4.0, double height = 6.0, double depth = 6.0)
        {
            // Not an extension method, unlike most chapter builders here. It returns the chapter
            // so the caller can add its own comments. The command step opens AddBuildingGeometry
            // before any factory is chosen.
            Chapter chapter = tutorial.AddChapter();

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddBuildingGeometry));

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                // Selects the cuboid building factory on the wizard's factory page by id, then
                // advances the wizard with GoNext.
                chapter.AddNodeFactorySteps("Building_CuboidBuildingGeometryNodeFactory");

                chapter.AddCommandStepWithMove<Node.Wizard.Data>("GoNext");

                // All three sizes must be positive for any of them to be set. If even one is zero
                // or negative, no dimension steps are appended and the factory keeps its defaults
                // for all three. For example, width 4, height 0 and depth 6 skip all six steps.
                // The values are captured by the lambdas and applied when the steps run.
                if (width > 0.0 && height > 0.0 && depth > 0.0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.BuildingWidth"));
                    // The selected factory is read from Building.Wizard.Data and cast to
                    // CuboidBuildingGeometryNodeFactory. If a different factory is selected, the
                    // cast yields null and the assignment throws.
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Building.Wizard.Data>().NodeFactoryPage.NodeFactory as CuboidBuildingGeometryNodeFactory).BuildingWidth = width);

                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.BuildingHeight"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Building.Wizard.Data>().NodeFactoryPage.NodeFactory as CuboidBuildingGeometryNodeFactory).BuildingHeight = height);

                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.BuildingDepth"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Building.Wizard.Data>().NodeFactoryPage.NodeFactory as CuboidBuildingGeometryNodeFactory).BuildingDepth = depth);
                }

                // Finish on Building.Wizard.Data is still recorded inside the scope opened above.
                chapter.AddCommandStepWithMove<Building.Wizard.Data>("Finish");
            }

            return chapter;
        }

        /// <summary>
        /// In this chapter the user adds cylinder-shaped building.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="getCorners">Function to obtaind the input values of building's corners.</param>
        /// <param name="height">Height of the building.</param>
        public static void AppendAddCylinderBuildingGeometrySteps(Chapter chapter,
                                                                  Func<Chapter, Vector3[]> getCorners,
                                                                  double height)
        {
            // Uses the interactive ellipse factory. After GoNext, the shape is drawn in the scene
            // with two cursor moves and clicks; the recording scope is closed during the scene
            // work and reopened for Finish. Apart from the factory id, the steps match
            // AppendAddCuboidBuildingGeometrySteps.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddBuildingGeometry));

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Building_InteractiveEllipseBuildingGeometryNodeFactory");

                chapter.AddCommandStepWithMove<Building.Wizard.Data>("GoNext");
            }

            // Each move step calls getCorners on its own when it runs, so the callback must return
            // at least two points every time and may compute them from the current scene. Index 0
            // is clicked first, then index 1.
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[0]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[1]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            // The height is not a wizard field here. It is written to ActiveFactory.EditorData on
            // the project view model, after the cursor has moved to the editor's Height property.
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(EditorData<Vector3>.HeightProperty));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.EditorData.Height = height);

            // The scene editor is finished by calling ActiveFactory.OnEnter while the cursor
            // points at the editor's FinishCommand. Only after that is the wizard's Finish step
            // appended.
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand(SceneNodeFactoryEditor.FinishCommand));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.OnEnter());

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddCommandStepWithMove<Node.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// In this chapter the user adds cuboid-shaped building.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="getCorners">Function to obtaind the input values of building's corners.</param>
        /// <param name="height">Height of the building.</param>
        public static void AppendAddCuboidBuildingGeometrySteps(Chapter chapter,
                                                                Func<Chapter, Vector3[]> getCorners,
                                                                double height)
        {
            // Same sequence as the ellipse variant, using the interactive cuboid building factory:
            // two corner clicks, the editor height, OnEnter, then the wizard Finish.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddBuildingGeometry));

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Building_InteractiveCuboidBuildingGeometryNodeFactory");

                chapter.AddCommandStepWithMove<Building.Wizard.Data>("GoNext");
            }

            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[0]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[1]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(EditorData<Vector3>.HeightProperty));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.EditorData.Height = height);

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand(SceneNodeFactoryEditor.FinishCommand));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.OnEnter());

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddCommandStepWithMove<Node.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// In this chapter the user adds polygon-shaped building.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="points">Vector points.</param>
        /// <param name="height">Height of the building.</param>
        public static void AppendAddPolyonBuildingGeometrySteps(Chapter chapter,
                                                                Vector3[] points,
                                                                double height)
        {
            // Polygon buildings take a fixed array of points rather than a callback. The scene
            // clicks, the height and the editor finish all come from
            // AppendExtrudedGeometryVectorSteps.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddBuildingGeometry));

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Building_InteractivePolygonBuildingGeometryFactory");

                chapter.AddCommandStepWithMove<Building.Wizard.Data>("GoNext");
            }

            chapter.AppendExtrudedGeometryVectorSteps(points, height);

            using (chapter.RecordViewModelEditation<Building.Wizard.Data>())
            {
                chapter.AddCommandStepWithMove<Node.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// In this chapter the user adds area without specifying any comments.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="width">Width of the area to set or 0 to leave the default value.</param>
        /// <param name="depth">Depth of the area to set or 0 to leave the default value.</param>
        public static Chapter AppendAddAreaChapterWithoutComments(Tutorial tutorial,
                                                                       double width = 20.0,
                                                                       double depth = 10.0)
        {
            // AddArea opens the wizard, and the rectangle area factory is chosen by id before
            // GoNext.
            Chapter chapter = tutorial.AddChapter();

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddArea));

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Area_RectangleFactory");

                chapter.AddCommandStepWithMove<Node.Wizard.Data>("GoNext");

                // Width and depth are set only when both are positive; a zero or negative value in
                // either leaves both at the factory defaults. For example, width 20 with depth 0
                // appends no dimension steps.
                if (width > 0.0 && depth > 0.0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.AreaWidth"));
                    // The factory is cast to Area.Factories.RectangleFactory, so the wizard page
                    // must still hold that factory when the step runs, or the assignment throws.
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Area.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Area.Factories.RectangleFactory).AreaWidth = width);

                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.AreaDepth"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Area.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Area.Factories.RectangleFactory).AreaDepth = depth);
                }

                chapter.AddCommandStepWithMove<Area.Wizard.Data>("Finish");
            }

            return chapter;
        }

        /// <summary>
        /// In this chapter the user adds standard-shaped room without specifying any comments.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="roomHeight">Height of the room to set or 0 to leave the default value.</param>
        /// <param name="roomWidth">Width of the room to set or 0 to leave the default value.</param>
        /// <param name="roomDepth">Depth of the room to set or 0 to leave the default value.</param>
        public static Chapter AppendAddRoomChapterWithoutComments(this Tutorial tutorial,
                                                                       double roomHeight = 2.8,
                                                                       double roomWidth = 10.0,
                                                                       double roomDepth = 8.0)
        {
            // AddRoom opens the wizard, and the cuboid room factory is chosen and the wizard
            // advanced before the optional size steps.
            Chapter chapter = tutorial.AddChapter();

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRoom));

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Room_CuboidFactory");

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("GoNext");

                // Unlike the building and area chapters, each room dimension is checked on its
                // own, and a non-positive value skips only that dimension's pair of steps. For
                // example, roomHeight 0 with the default width 10 and depth 8 appends only the
                // width and depth steps, four in all.
                if (roomHeight > 0.0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.RoomHeight"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Room.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Room.Factories.CuboidFactory).RoomHeight = roomHeight);
                }

                if (roomWidth > 0.0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.RoomWidth"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Room.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Room.Factories.CuboidFactory).RoomWidth = roomWidth);
                }

                if (roomDepth > 0.0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.RoomDepth"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Room.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Room.Factories.CuboidFactory).RoomDepth = roomDepth);
                }

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("Finish");
            }

            return chapter;
        }

        /// <summary>
        /// In this chapter the user adds cuboid-shaped room with specified size.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="getCorners">Function to obtain the input values of room's corners.</param>
        /// <param name="height">Height of the room.</param>
        public static void AppendAddRoomSteps(Chapter chapter,
                                              Func<Chapter, Vector3[]> getCorners,
                                              double height)
        {
            // For the interactive cuboid room, the corners are clicked in the scene between two
            // recording scopes. The height is then set in the wizard, not in the scene editor as
            // with building geometry.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRoom));

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Room_InteractiveCuboidFactory");

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("GoNext");
            }

            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[0]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[1]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.RoomHeight"));
                // Height has no zero check here, so the value is always written. The cast targets
                // InteractiveCuboidFactory, the factory chosen above.
                chapter.AddStep(ch => (ch.Tutorial.ViewModel<Room.Wizard.Data>()
                                   .NodeFactoryPage.NodeFactory as Room.Factories.InteractiveCuboidFactory).RoomHeight = height);

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// In this chapter the user adds standard-shaped simple room.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="roomHeight">Height of the room to set or 0 to leave the default value.</param>
        /// <param name="roomWidth">Width of the room to set or 0 to leave the default value.</param>
        /// <param name="roomDepth">Depth of the room to set or 0 to leave the default value.</param>
        public static Chapter AppendAddRoomChapter(this Tutorial tutorial, double roomHeight = 2.8, double roomWidth = 10.0, double roomDepth = 8.0)
        {
            // Reuses the comment-free room chapter, then attaches the four-sentence description in
            // each language to the returned chapter. The size arguments and their zero rule pass
            // straight through.
            var chapter = AppendAddRoomChapterWithoutComments(tutorial, roomHeight, roomWidth, roomDepth);

            var descriptionCS = new[]
            {
                "Nyní přidáme novou místnost.",
                "Místnost můžeme přidat několika způsoby.",
                "My pro jednoduchost vytvoříme místnost obdélníkového půdorysu.",
                "Nebudeme řešit umístění místnosti, pouze zadáme rozměry.",
            };

            var descriptionSK = new[]
            {
                "Teraz pridáme novú miestnosť.",
                "Miestnosť môžeme pridať niekoľkými spôsobmi.",
                "My pre jednoduchosť vytvoríme miestnosť obdĺžnikového pôdorysu.",
                "Nebudeme riešiť umiestnenie miestnosti, len zadáme rozmery.",
            };

            var descriptionEN = new[]
            {
                "Now we add a new room.",
                "The room can be added in several ways.",
                "To keep it simple, we will create rectangular room.",
                "We will not care about location of the room, we only enter the dimensions."
            };

            chapter.AddCommentCS(descriptionCS);
            chapter.AddCommentSK(descriptionSK);
            chapter.AddCommentEN(descriptionEN);

            return chapter;
        }

        /// <summary>
        /// The user selects a node in <see cref="ProjectTree" />.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="semantic">Semantic.</param>
        /// <param name="index">Node index.</param>
        public static void AppendSelectNodeSteps(this Chapter chapter, string semantic, int index)
        {
            // The node is looked up twice, through FindSemanticPath on the scene when each step
            // runs: once by the UI step that moves the cursor to its tree item, and once by the
            // step that writes it into SelectedItems. index must lie within the returned list or
            // the indexer throws; for example, index 1 needs at least two matching nodes.
            chapter.AddUIStep(ch =>
                              {
                                  var nodeInfo = ch.Tutorial.ProjectViewModel.Model.Scene().FindSemanticPath(semantic)[index];
                                  ch.Tutorial.MoveCursorToTreeItem(nodeInfo);
                              });
            chapter.AddStep(ch =>
                            {
                                var nodeInfo = ch.Tutorial.ProjectViewModel.Model.Scene().FindSemanticPath(semantic)[index];
                                ch.Tutorial.ProjectViewModel.Model.SelectedItems.SetFrom(nodeInfo);
                            });
        }

        /// <summary>
        /// The user selects a node in the current rooms in <see cref="ProjectTree" />.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="semantic">Semantic.</param>
        /// <param name="index">Node index.</param>
        public static void AppendSelectNodeStepsInRoom(this Chapter chapter, string semantic, int index)
        {
            // Works like AppendSelectNodeSteps, but the semantic path is searched in the project's
            // CurrentRoom instead of the whole scene, so a room must be current when the steps
            // run.
            chapter.AddUIStep(ch =>
            {
                var nodeInfo = ch.Tutorial.ProjectViewModel.CurrentRoom.FindSemanticPath(semantic)[index];
                ch.Tutorial.MoveCursorToTreeItem(nodeInfo);
            });
            chapter.AddStep(ch =>
            {
                var nodeInfo = ch.Tutorial.ProjectViewModel.CurrentRoom.FindSemanticPath(semantic)[index];
                ch.Tutorial.ProjectViewModel.Model.SelectedItems.SetFrom(nodeInfo);
            });
        }


        /// <summary>
        /// In this chapter the user adds polygon-shaped simple room.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="points">Vector points.</param>
        /// <param name="height">Height of the room.</param>
        public static void AppendAddPolyonRoomSteps(this Chapter chapter, Vector3[] points, double height)
        {
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRoom));

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("Room_InteractivePolygonFactory");

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("GoNext");
            }

            // Each point becomes a Vector3Step followed by a click, and one more click follows the
            // loop. For n points that makes 2n + 1 steps, so four points give nine. The points are
            // fixed when the chapter is built.
            foreach (var point in points)
            {
                chapter.Steps.Add(new Vector3Step(point));
                chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            }

            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            using (chapter.RecordViewModelEditation<Room.Wizard.Data>())
            {
                // Any nonzero height, negative values included, is written to the room factory;
                // exactly zero keeps the factory's own height. The wizard's factory is cast to
                // Room.Factories.Factory for the assignment.
                if (height != 0)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty("NodeFactory.RoomHeight"));
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<Room.Wizard.Data>()
                                       .NodeFactoryPage.NodeFactory as Room.Factories.Factory).RoomHeight = height);
                }

                chapter.AddCommandStepWithMove<Room.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// Adds a rectangular ceiling opening in the current room. The two clicks sit at offsets
        /// (1, 0, 0.5) and (2.5, 0, 3) from the room's global bounding box MinCorner. With
        /// MinCorner at (0, 0, 0), the clicks land at (1, 0, 0.5) and (2.5, 0, 3), spanning 1.5
        /// along X1 and 2.5 along X3. The chapter ends by switching to the perspective camera.
        /// </summary>
        public static void AddOpeningToCeilingChapter(this Tutorial tutorial)
        {
            Chapter addOpeningToCeiling = tutorial.AddChapter();

            addOpeningToCeiling.AddCommentCS("V dalším kroku přidáme zenitní světlík.");
            addOpeningToCeiling.AddCommentSK("V ďalšom kroku pridáme zenitní svetlík.");
            addOpeningToCeiling.AddCommentEN("In the next step we will add rooflight.");

            addOpeningToCeiling.AddEmptyStep();

            addOpeningToCeiling.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToCeiling));
            // The bounding box is read when each move step runs, so both points follow whichever
            // room is current at that moment.
            addOpeningToCeiling.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MinCorner + new Vector3(1.0, 0.0, 0.5)));
            addOpeningToCeiling.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToCeiling.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MinCorner + new Vector3(2.5, 0.0, 3.0)));
            addOpeningToCeiling.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToCeiling.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));

        }

        /// <summary>
        /// Adds a wall opening whose two clicks share the bounding box MaxCorner's X1 and X2 and
        /// differ only in X3, by 0.5 and 3.5 below it. With MaxCorner at (10, 2.8, 8), the clicks
        /// are (10, 2.8, 7.5) and (10, 2.8, 4.5), three units apart. A perspective camera step
        /// closes the chapter.
        /// </summary>
        public static void AddOpeningToRightWallChapter(this Tutorial tutorial)
        {
            Chapter addOpeningToRightWall = tutorial.AddChapter();

            addOpeningToRightWall.AddCommentCS("V dalším kroku přidáme ještě jedno okno, tentokrát do stěny.");
            addOpeningToRightWall.AddCommentSK("V ďalšom kroku pridáme ešte jedno okno, tentoraz do steny.");
            addOpeningToRightWall.AddCommentEN("In the next step we will add yet another opening, this time to the wall.");

            addOpeningToRightWall.AddEmptyStep();

            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToWall));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MaxCorner - new Vector3(0.0, 0.0, 0.5)));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MaxCorner - new Vector3(0.0, 0.0, 3.5)));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));

        }

        /// <summary>
        /// Like the previous chapter, but the offsets run along X1 with X3 held at MaxCorner. A
        /// MaxCorner of (10, 2.8, 8) gives clicks at (9.5, 2.8, 8) and (6.5, 2.8, 8).
        /// </summary>
        public static void AddOpeningToBottomWallChapter(this Tutorial tutorial)
        {
            Chapter addOpeningToRightWall = tutorial.AddChapter();

            addOpeningToRightWall.AddCommentCS("Nyní přidáme okno do jižní stěny.");
            addOpeningToRightWall.AddCommentSK("Teraz pridáme okno do južnej steny.");
            addOpeningToRightWall.AddCommentEN("Now we add a window to the south wall.");

            addOpeningToRightWall.AddEmptyStep();

            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToWall));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MaxCorner - new Vector3(0.5, 0.0, 0.0)));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.MoveCursorToPoint(ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox.MaxCorner - new Vector3(3.5, 0.0, 0.0)));
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));
        }

        /// <summary>
        /// Appends steps for adding opening to wall.
        /// </summary>
        public static void AddOpeningToWallSteps(this Chapter chapter, Vector3 firstPoint, Vector3 secondPoint)
        {
            // Unlike the opening chapters, the two points are fixed when the steps are built. No
            // comments, empty step or camera switch are added, so the caller controls the
            // surrounding chapter.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToWall));
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(firstPoint));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(secondPoint));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
        }

        /// <summary>
        /// The points are built from the bounding box one component at a time: X1 is MaxCorner.X1
        /// minus 0.5, then minus 3.5; X3 is MinCorner.X3; and X2 is 0 whatever the box. For a box
        /// from (0, 0, 0) to (10, 2.8, 8), the clicks land at (9.5, 0, 0) and (6.5, 0, 0).
        /// </summary>
        public static void AddOpeningToTopWallChapter(this Tutorial tutorial)
        {
            Chapter addOpeningToRightWall = tutorial.AddChapter();

            addOpeningToRightWall.AddCommentCS("V tomto kroku přidáme okno do severní stěny.");
            addOpeningToRightWall.AddCommentSK("V tomto kroku pridáme okno do severnej steny.");
            addOpeningToRightWall.AddCommentEN("In this step we will add a window in the north wall.");

            addOpeningToRightWall.AddEmptyStep();

            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRectangleOpeningToWall));
            addOpeningToRightWall.AddStep(ch =>
                                          {
                                              var boundingBox = ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
                                              ch.Tutorial.MoveCursorToPoint(new Vector3(boundingBox.MaxCorner.X1 - 0.5, 0.0, boundingBox.MinCorner.X3));
                                          });
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddStep(ch =>
                                          {
                                              var boundingBox = ch.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
                                              ch.Tutorial.MoveCursorToPoint(new Vector3(boundingBox.MaxCorner.X1 - 3.5, 0.0, boundingBox.MinCorner.X3));
                                          });
            addOpeningToRightWall.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            addOpeningToRightWall.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetPerspectiveCamera));

        }

        /// <summary>
        /// The user adds an evaluated points group to the project.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="observedValueFactoryName">
        /// Factory name of the chosen <see cref="IEvaluatedPointValue" />. If null evaluated points group will
        /// not be added.
        /// </param>
        /// <param name="factoryId"><see cref="LorsaRa.Modelling.Scene.Nodes.Factories.NodeFactory{TVector}" /> id.</param>
        /// <exception cref="ArgumentException">
        /// Factory id is invalid (null or contains "Interactive").
        /// </exception>
        public static void AddEvaluatedPointsGroupSteps(this Chapter chapter,
                                                        string? observedValueFactoryName,
                                                        string factoryId = "EvaluatedPointsGroups_GridEvaluatedPointsGroupInRoomFactory")
        {
            // The check runs when the steps are built, not when they run. A null id, or one
            // containing Interactive (compared case-sensitively), throws ArgumentException at
            // once. Interactive factories are used by the rectangle and surface methods below,
            // which insert scene clicks between the wizard pages.
            var isFactoryInteractive = factoryId == null || factoryId.Contains("Interactive");

            if (isFactoryInteractive)
            {
                throw new ArgumentException($"Factory id is invalid: {factoryId}.");
            }

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddEvaluatedPointsGroup));

            using (chapter.RecordViewModelEditation<EvaluatedPointsGroups.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps(factoryId);

                chapter.AddCommandStepWithMove<Node.Wizard.Data>("GoNext");

                // With a null observedValueFactoryName, the observed-value steps are left out and
                // the wizard goes straight to Finish.
                if (observedValueFactoryName != null)
                {
                    chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(EvaluatedPointsGroups.Helper.ObservedValueProperty));
                    // Opens the drop-down of the ComboBox found inside the highlighted element; if
                    // nothing is highlighted, the step does nothing.
                    chapter.AddUIStep(ch =>
                                      {
                                          var uIElement = ch.Tutorial.GetHighlightedElement();
                                          if (uIElement != null)
                                          {
                                              uIElement.FindChild<System.Windows.Controls.ComboBox>().IsDropDownOpen = true;
                                          }
                                      });
                    chapter.AddUIStep(ch =>
                                      {
                                          // The cursor moves to the element whose data context is
                                          // the IEvaluatedPointValue factory that the model
                                          // returns for the given name.
                                          var observedValueFactory = ch.Tutorial.ProjectViewModel.Model.GetFactory<IEvaluatedPointValue>(observedValueFactoryName);
                                          ch.Tutorial.MoveCursorToDataContext(observedValueFactory);
                                      });
                    chapter.AddStep(ch =>
                                    {
                                        var data = ch.Tutorial.ViewModel<EvaluatedPointsGroups.Wizard.Data>();
                                        // The value itself goes through
                                        // SetObservedValueIfNeccessary, which replaces the node's
                                        // current observed value only when the Id differs.
                                        SetObservedValueIfNeccessary(ch.Tutorial, observedValueFactoryName, data);
                                    });
                }

                chapter.AddCommandStepWithMove<Node.Wizard.Data>("Finish");
            }
        }

        public static Chapter AddEvaluatedPointsGroupDefinedByRectangle(this Tutorial tutorial, string? observedValueFactoryName, double height, Func<Chapter, Vector3[]> getCorners)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddEmptyStep();
            // The chapter opens with an empty step and otherwise holds only the steps from
            // AddRectangleEvaluatedPointsGroupSteps. It is returned so the caller can add
            // comments.
            chapter.AddRectangleEvaluatedPointsGroupSteps(observedValueFactoryName, height, getCorners);
            return chapter;
        }

        public static void AddRectangleEvaluatedPointsGroupSteps(this Chapter chapter, string? observedValueFactoryName, double height, Func<Chapter, Vector3[]> getCorners)
        {
            // This path always uses the interactive rectangle factory. The two rectangle corners
            // are clicked in the scene after GoNext, outside any recording scope.
            const string gridType = "EvaluatedPointsGroups_InteractiveRectangleFactory";

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddEvaluatedPointsGroup));

            using (chapter.RecordViewModelEditation<EvaluatedPointsGroups.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps(gridType);

                chapter.AddCommandStepWithMove<EvaluatedPointsGroups.Wizard.Data>("GoNext");
            }

            AddRectangleSteps(chapter, getCorners);

            using (chapter.RecordViewModelEditation<EvaluatedPointsGroups.Wizard.Data>())
            {
                // After drawing, the observed value is set only if a factory name is given, and
                // the grid height only if height is nonzero; either part can be skipped on its
                // own. In this method the cursor moves use AddStep rather than AddUIStep.
                if (observedValueFactoryName != null)
                {
                    chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(EvaluatedPointsGroups.Helper.ObservedValueProperty));
                    chapter.AddStep(ch =>
                    {
                        var data = ch.Tutorial.ViewModel<EvaluatedPointsGroups.Wizard.Data>();
                        SetObservedValueIfNeccessary(ch.Tutorial, observedValueFactoryName, data);
                    });
                }

                if (height != 0)
                {
                    chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(GridNodeOnSurfaceFactory.HeightProperty));
                    // The wizard's Node is cast to GridNodeOnSurfaceFactory, and the height is
                    // assigned on that node.
                    chapter.AddStep(ch => (ch.Tutorial.ViewModel<EvaluatedPointsGroups.Wizard.Data>().Node as GridNodeOnSurfaceFactory).Height = height);
                }

                chapter.AddCommandStepWithMove<EvaluatedPointsGroups.Wizard.Data>("Finish");
            }
        }

        /// <summary>
        /// For a surface-based group, the interactive selector factory is chosen, and a single
        /// scene click at getPoint(ch) picks the surface. The optional observed value is set before
        /// Finish; this variant has no height step.
        /// </summary>
        public static Chapter AddEvaluatedPointsGroupDefinedBySurface(this Tutorial tutorial, string? observedValueFactoryName, Func<Chapter, Vector3> getPoint)
        {
            var chapter = tutorial.AddChapter();

            chapter.AddEmptyStep();

            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddEvaluatedPointsGroup));

            using (chapter.RecordViewModelEditation<EvaluatedPointsGroups.Wizard.Data>())
            {
                chapter.AddNodeFactorySteps("EvaluatedPointsGroups_InteractiveSelectorFactory");

                chapter.AddCommandStepWithMove<EvaluatedPointsGroups.Wizard.Data>("GoNext");
            }

            AddPointSelectionStep(chapter, getPoint);

            using (chapter.RecordViewModelEditation<EvaluatedPointsGroups.Wizard.Data>())
            {
                if (observedValueFactoryName != null)
                {
                    chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(EvaluatedPointsGroups.Helper.ObservedValueProperty));
                    chapter.AddStep(ch =>
                    {
                        var data = ch.Tutorial.ViewModel<EvaluatedPointsGroups.Wizard.Data>();
                        SetObservedValueIfNeccessary(ch.Tutorial, observedValueFactoryName, data);
                    });
                }

                chapter.AddCommandStepWithMove<EvaluatedPointsGroups.Wizard.Data>("Finish");
            }

            return chapter;
        }

        /// <summary>
        /// Edits the grid spacing of an existing group rather than a wizard: both values go to the
        /// first entry of SelectedItems, cast to GridNodeFactory&lt;Vector3&gt;. A matching node
        /// must already be selected, for example through AppendSelectNodeSteps. With an empty
        /// selection the indexer throws; with another type the cast gives null and the assignment
        /// throws.
        /// </summary>
        public static void AddSetEvaluatedPointsGroupSteps(Chapter chapter, double widthStep, double depthStep)
        {
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(EvaluatedPointsGroups.Helper.PointsProperty, GridNodeFactory<Vector3>.WidthStepProperty));
            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeFactory<Vector3>).WidthStep = widthStep);

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(EvaluatedPointsGroups.Helper.PointsProperty, GridNodeFactory<Vector3>.DepthStepProperty));
            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeFactory<Vector3>).DepthStep = depthStep);
        }

        /// <summary>
        /// Has the same selection requirement as AddSetEvaluatedPointsGroupSteps, but casts the
        /// first selected item to GridNodeOnSurfaceFactory and sets its left and front paddings.
        /// The cursor reaches each field through the Points property chain.
        /// </summary>
        public static void AddSetEvaluatedPointsGroupPaddings(Chapter chapter, double leftPadding, double frontPadding)
        {
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(EvaluatedPointsGroups.Helper.PointsProperty, GridNodeOnSurfaceFactory.LeftPaddingProperty));
            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeOnSurfaceFactory).LeftPadding = leftPadding);

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToPropertyChain(EvaluatedPointsGroups.Helper.PointsProperty, GridNodeOnSurfaceFactory.FrontPaddingProperty));
            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridNodeOnSurfaceFactory).FrontPadding = frontPadding);
        }

        /// <param name="chapter">Chapter.</param>
        /// <param name="points">Points.</param>
        /// <param name="height">Height of the extruded geometry.</param>
        public static void AppendExtrudedGeometryVectorSteps(this Chapter chapter,
                                                             Vector3[] points,
                                                             double height)
        {
            // For n points this appends 2n + 1 scene steps, then two height steps and two finish
            // steps, 2n + 5 in total; three points give 11 steps. The extra click after the loop
            // is appended even for an empty array.
            foreach (var point in points)
            {
                chapter.Steps.Add(new Vector3Step(point));
                chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            }

            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(EditorData<Vector3>.HeightProperty));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.EditorData.Height = height);

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand(SceneNodeFactoryEditor.FinishCommand));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.OnEnter());
        }

        public static void AppendDrawCuboidSteps(this Chapter chapter,
                                                 Func<Chapter, Vector3[]> getCorners,
                                                 double height)
        {
            // The cuboid is started through AddSceneNodeFactoryStep with CuboidNodeFactory instead
            // of a wizard. The corner, height and finish steps after it match those of the
            // interactive building methods.
            chapter.AddSceneNodeFactoryStep<CuboidNodeFactory>("Cuboid");

            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[0]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[1]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(EditorData<Vector3>.HeightProperty));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.EditorData.Height = height);

            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand(SceneNodeFactoryEditor.FinishCommand));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ActiveFactory.OnEnter());
        }

        /// <summary>
        /// Appends steps that draw a rectangle given by two corners.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="getCorners">Function to obtain the input values of rectangle's corners.</param>
        public static void AddRectangleSteps(Chapter chapter, Func<Chapter, Vector3[]> getCorners)
        {

            // Two move-and-click pairs. Each move step calls getCorners when it runs, and the
            // callback must return at least two corners.
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[0]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getCorners(ch)[1]));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
        }

        public static void AddPointSelectionStep(Chapter chapter, Func<Chapter, Vector3> getPoint)
        {
            // One move-and-click pair at the point getPoint returns when the move step runs.
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToPoint(getPoint(ch)));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonClick());
        }

        /// <summary>
        /// Appends node factory selection steps to chapter.
        /// </summary>
        /// <param name="chapter"></param>
        /// <param name="factoryId"></param>
        public static void AddNodeFactorySteps(this Chapter chapter, string factoryId)
        {
            chapter.AddUIStep(ch =>
                              {
                                  // Both steps look up the factory by exact Id among the wizard
                                  // page's AvailableNodeFactories of type Node.Factories.Factory,
                                  // at the time they run. An unknown id gives null: the UI step
                                  // then passes null to MoveCursorToDataContext, and the second
                                  // step sets NodeFactory to null.
                                  var factory = ch.Tutorial.ViewModel<Node.Wizard.Data>().NodeFactoryPage.AvailableNodeFactories.OfType<Node.Factories.Factory>().FirstOrDefault(f => f.Id == factoryId);
                                  ch.Tutorial.MoveCursorToDataContext(factory);
                              });


            chapter.AddStep(ch =>
                            {
                                var data = ch.Tutorial.ViewModel<Node.Wizard.Data>();
                                data.NodeFactoryPage.NodeFactory = data.NodeFactoryPage.AvailableNodeFactories.OfType<Node.Factories.Factory>().FirstOrDefault(factory => factory.Id == factoryId);
                            });
        }

        /// <summary>
        /// In this chapter the user computes current room.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        public static Chapter AppendComputeCurrentRoomChapter(this Tutorial tutorial)
        {
            Chapter compute = tutorial.AddChapter();

            compute.AddEmptyStep();
            compute.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.Compute));
            // The step returns whatever IsAllComputed on the project view model returns at the
            // time it runs.
            compute.AddStep(ch => ch.Tutorial.ProjectViewModel.IsAllComputed());

            return compute;
        }

        /// <summary>
        /// In this chapter the user opens computation overview.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        /// <param name="addComments">
        /// If true comment is displayed.
        /// </param>
        public static Chapter AppendComputationOverviewChapter(this Tutorial tutorial, bool addComments)
        {
            Chapter compute = tutorial.AddChapter();

            // When addComments is false, the chapter holds only the steps, which are the same in
            // both cases.
            if (addComments)
            {
                compute.AddCommentCS("Nyní zobrazíme okno s přehledem výsledků.");
                compute.AddCommentCS("Zde si můžeme zkontrolovat vypočítané hodnoty z celého projektu.");
                compute.AddCommentCS("Pokud má veličina přiřazenu limitní hodnotu, můžeme zkontrolovat, jestli výsledek vyhovuje požadavku.");
                compute.AddCommentCS("Prázdný řádek znamená, že veličina zatím nebyla spočítána.");

                compute.AddCommentSK("Teraz zobrazíme okno s prehľadom výsledkov.");
                compute.AddCommentSK("Tu si môžeme skontrolovať vypočítané hodnoty z celého projektu.");
                compute.AddCommentSK("Pokiaľ má veličina priradenú limitnú hodnotu, môžeme skontrolovať, či výsledok vyhovuje požiadavke.");
                compute.AddCommentSK("Prázdny riadok znamená, že veličina zatiaľ nebola spočítaná.");

                compute.AddCommentEN("Now we open window with computation overview.");
                compute.AddCommentEN("Here we can check the computed values from the entire project.");
                compute.AddCommentEN("If the value has assigned limit, we can check whether the result meets the requirement.");
                compute.AddCommentEN("Blank line means, that the value has not yet been calculated.");
            }

            compute.AddEmptyStep();
            compute.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.ShowComputationOverview));

            using (compute.RecordViewModelEditation<Computations.Summary.ViewModel>())
            {
                // RecomputeAll is executed on the Results page view model. The next step returns
                // true only when the project reports all computed and the summary's PageViewModels
                // contain a Results view model. Close is then executed on the first such page
                // through First, which throws if none is present.
                compute.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand("RecomputeAll"));
                compute.AddStep(ch => ch.Tutorial.ViewModel<Computations.Summary.Results.ViewModel>().ExecuteCommand("RecomputeAll"));
                compute.AddStep(ch => ch.Tutorial.ProjectViewModel.IsAllComputed() && ch.Tutorial.ViewModel<Computations.Summary.ViewModel>().PageViewModels.OfType<Computations.Summary.Results.ViewModel>().FirstOrDefault() != null);
                compute.AddEmptyStep();
                compute.AddUIStep(ch => ch.Tutorial.MoveCursorToCommand("Close"));
                compute.AddStep(ch => ch.Tutorial.ViewModel<Computations.Summary.ViewModel>().PageViewModels.OfType<Computations.Summary.Results.ViewModel>().First().ExecuteCommand("Close"));
            }

            return compute;
        }

        /// <summary>
        /// In this chapter the user print documentation.
        /// </summary>
        /// <param name="tutorial">Tutorial.</param>
        public static void AppendReportPrintChapter(this Tutorial tutorial)
        {
            // Without a running WPF Application, the method returns before AddChapter, so the
            // tutorial gets no print chapter at all.
            if (System.Windows.Application.Current == null)
            {
                return;
            }

            Chapter print = tutorial.AddChapter();

            print.AddCommentCS("Nyní si ukážeme jak tisknout dokumentaci.");
            print.AddCommentCS("Nastavením správné tiskárny můžeme vytvořit PDF nebo XPS dokument.");
            print.AddCommentCS("Části tisku, které pro nás nejsou důležité můžeme vypnout.");
            print.AddCommentCS("Některé položky tisku můžeme detailně nastavit.");

            print.AddCommentSK("Teraz si ukážeme ako tlačiť dokumentáciu.");
            print.AddCommentSK("Nastavením správnej tlačiarne môžeme vytvoriť PDF alebo XPS dokument.");
            print.AddCommentSK("Časti tlače, ktoré pre nás nie sú dôležité môžeme vypnúť.");
            print.AddCommentSK("Niektoré položky tlače môžeme detailne nastaviť.");

            print.AddCommentEN("Now we will try to print documentation.");
            print.AddCommentEN("By choosing the right printer we can create PDF or XPS document.");
            print.AddCommentEN("We can disable parts of the documentation which are not important to us.");
            print.AddCommentEN("Some of the items we can configure with greater details.");

            print.AddEmptyStep();

            print.AddStep(ch => ch.Tutorial.MoveCursorToCommand(nameof(ProjectViewModel.Print)));
            print.AddStep(ch => ch.Tutorial.ProjectViewModel.ExecuteCommand(nameof(ProjectViewModel.Print)));
            // Returns false while no ReportViewViewModel is available or its FlowDocument is still
            // null; the null-conditional keeps a missing view model from throwing.
            print.AddStep(ch => ch.Tutorial.ViewModel<ReportViewViewModel>()?.FlowDocument != null);
            print.AddEmptyStep();

            // These four steps only point at the printer, margin, range and items settings. No
            // setting is changed before Back leaves the report view.
            print.AddStep(ch => ch.Tutorial.MoveCursorToProperty(ReportSettingsData.PrinterProperty));
            print.AddStep(ch => ch.Tutorial.MoveCursorToProperty(ReportSettingsData.PageMarginProperty));
            print.AddStep(ch => ch.Tutorial.MoveCursorToProperty(ReportSettingsData.PrintRangeProperty));
            print.AddStep(ch => ch.Tutorial.MoveCursorToProperty(ReportSettings.ItemsProperty));

            print.AddCommandStepWithMove<ReportViewViewModel>(nameof(ReportViewViewModel.Back));
        }

        /// <summary>
        /// Zoom camera to specified boundaries.
        /// </summary>
        /// <param name="chapter">Chapter.</param>
        /// <param name="minCorner">First corner of the boundaries.</param>
        /// <param name="maxCorner">Last corner of the boundaries.</param>
        public static void AddZoomCameraSteps(this Chapter chapter, Vector3 minCorner, Vector3 maxCorner)
        {
            // The zoom box is built from the two corners captured when the steps are built.
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ZoomCamera(BoundingBox.FromCorners(minCorner, maxCorner)));

            // The wait step for the camera animation is added only when a WPF application is
            // running.
            if (System.Windows.Application.Current != null)
            {
                // Wait for animation to be finnished
                chapter.AddStep(ch =>
                                {
                                    // ReSharper disable once ConstantConditionalAccessQualifier
                                    var camera = ch.Tutorial.ProjectViewModel.SceneEditor.CurrentRenderWindow?.SceneViewer?.Camera; 
                                    // Returns true when there is no camera to check or when the
                                    // AnimationManager holds no animation for the camera.
                                    return camera == null || ch.Tutorial.ProjectViewModel.AnimationManager.GetObjectAnimation<IObjectAnimation>(camera) == null;
                                });
            }
        }

        /// <summary>
        /// Points at the element named _toggleResultsOverviewCheckBox, then sets IsEnabled on
        /// ResultsOverviewViewModel directly instead of clicking the box.
        /// </summary>
        public static void AppendEnableResultsOverviewSteps(this Chapter chapter)
        {
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorTo("_toggleResultsOverviewCheckBox"));
            chapter.AddStep(ch => ch.Tutorial.ProjectViewModel.ResultsOverviewViewModel.IsEnabled = true);
        }

        /// <summary>
        /// Points at the element named _itemsAreSelectedCheckBox, then writes ItemsAreEnabled on
        /// SelectedItemsViewModel through the guarded step below.
        /// </summary>
        public static void AppendSetItemsAreEnabledSteps(this Chapter chapter, bool itemsAreEnabled)
        {
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorTo("_itemsAreSelectedCheckBox"));

            // Set itemsAreEnabled if not regenerating to prevent errors.
            chapter.AddStep(ch =>
                            {
                                // While WillRegenerate is true, the step returns false and leaves
                                // ItemsAreEnabled unchanged; it returns true only after writing
                                // the value.
                                if (ch.Tutorial.ProjectViewModel.SelectedItemsViewModel.WillRegenerate)
                                {
                                    return false;
                                }

                                ch.Tutorial.ProjectViewModel.SelectedItemsViewModel.ItemsAreEnabled = itemsAreEnabled;
                                return true;
                            });
        }

        /// <summary>
        /// Gets the parent neutral <see cref="CultureInfo" /> if necessary.
        /// </summary>
        /// <param name="culture"><see cref="CultureInfo" />.</param>
        /// <returns>Neutral <see cref="CultureInfo" />.</returns>
        public static CultureInfo GetNeutralCulture(this CultureInfo culture)
        {
            // Specific cultures are mapped one level up to their Parent, so cs-CZ becomes cs and
            // sk-SK becomes sk. A culture that is already neutral comes back unchanged.
            if (!culture.IsNeutralCulture)
            {
                return culture.Parent;
            }

            return culture;
        }

        /// <summary>
        /// Creates a remote absolute path using tutorial id and culture info.
        /// </summary>
        /// <param name="tutorialId">Tutorial identifier.</param>
        /// <param name="culture"><see cref="CultureInfo" />.</param>
        /// <returns>New remote absolute path.</returns>
        public static string CreateRemoteFolderPath(string tutorialId, CultureInfo culture)
        {
            // The path joins RemoteDataPath, Tutorials, the tutorial id and the neutral two-letter
            // language name with Path.Combine; for culture sk-SK the last segment is sk.
            // Path.Combine lets a rooted segment replace everything before it, so a rooted
            // tutorialId would drop the base and Tutorials parts.
            var folderPath = Path.Combine(DeploymentManager.Instance.RemoteDataPath, "Tutorials", tutorialId, culture.GetNeutralCulture().TwoLetterISOLanguageName);
            return folderPath;
        }

        /// <summary>
        /// Creates a local absolute path using tutorial id and culture info.
        /// </summary>
        /// <param name="tutorialId">Tutorial identifier.</param>
        /// <param name="culture"><see cref="CultureInfo" />.</param>
        /// <returns>New local absolute path.</returns>
        public static string CreateLocalFolderPath(string tutorialId, CultureInfo culture)
        {
            // Uses the same layout as CreateRemoteFolderPath but starts at PluginDataDirectory, so
            // local and remote folders differ only in their base directory.
            var folderPath = Path.Combine(DeploymentManager.Instance.PluginDataDirectory, "Tutorials", tutorialId, culture.GetNeutralCulture().TwoLetterISOLanguageName);
            return folderPath;
        }

        /// <summary>
        /// Sets new adorner from <see cref="HighlightAdorner" /> with a target element.
        /// </summary>
        /// <param name="target">Target element.</param>
        public static void SetAdornerTo(UIElement? target)
        {
            // A null target returns before AdornerManager is called, so the adorner currently set
            // there stays as it is.
            if (target == null)
            {
                return;
            }

            var highlightAdorner = new HighlightAdorner(target);
            // The highlight is drawn with a pen of width 3 in BuildingDesignRed, and the new
            // adorner is handed to the shared AdornerManager instance.
            highlightAdorner.Pen = new Pen(BuildingDesign.Helper.BuildingDesignRed, 3.0);
            AdornerManager.Instance.SetAdorner(highlightAdorner);
        }

        /// <summary>
        /// Animates cursor to a destination.
        /// </summary>
        /// <param name="position">Destination.</param>
        public static void SetCursorPosition(Point position)
        {
            // Needs a running Application with a MainWindow: the null-forgiving operator adds no
            // check, so a null window throws when GetValue is called. The animation starts from
            // the value last stored in CursorPositionProperty on the main window; before any
            // animation, that is the Point default (0, 0).
            var mainWindow = Application.Current?.MainWindow;
            var currentPosition = (Point) mainWindow!.GetValue(CursorPositionProperty);

            // The animation lasts 80 percent of CursorPositionAnimationDuration, rounded by
            // Convert.ToInt32. The default 1000 gives 800 ms; 1001 gives 800.8, which rounds to
            // 801.
            var duration = Convert.ToInt32(CursorPositionAnimationDuration * 0.8);

            // FillBehavior.HoldEnd keeps the final point as the property's value after the
            // animation, so the next call starts where this one stopped. CubicEase with EaseOut
            // moves fast at first and slows near the target.
            var pAnimation = new PointAnimation(currentPosition, position, new Duration(new TimeSpan(0, 0, 0, 0, duration)), FillBehavior.HoldEnd)
                             {
                                 EasingFunction = new CubicEase
                                                  {
                                                      EasingMode = EasingMode.EaseOut
                                                  }
                             };

            // Targeting the attached property on the main window is what moves the real cursor.
            // Every animated change raises OnCursorPositionChanged, which passes the point through
            // SetPosition to SetCursorPos. A new Storyboard is created for each call.
            Storyboard.SetTarget(pAnimation, mainWindow);
            Storyboard.SetTargetProperty(pAnimation, new PropertyPath(CursorPositionProperty));

            var storyboard = new Storyboard();
            storyboard.Children.Add(pAnimation);
            storyboard.Begin();
        }

        /// <summary>
        /// Registers attached property to be able to animate cursor position.
        /// </summary>
        public static readonly DependencyProperty CursorPositionProperty = DependencyProperty.RegisterAttached("CursorPosition",
                                                                                                                typeof(Point),
                                                                                                                typeof(Tutorial),
                                                                                                                new PropertyMetadata(OnCursorPositionChanged));

        /// <summary>
        /// Gets point on screen for an element.
        /// </summary>
        /// <param name="uiElement">UI element.</param>
        /// <param name="point">Absolute point result value.</param>
        /// <returns>False if new point cannot be determined. Otherwise true.</returns>
        public static bool GetPointOnScreen(this UIElement uiElement, out Point point)
        {
            // Uses the point (10, 10) in the element's coordinates, so the result lies just inside
            // its top-left corner rather than on the edge.
            return uiElement.GetPointOnScreen(new Point(10.0, 10.0), out point);
        }

        /// <summary>
        /// Gets point on screen for an element.
        /// </summary>
        /// <param name="uiElement">UI element.</param>
        /// <param name="point">Point.</param>
        /// <param name="result">Absolute point result value.</param>
        /// <returns>False if new point cannot be determined. Otherwise true.</returns>
        public static bool GetPointOnScreen(this UIElement uiElement, Point point, out Point result)
        {
            // PointToScreen throws when the element is not connected to a presentation source, for
            // example before it is shown. In that case the exception is logged, result is set to
            // (0, 0) and the method returns false.
            try
            {
                result = uiElement.PointToScreen(point);
                return true;
            }
            catch (Exception ex)
            {
                ApplicationLog.Instance.AddException(ex);
                result = new Point();
                return false;
            }
        }

        /// <summary>
        /// Brings element to visible area and gets its absolute position.
        /// </summary>
        /// <param name="uiElement">UI element.</param>
        /// <param name="point">Point.</param>
        /// <returns>Absolute point result value.</returns>
        public static Point BringIntoViewAndScrollNicely(UIElement uiElement, Point point)
        {
            // Only a FrameworkElement is handled; any other UIElement gets the given point back
            // unchanged. After BringIntoView, the nearest ScrollViewer ancestor that has
            // scrollable height may be scrolled further by the offset from GetVerticalOffset.
            if (uiElement is FrameworkElement)
            {
                var element = (FrameworkElement) uiElement;

                element.BringIntoView();

                var parent = element.FindParent<System.Windows.Controls.ScrollViewer>();
                if (parent != null && parent.ScrollableHeight > 0)
                {
                    var elemScrollGap = GetVerticalOffset(element, parent);

                    // Only a positive gap causes scrolling; a zero or negative result from
                    // GetVerticalOffset leaves both the viewer and the point unchanged.
                    if (elemScrollGap > 0)
                    {
                        // If the control isn't in the viewport...
                        var oldParentScrollOffset = parent.VerticalOffset;
                        parent.ScrollToVerticalOffset(elemScrollGap);

                        // Update the location in the case the parent scrolled
                        element.GetPointOnScreen(out point);
                        // The point is first reread from the element's screen position, which is
                        // (0, 0) if that lookup fails, and then shifted by the old offset minus
                        // the gap. With an old offset of 0 and a gap of 120, Y drops by 120.
                        point.Y += oldParentScrollOffset - elemScrollGap;
                    }
                }
            }

            return point;
        }

        /// <summary>
        /// Returns 0 for null input or when the element's reference point lies inside the accepted
        /// band of the viewport, and a proportional offset otherwise. The reference point is at
        /// half the element's height, or at 10 when the element is taller than 400, translated into
        /// the scroll viewer's coordinates.
        /// </summary>
        public static double GetVerticalOffset(FrameworkElement? frameworkElement, System.Windows.Controls.ScrollViewer? scrollViewer)
        {
            if (frameworkElement == null || scrollViewer == null)
            {
                return 0.0;
            }

            // Assume in middle
            var topRequested = frameworkElement.ActualHeight / 2;
            if (topRequested > 200)
            {
                topRequested = 10;
            }

            var point = frameworkElement.TranslatePoint(new Point(0, topRequested), scrollViewer);
            // The element counts as out of view when its reference Y is below three quarters of
            // the viewport height or above topRequested. Example: ScrollableHeight 600,
            // ActualHeight 400 and an element 40 high (topRequested 20); a translated Y of 350
            // exceeds 300, giving 600 × 350 / 1000 = 210. A negative Y gives a negative result,
            // which BringIntoViewAndScrollNicely does not act on.
            if (point.Y > scrollViewer.ActualHeight * 0.75 || point.Y < topRequested)
            {
                return scrollViewer.ScrollableHeight * (point.Y / (scrollViewer.ScrollableHeight + scrollViewer.ActualHeight));
            }

            return 0.0;
        }

        /// <summary>
        /// Searches the current window, or the main window when the tutorial window is current, for
        /// a child of type T. Returns null when no window is current.
        /// </summary>
        public static T? GetUIElement<T>() where T : System.Windows.UIElement
        {
            var window = GetCurretWindowExceptTutorialViewModel();

            if (window == null)
            {
                return default;
            }

            return window.FindChild<T>();
        }

        public static Window? GetCurretWindowExceptTutorialViewModel()
        {
            var window = LorsaRa.UI.WPF.Helper.GetCurrentWindow();

            if (window == null)
            {
                return null;
            }

            // A window whose Tag equals the string TutorialWindow is replaced by the application's
            // MainWindow, so lookups run in the application rather than in the tutorial's own
            // window.
            if (Equals("TutorialWindow", window.Tag))
            {
                return System.Windows.Application.Current!.MainWindow;
            }

            return window;
        }

        public static bool IsTutorialWindow(Window? window)
        {
            // For a null window, the null-conditional yields a null Tag, which does not equal the
            // string, so the result is false.
            return Equals("TutorialWindow", window?.Tag);
        }

        public static void AppendExpandComboBoxStep(this Chapter chapter)
        {
            // Passes the method group, so the open or close runs when the step runs, against
            // whatever element is highlighted at that time.
            chapter.AddStep(OpenHighlightedCombobox);
        }

        public static void AppendCloseComboBoxStep(this Chapter chapter)
        {
            chapter.AddStep(CloseHighlightedComboBox);
        }

        public static void OpenHighlightedCombobox(this Chapter chapter)
        {
            var uIElement = chapter.Tutorial.GetHighlightedElement();

            if (uIElement == null)
            {
                return;
            }

            // The ComboBox is the highlighted element itself, otherwise a child found by
            // FindChild, otherwise an ancestor found by FindParent. When none is found, or nothing
            // is highlighted, the method does nothing.
            var comboBox = uIElement as System.Windows.Controls.ComboBox ?? uIElement.FindChild<System.Windows.Controls.ComboBox>(false) ?? uIElement.FindParent<System.Windows.Controls.ComboBox>();

            if (comboBox != null)
            {
                comboBox.IsDropDownOpen = true;
            }
        }

        public static void CloseHighlightedComboBox(this Chapter chapter)
        {
            var uIElement = chapter.Tutorial.GetHighlightedElement();

            if (uIElement == null)
            {
                return;
            }

            // Uses the same lookup order as OpenHighlightedCombobox, but closes the drop-down.
            var comboBox = uIElement as System.Windows.Controls.ComboBox ?? uIElement.FindChild<System.Windows.Controls.ComboBox>(false) ?? uIElement.FindParent<System.Windows.Controls.ComboBox>();

            if (comboBox != null)
            {
                comboBox.IsDropDownOpen = false;
            }
        }

        public static void AddRotateToPointSteps(Chapter chapter, System.Func<Chapter, Vector3> getPoint)
        {
            // The command step is named after DirectionPointRotator and gets a callback that
            // returns the first DirectionPointRotator among the project view model's Observers;
            // First throws if there is none. The callback reads chapter, captured from this
            // method, rather than the step's own argument.
            chapter.AddCommandStepWithMove<ProjectViewModel>(typeof(DirectionPointRotator).Name,
                                                             () => chapter.Tutorial.ProjectViewModel.Observers.OfType<DirectionPointRotator>().First());

            // Rotation is done as a drag: one step presses the left button and moves the cursor to
            // getPoint(ch), and the next releases the button and executes StopManipulating.
            chapter.AddStep(ch =>
                            {
                                ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonDown();
                                ch.Tutorial.MoveCursorToPoint(getPoint(ch));
                            });

            chapter.AddStep(ch =>
                            {
                                ch.Tutorial.ProjectViewModel.SceneEditor.OnSceneViewerMouseLeftButtonUp();
                                ch.Tutorial.ProjectViewModel.ExecuteCommand("StopManipulating");
                            });
        }

        public static MultiCulture<string> CreateText(string csValue, string skValue, string invariantValue)
        {
            // Builds a text for three cultures: cs, the invariant culture and sk. Note that
            // invariantValue goes to CultureInfo.InvariantCulture, while the arguments arrive in
            // the order cs, sk, invariant.
            var text = new MultiCulture<string>(new CultureInfo("cs"), csValue,
                                                CultureInfo.InvariantCulture, invariantValue,
                                                new CultureInfo("sk"), skValue);

            return text;
        }

        /// <summary>
        /// Raised when <see cref="CursorPositionProperty" /> is changed.
        /// </summary>
        /// <param name="d">Element whose attached property value was changed.</param>
        /// <param name="e">Changed event data.</param>
        private static void OnCursorPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF calls this for each value the storyboard writes to CursorPositionProperty; the
            // cast holds because the property was registered with type Point.
            var newValue = (Point) e.NewValue;

            SetPosition(newValue.X, newValue.Y);
        }

        private static void SetObservedValueIfNeccessary(Tutorial tutorial, string observedValueFactoryName, EvaluatedPointsGroups.Wizard.Data data)
        {
            // A new observed value is created from the named factory on every call. It is assigned
            // only when the node holds no IEvaluatedPointValue or holds one with a different Id;
            // an existing value with the same Id is kept as it is.
            var observedValue = tutorial.ProjectViewModel.Model.CreateUsingFactory<IEvaluatedPointValue>(observedValueFactoryName);
            var obs = EvaluatedPointsGroups.Helper.ObservedValueProperty[data.Node] as IEvaluatedPointValue;
            if (obs == null || obs.Id != observedValue.Id)
            {
                EvaluatedPointsGroups.Helper.ObservedValueProperty[data.Node] = observedValue;
            }
        }

        #region Dll Import

        /// <summary>
        /// Sets new cusor position to a point.
        /// </summary>
        /// <param name="X">X position.</param>
        /// <param name="Y">Y position.</param>
        /// <returns>True if successful.</returns>
        [DllImport("User32.dll")]
        private static extern bool SetCursorPos(int X, int Y);

        #endregion Dll Import

        #region Dll Import helper methods

        /// <summary>
        /// The int casts truncate toward zero instead of rounding, so 10.9 becomes 10 and -0.5
        /// becomes 0 before the coordinates reach SetCursorPos.
        /// </summary>
        private static void SetPosition(double a, double b)
        {
            var x = (int) a;
            var y = (int) b;
            SetCursorPos(x, y);
        }

        #endregion Dll Import helper methods
    }
}
