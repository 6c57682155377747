/*
 * Builds a guided tutorial that shows how to add and configure evaluated points groups in a room,
 * and registers it in a caller's tutorial list. Add creates the Tutorial, appends shared setup
 * chapters through Helper, and then calls the private Append methods in a fixed order. Each of
 * those methods adds one chapter with narration in three languages and a sequence of steps. The
 * steps usually move the on-screen cursor to a UI element first and then change the model
 * directly. Most chapters act on the first selected project item cast to
 * GridEvaluatedPointsGroupInRoom, so they rely on an earlier chapter having selected that group.
 * Later chapters start from whatever values the earlier ones left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using LorsaRa.Common;
using LorsaRa.Common.Factories;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.Factories;
using LorsaRa.UI.WPF;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Project;

namespace BuildingDesign.Tutorials
{
    /// <summary>
    /// Defines tutorial about evaluated points groups.
    /// </summary>
    public static class EvaluatedPointsGroupsTutorial
    {
        /// <summary>
        /// Creates evaluated points group tutorial and adds it to a list of tutorials.
        /// </summary>
        /// <param name="tutorials">List of tutorials.</param>
        public static void Add(IList<Tutorial> tutorials)
        {
            // The Id check makes Add idempotent: calling it again on the same list leaves a single
            // tutorial with this Id. The guard string must stay equal to the Id passed to the
            // constructor below, or repeated calls would add duplicates.
            if (tutorials.Any(t => t.Id == "EvaluatedPointsGroups"))
                return;

            // The string array repeats the three values passed to the new-project chapter right
            // after, so both should be kept in step.
            var tutorial = new Tutorial(
                "EvaluatedPointsGroups",
                Properties.Resources.EvaluatedPointsGroups,
                new DateTime(2017, 05, 03),
                new[] { "Velnora", "Wdls", "EN17037" });

            Helper.AppendNewProjectSimpleChapter(tutorial, "Velnora", "Wdls", "EN17037");

            // The "without comments" helper lets this method supply its own three-language
            // narration; the three numbers are passed to it unchanged.
            var chapter = Helper.AppendAddRoomChapterWithoutComments(tutorial, 2.8, 10.0, 8.0);
            chapter.AddCommentCS("Do projektu nejprve přidáme prázdnou místnost.");
            chapter.AddCommentSK("Do projektu najprv pridáme prázdnu miestnosť.");
            chapter.AddCommentEN("First we add an empty room to the project.");

            // The key string tells the shared helper which factory adds the first group, the one
            // that fills the whole room.
            chapter = tutorial.AddChapter();
            Helper.AddEvaluatedPointsGroupSteps(chapter, null, "EvaluatedPointsGroups_GridEvaluatedPointsGroupInRoomFactory");
            chapter.AddCommentCS("Jako první přidáme soustavu hodnocených bodů, která vyplní celou místnost.", "Toto je nejjednodužší způsob jak přidat hodnocené body.");
            chapter.AddCommentSK("Ako prvú pridáme sústavu hodnotených bodov, ktorá vyplní celú miestnosť.", "Toto je najjednoduchšie spôsob ako pridať hodnotené bodmi.");
            chapter.AddCommentEN("First we add a evaluated points group that fills the entire room.", "This is the easiest way to add rated points.");

            // The order of these calls is significant: each chapter assumes the group added above
            // is still selected, and relative edits such as += and /= act on the values left by
            // the preceding chapters.
            AppendSetObservedValueChapter(tutorial);
            AppendSetMaterialPropertiesChapter(tutorial);
            AppendSetPointCountsChapter(tutorial);
            AppendSetPointDistancesChapter(tutorial);
            AppendSetPointPaddingsChapter(tutorial);
            AppendSetPointCountWithoutRecomputationChapter(tutorial);
            AppendSetHeightChapter(tutorial);
            AppendEvaluatedPointsGroupChapter2(tutorial);
            AppendEvaluatedPointsGroupChapter3(tutorial);

            tutorials.Add(tutorial);
        }

        /// <summary>
        /// The chapter opens the observed-value combo box, picks the first compatible value
        /// factory, assigns a new value created from it and then closes the drop-down. The chosen
        /// factory is found in one step and used in the next, so it is passed between them through
        /// the tutorial's Data dictionary.
        /// </summary>
        private static void AppendSetObservedValueChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Před změnami nastavení soustavi se ujistíme, že soustava je vybrána v stromku projektu.");
            chapter.AddCommentCS("Nejdůležitější vlastností soustavy hodnocených bodů je počítaná veličina.");
            chapter.AddCommentCS("Seznam nabízených veličin je ovlivněn tím, jaké máme na projektu aktivovány výpočetní moduly.");
            chapter.AddCommentSK("Pred zmenami nastavenia sústavy sa uistíme, že sústava je vybraná v stromčeku projektu.");
            chapter.AddCommentSK("Najdôležitejšou vlastnosťou sústavy hodnotených bodov je počítaná veličina.");
            chapter.AddCommentSK("Zoznam ponúkaných veličín je ovplyvnený tým, aké máme na projekte aktivované výpočtovej moduly.");
            chapter.AddCommentEN("Before changing group configuration, we have to make sure that the group is selected in the project tree.");
            chapter.AddCommentEN("The most important setting of a group of points is the computed value.");
            chapter.AddCommentEN("The list of the offered options is influenced by calculation modules activated on current project.");

            // Selecting group node 0 is what makes SelectedItems[0] refer to the group for this
            // chapter and for every later one.
            Helper.AppendSelectNodeSteps(chapter, "EvaluatedPointsGroup", 0);
            chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty));

            chapter.AddStep(ch =>
            {
                var propertyControl = ch.Tutorial.GetPropertyControl(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty);
                // The null-conditional call and the null check turn this step into a no-op when
                // the property control or its combo box cannot be found, instead of throwing.
                var comboBox = propertyControl?.FindChild<ComboBox>(false);
                if (comboBox != null) 
                    comboBox.IsDropDownOpen = true;
            });

            chapter.AddStep(ch =>
            {
                var project = ch.Tutorial.ProjectViewModel.Model;

                // Compatibility depends on both the project and the selected node; the `as` cast
                // yields null when the selection is not a Vector3 scene node. First throws
                // InvalidOperationException when no factory is compatible.
                var evaluatedPointValueFactory = EvaluatedPointValueSelector
                    .GetCompatibleFactories(project, project.SelectedItems[0] as ISceneNode<Vector3>)
                    .First();

                // The factory is stored under a fixed key because the next step runs separately.
                // The cursor move to the matching combo item happens between finding the factory
                // and applying it.
                ch.Tutorial.Data["EvaluatedPointValueFactory"] = evaluatedPointValueFactory;

                tutorial.MoveCursorToDataContext(evaluatedPointValueFactory);
            });

            chapter.AddStep(ch =>
            {
                // This step depends on the previous one having stored the factory under the same
                // key. Removing the key right away keeps the factory from lingering in Data for
                // later chapters.
                var evaluatedPointValueFactory = ch.Tutorial.Data["EvaluatedPointValueFactory"] as IFactory<IEvaluatedPointValue>;
                ch.Tutorial.Data.Remove("EvaluatedPointValueFactory");

                (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).ObservedValue = evaluatedPointValueFactory.CreateObject();
            });

            // This mirrors the opening step and closes the drop-down left open earlier, with the
            // same tolerance for a missing control.
            chapter.AddStep(ch =>
            {
                var propertyControl = tutorial.GetPropertyControl(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueProperty);
                var comboBox = propertyControl?.FindChild<ComboBox>(false);
                if (comboBox != null)
                    comboBox.IsDropDownOpen = false;
            });
        }

        /// <summary>
        /// The chapter points at the material property, finds the view toggle button in the 3D view
        /// host, and then switches the view-names flag on and back off.
        /// </summary>
        private static void AppendSetMaterialPropertiesChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Každé soustavě můžeme také nastavit způsob jakým se zobrazuje.", "Můžeme například zobrazovat hodnoty spočítané v jednotlivých bodech, izočáry, UGR šipky a podobně.");
            chapter.AddCommentSK("Každé sústave môžeme tiež nastaviť spôsob akým sa zobrazuje.", "Môžeme napríklad zobrazovať hodnoty spočítané v jednotlivých bodoch, izočáry, UGR šípky a podobne.");
            chapter.AddCommentEN("We can change the way each group of points is rendered.", "For example, we can display values computed at individual points, isolines, UGR arrows, and so on.");

            chapter.AddUIStep(ch => tutorial.MoveCursorToProperty(BuildingDesign.EvaluatedPointsGroups.Helper.ObservedValueMaterialProperty));

            chapter.AddUIStep(ch =>
            {
                var viewHost = ch.Tutorial.ProjectViewModel.FindViewHost(true);
                // The predicate accepts only a ToggleButton whose DataContext is a Property. The
                // name is matched by suffix, so a property stored under a longer prefixed name
                // still matches.
                var toggleButton = viewHost.FindChild(d =>
                {
                    var path = ((d as ToggleButton)?.DataContext as Property)?.Name;
                    return path != null && path.EndsWith(BuildingDesign.Helper.ViewNamesProperty.Name);
                });

                tutorial.MoveCursorTo(toggleButton as UIElement);
            });

            // Turning the flag on and then off in a second step shows the effect briefly and
            // leaves the flag off afterwards.
            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).ObservedValue.Material[BuildingDesign.Helper.ViewNamesProperty] = true);

            chapter.AddStep(ch => (ch.Tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).ObservedValue.Material[BuildingDesign.Helper.ViewNamesProperty] = false);
        }

        /// <summary>
        /// The width count is changed relative to its current value, so the result depends on the
        /// count chosen when the group filled the room. For example, 9 becomes 12. The depth count
        /// is set to an absolute 2.
        /// </summary>
        private static void AppendSetPointCountsChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Pozice vygenerovaných bodů můžeme nastavit změnami vlastností počet, rozteč a odsazení.", "Nastavením jedné z těchto vlastností se ostatní přepočítají.", "V tomto případě měníme počty bodů, následně program přepočítá vhodnou rozteč a odsazení.");
            chapter.AddCommentSK("Pozície vygenerovaných bodov môžeme nastaviť zmenami vlastností počet, rozstup a odsadenie.", "Nastavením jednej z týchto vlastností sa ostatné prepočítajú.", "V tomto prípade meníme počty bodov, následne program prepočíta vhodný rozstup a odsadenie.");
            chapter.AddCommentEN("The positions of the generated points can be set by changing the count, step or padding value.", "When setting one of these properties, others are recalculated.", "In this case, we change the number of points, then the program recalculates the appropriate step and padding value.");

            chapter.AddUIStep(ch => tutorial.MoveCursorToProperty(BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty));

            // The chain names the parent Points property and then the nested width count, so the
            // cursor reaches an editor inside the Points group. The preceding step has already
            // pointed at the parent.
            chapter.AddUIStep(ch => tutorial.MoveCursorToPropertyChain(
                BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty,
                GridNodeFactory<Vector3>.WidthCountProperty));

            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).WidthCount += 3);

            chapter.AddUIStep(ch => tutorial.MoveCursorToPropertyChain(
                BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty,
                GridNodeFactory<Vector3>.DepthCountProperty));

            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).DepthCount = 2);
        }

        /// <summary>
        /// Both step values are absolute, 1.0 across the width and 0.5 across the depth, so they do
        /// not depend on the counts left by the previous chapter.
        /// </summary>
        private static void AppendSetPointDistancesChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Nastavením rozteče zase dojde k přepočítání počtu a odsazení.", "Přepočítání pracuje tak, aby odsazení bylo z obou stran stejné.");
            chapter.AddCommentSK("Nastavením rozstupu zase dôjde k prepočítanie počtu a odsadenia.", "Prepočítanie pracuje tak, aby odsadenie bolo z oboch strán rovnaké.");
            chapter.AddCommentEN("By adjusting the step value, the values of count and padding are recalculated.", "The recalculation tries to keep padding the same on both sides.");

            chapter.AddUIStep(ch => tutorial.MoveCursorToPropertyChain(
                BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty,
                GridNodeFactory<Vector3>.WidthStepProperty));

            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).WidthStep = 1.0);

            chapter.AddUIStep(ch => tutorial.MoveCursorToPropertyChain(
                BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty,
                GridNodeFactory<Vector3>.DepthStepProperty));

            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).DepthStep = 0.5);
        }

        private static void AppendSetPointPaddingsChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Pokud nastavíme odsazení, přepočítá se počet a rozteč.");
            chapter.AddCommentSK("Ak nastavíme odsadenie, prepočíta sa počet a rozstup.");
            chapter.AddCommentEN("If we change the padding, the count and step will be recalculated.");

            // The left and front paddings 0.6 and 0.3 are set through the shared helper, which adds
            // the cursor and set steps.
            Helper.AddSetEvaluatedPointsGroupPaddings(chapter, 0.6, 0.3);
        }

        /// <summary>
        /// The chapter turns off RecomputeOnChange before changing the width count. If the order
        /// were reversed, the count change would still trigger recalculation of step and padding.
        /// </summary>
        private static void AppendSetPointCountWithoutRecomputationChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Automatické přepočítávání můžeme vypnout.", "V takovém případě po nastavení počtu nedojde k změně rozteče a soustava pak nevyplňuje celou plochu místnosti.");
            chapter.AddCommentSK("Automatické prepočítavanie môžeme vypnúť.", "V takomto prípade po nastavenie počtu nedôjde k zmene rozstupu a sústava potom nevyplní celú plochu miestnosti.");
            chapter.AddCommentEN("We can turn off automatic recalculation.", "In this case, after setting the count, the step does not change and the grid does not fill the entire room area.");

            chapter.AddUIStep(ch =>
            {
                // The cursor is moved to the first CheckBox inside the Points property editor,
                // which is the control that corresponds to the flag switched in the next step.
                var element = tutorial.GetPropertyControl(BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty)
                    .FindChild<CheckBox>();
                tutorial.MoveCursorTo(element);
            });

            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).RecomputeOnChange = false);

            chapter.AddUIStep(ch => tutorial.MoveCursorToPropertyChain(
                BuildingDesign.EvaluatedPointsGroups.Helper.PointsProperty,
                GridNodeFactory<Vector3>.WidthCountProperty));

            // This halves whatever width count the earlier chapters left, with recalculation
            // already disabled by the step above.
            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).WidthCount /= 2);
        }

        /// <summary>
        /// The chapter switches to a front camera view and then raises the points by 0.25 relative
        /// to their current height.
        /// </summary>
        private static void AppendSetHeightChapter(Tutorial tutorial)
        {
            var chapter = tutorial.AddChapter();
            chapter.AddCommentCS("Můžeme také měnit výšku bodů nad plochou.");
            chapter.AddCommentSK("Môžeme tiež meniť výšku bodov nad plochou.");
            chapter.AddCommentEN("We can also change the height of the points above the surface.");

            // Inserting at index 0 places the camera change before all other steps of the chapter,
            // even though it is added after the narration.
            chapter.InsertCommandStepWithMove<ProjectViewModel>(0, nameof(ProjectViewModel.SetCameraViewFront));
            chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToProperty(GridNodeOnSurfaceFactory.HeightProperty));
            chapter.AddStep(ch => (tutorial.ProjectViewModel.Model.SelectedItems[0] as GridEvaluatedPointsGroupInRoom).Height += 0.25);
        }

        /// <summary>
        /// The chapter adds a second group through the rectangle helper, which receives a callback
        /// that returns the rectangle's two corner points. The camera then returns to the top view.
        /// </summary>
        private static void AppendEvaluatedPointsGroupChapter2(Tutorial tutorial)
        {
            var chapter = Helper.AddEvaluatedPointsGroupDefinedByRectangle(tutorial, null, 0.0,
                ch =>
                {
                    // The corners come from the bounding box of the wall at index 3. Both points
                    // use MaxCorner.X3, so the rectangle lies in that face of the box. The first
                    // corner sits at the X1 midpoint and 0.5 below the top of X2. The second sits
                    // 0.5 inside the X1 maximum and 0.5 above the X2 minimum. Example: with min
                    // (0, 0, 0) and max (10, 2.8, 8) the corners are (5, 2.3, 8) and (9.5, 0.5,
                    // 8).
                    var boundingBox = ch.Tutorial.ProjectViewModel.CurrentRoom.Walls.ElementAt(3).GlobalBoundingBox;
                    return new[] 
                    {
                        new Vector3(boundingBox.MinCorner.X1 + (boundingBox.MaxCorner.X1 - boundingBox.MinCorner.X1) / 2.0,
                            boundingBox.MaxCorner.X2 - 0.5,
                            boundingBox.MaxCorner.X3),
                        new Vector3(boundingBox.MaxCorner.X1 - 0.5,
                            boundingBox.MinCorner.X2 + 0.5,
                            boundingBox.MaxCorner.X3)
                    };
                });

            // Appended after the helper's steps, so the top view is restored only once the
            // rectangle group has been added.
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewTop));

            chapter.AddCommentCS("Nyní přidáme novou soustavu hodnocených bodů.", "Tentokrát nejprve definujeme plochu, kterou mají hodnocené body vyplnit.", "Takto přidáme hodnocené body na zadní stěnu místnosti.", "Máme na výber z obdélníkového a libovolného tvaru.");
            chapter.AddCommentSK("Teraz pridáme novú sústavu hodnotených bodov.", "Tentoraz najprv definujeme plochu, ktorú majú hodnotené body vyplniť.", "Takto pridáme hodnotené body na zadnú stenu miestnosti.", "Máme na výber z obdĺžnikového a ľubovoľného tvaru.");
            chapter.AddCommentEN("Now we add a new evaluated points group.", "This time we first define the area that should be filled with evaluated points.", "By doing this, we add evaluated points on back wall of the room.", "We have a choice of rectangular and irregular shape.");
        }

        /// <summary>
        /// The chapter adds a third group by picking a surface. The callback returns the
        /// bounding-box position of the wall at index 0 as the point the helper uses to select that
        /// wall.
        /// </summary>
        private static void AppendEvaluatedPointsGroupChapter3(Tutorial tutorial)
        {
            var chapter = Helper.AddEvaluatedPointsGroupDefinedBySurface(tutorial, null,
                ch => ch.Tutorial.ProjectViewModel.CurrentRoom.Walls.ElementAt(0).GlobalBoundingBox.Position);

            // The right view is inserted at index 0 so that the wall is visible before it is
            // picked. The top view is appended so the tutorial ends looking down on the room.
            chapter.InsertCommandStepWithMove<ProjectViewModel>(0, nameof(ProjectViewModel.SetCameraViewRight));
            chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.SetCameraViewTop));

            chapter.AddCommentCS("Další možnost jak přidat hodnocené body, je výběrem plochy, na kterou chceme body rozmístit.", "Můžeme vybrat libovolnou stěnu, nebo překážku.", "My teď přidáme soustavu hodnocených bodů na levou stěnu místnosti.");
            chapter.AddCommentSK("Ďalšia možnosť ako pridať hodnotené body, je výberom plochy, na ktorú chceme body rozmiestniť.", "Môžeme vybrať ľubovoľnú stenu, alebo prekážku.", "My teraz pridáme sústavu hodnotených bodov na ľavú stenu miestnosti.");
            chapter.AddCommentEN("Another way to add evaluated points is by choosing the surface you want to place points on.", "We can choose any wall or flat surface.", "We now add a evaluated points to the left wall of the room.");
        }
    }
}
