/*
 * Builds the ceiling-modelling tutorial and appends it to a shared list. Each chapter gets its
 * comments in Czech, Slovak and English, followed by ordered steps. In each pair, a UI step moves
 * the cursor to a control or grid cell, and an action step then changes the matching value on the
 * current RoofViewModel. Every ceiling chapter starts from a helper-built room chapter and runs
 * AddCeiling first, so later steps act on the roof model that command leaves current. The last
 * chapter zooms the camera, adds cuboid building geometry and gives a roof overhanging offsets.
 */
namespace BuildingDesign.Tutorials;

using System;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Math;
using BuildingDesign.Project;
using BuildingDesign.Roof;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.Factories;

/// <summary>
/// Builds the "Ceiling modelling" tutorial scenario.
/// </summary>
public static class CeilingTutorial
{
    /// <summary>
    /// Adds the ceiling tutorial scenario to <paramref name="tutorials"/>.
    /// </summary>
    /// <param name="tutorials">A target tutorial list.</param>
    public static void Add(IList<Tutorial> tutorials)
    {
        // The guard makes Add idempotent: a second call leaves the list unchanged, as long as this
        // id literal matches the one given to the Tutorial constructor below.
        if (tutorials.Any(t => t.Id == "Ceiling modelling"))
        {
            return;
        }

        // The texts are given in Czech, Slovak and English order, the same order as the
        // AddCommentCS, AddCommentSK and AddCommentEN calls below; only t1.Current is used
        // afterwards.
        var t1 = Helper.CreateText("Modelování stropů", "Modelovanie stropov", "Modeling of ceilings");

        // The same four tags are passed again to AppendNewProjectSimpleChapter, so a change to one
        // array should be made to both.
        var tutorial = new Tutorial("Ceiling modelling", t1.Current, new DateTime(2018, 2, 2), new[] { "Velnora", "Wdls", "Mimetra", "EN17037" });

        // The texts returned by these calls are not stored or used anywhere in this method.
        Helper.CreateText("Valbový strop", "Valbový strop", "Hipped ceiling");
        Helper.CreateText("Zalomený valbový strop", "Zalomený valbová strop", "Limited swinging ceiling");
        Helper.CreateText("Sedlový strop", "Sedlový strop", "Saddle ceiling");
        Helper.CreateText("Pultový strop", "Pultový strop", "Shed ceiling");
        Helper.CreateText("Asymetrický sedlový strop", "Asymetrický sedlový strop", "Asymmetrical saddle ceiling");
        Helper.CreateText("Střecha s přesahem", "Strecha s presahom", "Roof with overlap");

        Helper.AppendNewProjectSimpleChapter(tutorial, new[] { "Velnora", "Wdls", "Mimetra", "EN17037" });

        // Each ceiling shape gets its own chapter from AppendAddRoomChapterWithoutComments; ch is
        // then reused for that chapter's comments and shape steps, and reassigned for the next
        // shape.
        var ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Pro každý tvar stropu si přidáme novou místnost.", "Začneme vytvořením valbového stropu.");
        ch.AddCommentSK("Pre každý tvar stropu si pridáme novú miestnosť.", "Začneme vytvorením valbového stropu.");
        ch.AddCommentEN("For each ceiling shape we add a new room.", "Let's start by creating a swinging ceiling.");
        AddSwingingCeilingSteps(ch);

        ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Každému typu stropu můžeme nastavit omezení maximální výšky.", "Tímto omezením vznikne horizontální plocha v zadané výšce.");
        ch.AddCommentCS("Hodnota omezení se zadává jako vzdálenost od konce stěn místnosti.");
        ch.AddCommentSK("Každému typu stropu môžeme nastaviť obmedzenia maximálnej výšky", "Týmto obmedzením vznikne horizontálna plocha v zadanej výške.");
        ch.AddCommentSK("Hodnota obmedzenia sa zadáva ako vzdialenosť od konca stien miestnosti.");
        ch.AddCommentEN("For each type of ceiling we can set maximum height limitation.", "This limitation creates a horizontal surface at the specified height.");
        ch.AddCommentEN("The limit value is meant as the distance from the end of the room walls.");
        AddSwingingCeilingWithLimitedHeightSteps(ch);

        ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Sedlový strop vytvoříme tak, že dvěma bočním hranám nastavíme úhel 90°.");
        ch.AddCommentSK("Sedlový strop vytvoríme tak, že dvom bočným hranám nastavíme uhol 90°.");
        ch.AddCommentEN("Create the saddle ceiling by setting the angle of two edges to 90°.");
        AddSaddleSteps(ch);

        ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Pultový strop vytvoříme tak, že třem hranám nastavíme úhel 90°.", "Úhel čtvrté hrany potom definuje sklon pultu.");
        ch.AddCommentSK("Pultový strop vytvoríme tak, že trom hranám nastavíme uhol 90°.", "Uhol štvrtej hrany potom definuje sklon pultu.");
        ch.AddCommentEN("Create the rack ceiling by setting the angle of three edges to 90°.", "The angle of the fourth edge then defines the slope of the counter.");
        AddCeiling3Steps(ch);

        ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Nastavením vertikálního odsazení můžeme vytvořit strop, který na jedné straně začíná výš, než na straně protější.");
        ch.AddCommentSK("Nastavením vertikálneho odsadenie môžeme vytvoriť strop, ktorý na jednej strane začína vyššie, než na strane protiľahlej.");
        ch.AddCommentEN("By setting the vertical offset, we can create a ceiling that starts on one side higher than on the opposite side.");
        AddCeiling4Steps(ch);

        ch = Helper.AppendAddRoomChapterWithoutComments(tutorial);
        ch.AddCommentCS("Vytvořit můžeme také obloukový strop.", "U obloukového stropu můžeme nastavit výšku oblouku a směr oblouku.", "Nastavením maximální výšky můžeme uříznout horní část oblouku.");
        ch.AddCommentSK("Vytvoriť môžeme tiež oblúkový strop.", "U oblúkového stropu môžeme nastaviť výšku oblúku a smer oblúka.", "Nastavením maximálnej výšky môžeme odrezať hornú časť oblúka.");
        ch.AddCommentEN("We can also create an arched ceiling.", "For this type of ceiling we can set the height and arc direction.", "By setting the maximum height, we can cut the top portion of the arc.");
        AddCeiling5Steps(ch);

        // The final chapter is created directly rather than through the room helper, because its
        // geometry comes from the cuboid building steps below.
        ch = tutorial.AddChapter();
        ch.AddCommentCS("Nakonec si ukážeme, jak vytvořit střechu budovy tak, aby přesahovala stěny budovy o zadanou vzdálenost.");
        ch.AddCommentSK("Nakoniec si ukážeme, ako vytvoriť strechu budovy tak, aby presahovala steny budovy o zadanú vzdialenosť.");
        ch.AddCommentEN("Finally, we create a roof of the building so that it extends beyond the walls of the building by the specified distance.");

        ch.AddStep(c =>
        {
            // Only the current room box's Position is kept; it is shifted by 10 on the first axis
            // and paired with the fixed vector (20, 5, 15), so a room at the origin gives a box at
            // (10, 0, 0).
            IBoundingBox<Vector3> buildingBoundingBox = c.Tutorial.ProjectViewModel.CurrentRoom.GlobalBoundingBox;
            buildingBoundingBox = new BoundingBox(buildingBoundingBox.Position + new Vector3(10, 0, 0), new Vector3(20, 5, 15));
            c.Tutorial.ProjectViewModel.ZoomCamera(buildingBoundingBox);
        });

        // The corner points are computed when the step runs, not when Add runs, so they depend on
        // the rooms added by the earlier chapters. For example, a scene MaxCorner of (12, 3, 8)
        // yields (17, 0, 8) and (27, 0, -7).
        Helper.AppendAddCuboidBuildingGeometrySteps(ch, _ =>
        {
            var pb = BuildingDesign.Project.Helper.Scene(_.Tutorial.ProjectViewModel.Model).BoundingBox;

            return new[]
            {
                new Vector3(pb.MaxCorner.X1 + 5, 0, pb.MaxCorner.X3),
                new Vector3(pb.MaxCorner.X1 + 15, 0, pb.MaxCorner.X3 - 15),
            };
        }, 10);

        // The roof steps come after the building geometry steps, so AddRoof acts on the newly
        // added building.
        AddRoofSteps(ch);

        // The tutorial is added only after all chapters are built, so the list never holds a
        // partly built tutorial.
        tutorials.Add(tutorial);
    }
    
    /// <summary>
    /// The default ceiling needs only the command step, with no property changes.
    /// </summary>
    private static void AddSwingingCeilingSteps(Chapter chapter)
    {
        // nameof keeps the command name in step with ProjectViewModel if AddCeiling is renamed.
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));
    }

    private static void AddSwingingCeilingWithLimitedHeightSteps(Chapter chapter)
    {
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));

        // Each AddUIStep here precedes the AddStep that sets the value, so the cursor reaches the
        // control before the value changes; keeping the pairs in this order preserves that.
        chapter.AddUIStep(c =>
        {
            // The control is found by this string name, so a rename in the view is not caught at
            // compile time.
            c.Tutorial.MoveCursorTo("_limitRoofHeightCheckBox");
        });

        chapter.AddStep(c =>
        {
            // The assignment expression evaluates to true, so this lambda returns a value, unlike
            // most other action steps.
            return c.Tutorial.ViewModel<RoofViewModel>().LimitRoofHeight = true;
        });
        chapter.AddUIStep(c =>
        {
            // MaxHeight is set only after LimitRoofHeight has been switched on in the previous
            // step.
            c.Tutorial.MoveCursorToProperty(Roof.MaxHeightProperty);
        });
        chapter.AddStep(c =>
        {
            c.Tutorial.ViewModel<RoofViewModel>().Model.MaxHeight = 1.25;
        });
    }

    private static void AddSaddleSteps(Chapter chapter)
    {
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));

        chapter.AddUIStep(c =>
        {
            // The first cell index matches the EdgesData index changed next. Judging by the paired
            // steps, column 0 edits an edge's Angle, column 1 its HorizontalOffset and column 2
            // its VerticalOffset.
            c.Tutorial.MoveCursorToCell(1, 0);
        });

        // If the current model is not a PolygonRoof, the as-cast yields null and the assignment
        // throws NullReferenceException. Angles go through DegreeToRadian, so EdgesData holds
        // radians; setting edges 1 and 3 to 90° leaves only edges 0 and 2 sloping.
        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[1].Angle = AngleHelper.DegreeToRadian(90);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(3, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[3].Angle = AngleHelper.DegreeToRadian(90);
        });
    }

    /// <summary>
    /// Edge 0 is set to 15° and edges 1 to 3 to 90°, so edge 0 alone sets the slope.
    /// </summary>
    private static void AddCeiling3Steps(Chapter chapter)
    {
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(0, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[0].Angle = AngleHelper.DegreeToRadian(15);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(1, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[1].Angle = AngleHelper.DegreeToRadian(90);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(2, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[2].Angle = AngleHelper.DegreeToRadian(90);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(3, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[3].Angle = AngleHelper.DegreeToRadian(90);
        });
    }

    /// <summary>
    /// Edges 0 and 2 slope at 45° and 25°, edges 1 and 3 are set to 90°, and edge 2 gets a vertical
    /// offset of 1.0, so the two sloping sides start at different heights.
    /// </summary>
    private static void AddCeiling4Steps(Chapter chapter)
    {
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(0, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[0].Angle = AngleHelper.DegreeToRadian(45);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(1, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[1].Angle = AngleHelper.DegreeToRadian(90);
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(2, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[2].Angle = AngleHelper.DegreeToRadian(25);
        });

        chapter.AddUIStep(c =>
        {
            // This cell stays on edge row 2 but moves to column 2, which is the vertical offset
            // edited in the next step.
            c.Tutorial.MoveCursorToCell(2, 2);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[2].VerticalOffset = 1.0;
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(3, 0);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[3].Angle = AngleHelper.DegreeToRadian(90);
        });
    }

    /// <summary>
    /// The roof factory is switched to the second entry of AvailableRoofFactories. Later steps cast
    /// the model to CylinderRoof, so that entry must produce one, and reordering the factory list
    /// would break this chapter.
    /// </summary>
    private static void AddCeiling5Steps(Chapter chapter)
    {
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddCeiling));

        chapter.AddUIStep(c =>
        {
            c.Tutorial.ViewModel<RoofViewModel>();

            c.Tutorial.MoveCursorTo<System.Windows.Controls.ComboBox>();

            // The combo box is opened here and closed only in a later UI step, so the list stays
            // open while the cursor moves to the item being chosen.
            Helper.OpenHighlightedCombobox(c);
        });

        chapter.AddUIStep(c =>
        {
            var roof = c.Tutorial.ViewModel<RoofViewModel>();

            // This index must match the one assigned in the next step, or the cursor would point
            // at a different factory than the one selected.
            c.Tutorial.MoveCursorToDataContext(roof.AvailableRoofFactories.ElementAt(1));
        });

        chapter.AddStep(c =>
        {
            var roof = c.Tutorial.ViewModel<RoofViewModel>();

            roof.RoofFactory = roof.AvailableRoofFactories.ElementAt(1);
        });

        chapter.AddUIStep(c =>
        {
            // The drop-down is closed before the cursor moves on to the SwapArcDirection editor.
            Helper.CloseHighlightedComboBox(c);

            c.Tutorial.MoveCursorToProperty(CylinderRoof.SwapArcDirectionProperty);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as CylinderRoof)!.SwapArcDirection = true;
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorTo("_limitRoofHeightCheckBox");
        });

        // Height limiting is switched on before MaxHeight is set, as in the limited-height
        // chapter.
        chapter.AddStep(c =>
        {
            return c.Tutorial.ViewModel<RoofViewModel>().LimitRoofHeight = true;
        });


        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToProperty(Roof.MaxHeightProperty);
        });

        chapter.AddStep(c =>
        {
            c.Tutorial.ViewModel<RoofViewModel>().Model.MaxHeight = 1.35;
        });
    }

    /// <summary>
    /// All four edges get a HorizontalOffset of 1.0 through column 1, which needs EdgesData to hold
    /// at least four entries.
    /// </summary>
    private static void AddRoofSteps(Chapter chapter)
    {
        // AddRoof is used here instead of AddCeiling, and the later steps still read the model
        // through RoofViewModel.
        chapter.AddCommandStepWithMove<ProjectViewModel>(nameof(ProjectViewModel.AddRoof));
        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(0, 1);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[0].HorizontalOffset = 1.0;
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(1, 1);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[1].HorizontalOffset = 1.0;
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(2, 1);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[2].HorizontalOffset = 1.0;
        });

        chapter.AddUIStep(c =>
        {
            c.Tutorial.MoveCursorToCell(3, 1);
        });

        chapter.AddStep(c =>
        {
            (c.Tutorial.ViewModel<RoofViewModel>().Model as PolygonRoof)!.EdgesData[3].HorizontalOffset = 1.0;
        });
    }
}
