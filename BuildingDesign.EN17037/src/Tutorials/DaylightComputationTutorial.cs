/*
 * Builds a guided daylight tutorial and registers it in the given list. The tutorial creates a new
 * project, draws an L-shaped room, adds two windows and places a daylight-factor grid of evaluated
 * points over the whole room. It then shows the computation overview, removes that grid, adds a
 * rectangular group over part of the room, shows the overview again and ends with report printing.
 * Chapters and their steps run in the order they are appended, and each chapter carries Czech,
 * Slovak and English commentary. The AddZoomCameraSteps extension pairs a camera zoom step with a
 * step that checks the camera animation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene;
using LorsaRa.Modelling.Scene.Animations;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF.MVVM;
using BuildingDesign.Insolation.EvaluatedPoints.ObservedValues;
using BuildingDesign.Tutorials;
using BuildingDesign.Project;

namespace BuildingDesign.EN17037.Tutorials;

public static class DaylightComputationTutorial
{
    public static void Add(IList<Tutorial> tutorials)
    {
        // The id check keeps Add idempotent: a second call leaves the list unchanged instead of
        // adding a duplicate tutorial.
        if (tutorials.Any(t => t.Id == "DaylightComputation_EN17037"))
            return;

        // The tutorial is added to the list before its chapters are built; chapters appended
        // afterwards still belong to this same instance.
        var tutorial = new Tutorial("DaylightComputation_EN17037", Properties.Resources.DaylightMethodDescription, new DateTime(2019, 7, 18), ["EN17037"]);
        tutorials.Add(tutorial);

        tutorial.AppendNewProjectChapter(["EN17037"]);

        var chapter = tutorial.AddChapter();

        chapter.AddCommentCS(
            "Nejprve přidáme počítanou místnost.",
            "Zadáním bodů půdorysu vytvoříme jednoduchou místnost tvaru L.");
        chapter.AddCommentSK(
            "Najprv pridáme počítanú miestnosť.",
            "Zadaním bodov pôdorysu vytvoríme jednoduchú miestnosť tvaru L.");
        chapter.AddCommentEN(
            "First we have to define computed room.",
            "By specifying floor plan points, we create a simple L-shaped room.");

        // The zoom box runs from x -4 to 7 and z -8 to 2, which encloses the room footprint (x -2
        // to 5, z -6 to 0) with a margin on every side.
        chapter.AddZoomCameraSteps(new Vector3(-4, 0, -8), new Vector3(7, 0, 2));

        // The outline is a 5 by 6 block (x 0 to 5, z 0 to -6) plus a 2 by 3 wing (x -2 to 0, z -3
        // to -6), which gives the L shape. The total floor area is 30 + 6 = 36.
        chapter.AppendAddPolyonRoomSteps([new Vector3(0, 0, 0), new Vector3(5, 0, 0), new Vector3(5, 0, -6), new Vector3(-2, 0, -6), new Vector3(-2, 0, -3), new Vector3(0, 0, -3)], 2.8);

        chapter = tutorial.AddChapter();

        chapter.AddCommentCS(
            "Pokračovat budeme definicí oken.",
            "Přidáme dvě okna do spodní části místnosti.");
        chapter.AddCommentSK(
            "Pokračovať budeme definíciou okien.",
            "Pridáme dve okná do spodnej časti miestnosti.");
        chapter.AddCommentEN(
            "In next step we will define room windows.",
            "We will draw two windows to the bottom part of the room.");

        chapter.AddEmptyStep();

        // Both openings lie on walls of the outline. This one runs from x 2 to 4.8 along the wall
        // from (0,0,0) to (5,0,0).
        chapter.AddOpeningToWallSteps(new Vector3(2, 0, 0), new Vector3(4.8, 0, 0));

        // This opening runs from z -2.8 to -0.2 along the closing wall from (0,0,-3) back to
        // (0,0,0), so it stays inside that 3-unit wall.
        chapter.AddOpeningToWallSteps(new Vector3(0, 0, -2.8), new Vector3(0, 0, -0.2));

        chapter.AddCommandStepWithMove<ProjectViewModel>("SetPerspectiveCamera");

        chapter = tutorial.AddChapter();
        
        // The grid group is added before the chapter's comments, so the comments describe a group
        // that already exists.
        chapter.AddEvaluatedPointsGroupSteps("DaylightRatioNormal_EN17037", "EvaluatedPointsGroups_GridEvaluatedPointsGroupInRoomFactory");

        chapter.AddCommentCS(
            "V dalším kroku přidáme soustavu hodnocených bodů.",
            "Jako veličinu zvolíme činitel denní osvětlenosti.",
            "Soustava se automaticky rozmístí do celé místnosti.");
        chapter.AddCommentSK(
            "V ďalšom kroku pridáme sústavu hodnotených bodov.",
            "Ako veličinu zvolíme činiteľ dennej osvetlenosti.",
            "Sústava sa automaticky rozmiestni do celej miestnosti.");
        chapter.AddCommentEN(
            "Next, we add evaluated points group.",
            "As computed value, we select daylight factor.",
            "Points will be automatically placed over whole room.");

        chapter = tutorial.AppendComputationOverviewChapter(true);
        
        chapter.AddCommentCS(
            "Pro splnění požadavků musíme dosáhnout minimální hodnoty alespoň na devadesátipěti procentech bodů a zároveň průměrné hodnoty na padesáti procentech bodů.",
            "To se nám v tomto případě nepodařilo.",
            "Zkusíme proto odstranit vytvořenou soustavu hodnocených bodů a přidat novou, pouze do části počítané místnosti."
        );
        chapter.AddCommentSK(
            "Pre splnenie požiadaviek musíme dosiahnuť minimálne hodnoty aspoň na devadesátipěti percentách bodov a zároveň priemerné hodnoty na päťdesiatich percentách bodov.",
            "To sa nám v tomto prípade nepodarilo.",
            "Skúsime preto odstrániť vytvorenú sústavu hodnotených bodov a pridať novú, len do časti počítanej miestnosti."
        );
        chapter.AddCommentEN(
            "To meet the requirements, we must achieve a minimum value on at least ninety-five percent of points and an average value on fifty percent of points.",
            "We have not achieve it in this case.",
            "Therefore, we remove evaluated points group and add a new one, to smaller part of the room."
        );


        chapter = tutorial.AddChapter();

        chapter.AddCommentCS(
            "Nejprve odstraníme původní soustavu hodnocených bodů.",
            "Následně přidáme hodnocené body pouze do části místnosti, ve které předpokládáme trvalý pobyt osob."
        );
        chapter.AddCommentSK(
            "Najprv odstránime pôvodnú sústavu hodnotených bodov.",
            "Následne pridáme hodnotené body len do časti miestnosti, v ktorej predpokladáme trvalý pobyt osôb."
        );
        chapter.AddCommentEN(
            "First we remove the original evaluated points group.",
            "Then we add evaluated points group only to the part of the room where we assume permanent residency."
        );

        // The group added in the previous chapter is expected to be the selected tree item, so the
        // cursor moves to it before it is removed.
        chapter.AddUIStep(ch => ch.Tutorial.MoveCursorToTreeItem(ch.Tutorial.ProjectViewModel.SelectedItem));

        chapter.AddStep(ch =>
        {
            // Presetting the message box result to Yes lets the Remove command's dialog be
            // answered without user input.
            NavigationService.Current.SetShowMessageBoxImplementationResult(BradazaMessageBoxResult.Yes);
        });

        chapter.AddCommandStepWithMove<ProjectViewModel>("Remove");

        chapter.AddUIStep(_ =>
        {
            // The real WPF implementations are restored after removal. Without this, later message
            // boxes in the session would keep receiving the preset Yes.
            NavigationService.Current.SetWPFImplementations();
        });

        // The rectangle from (0,0,0) to (5,0,-6) covers only the 5 by 6 block, so the x -2 to 0
        // wing gets no evaluated points.
        chapter.AddRectangleEvaluatedPointsGroupSteps("DaylightRatioNormal_EN17037", 0.85, ch => [new Vector3(0, 0, 0), new Vector3(5, 0, -6)]);

        chapter = tutorial.AppendComputationOverviewChapter(false);

        chapter.AddCommentCS(
            "Nyní po dokončení výpočtu vidíme, že jsme na vymezené ploše dosáli požadovaných hodnot.");
        chapter.AddCommentSK(
            "Teraz po dokončení výpočtu vidíme, že sme na scéne dosáli požadovaných hodnôt.");
        chapter.AddCommentEN(
            "Now after the calculation is complete, we can see that we have reached requested values on defined area.");

        tutorial.AppendReportPrintChapter();
    }

    /// <summary>
    /// Adds two steps. The first zooms the scene camera to the box spanned by the two corners. The
    /// second returns true when there is no camera, or when the animation manager holds no object
    /// animation for the camera, so its result depends on whether the zoom animation is still
    /// attached.
    /// </summary>
    public static void AddZoomCameraSteps(this Chapter chapter, Vector3 minCorner, Vector3 maxCorner)
    {
        chapter.AddStep(ch =>
        {
            ch.Tutorial.ProjectViewModel.ZoomCamera(LorsaRa.Math.LinearAlgebra.Geometry.D3.BoundingBox.FromCorners(minCorner, maxCorner));
        });

        chapter.AddStep(ch =>
        {
            var project = ch.Tutorial.ProjectViewModel;
            
            // Each link in the chain to the camera may be absent. A null camera counts as done, so
            // the step does not depend on a render window existing.
            var camera = project.SceneEditor.CurrentRenderWindow?.SceneViewer?.Camera;

            return camera == null || project.AnimationManager.GetObjectAnimation<IObjectAnimation>(camera) == null;
        });
    }
}
