/*
 * Builds the EN17037 insolation tutorial as an ordered series of chapters and appends it to a
 * shared tutorial list. Add first checks the list for the tutorial's id and leaves the list
 * untouched if it is already there, so repeated calls add it only once. It then chains shared
 * helper chapters (new project, project properties, apartment, rooms, openings, computation
 * overview, report printing) with local chapters that draw windows and attach evaluated point
 * groups. The tutorial is added to the list only once every chapter is in place.
 */
namespace BuildingDesign.EN17037.Tutorials;

using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Math.LinearAlgebra;
using BuildingDesign.EN17037.Properties;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;

public class InsolationComputationTutorial
{
	public static void Add(IList<Tutorial> tutorials)
	{
		// The id here must equal the one passed to the constructor below, or the duplicate check
		// would never match.
		if (tutorials.Any(t => t.Id == "InsolationComputaion_EN17037"))
		{
			return;
		}

		Tutorial tutorial = new Tutorial(
			"InsolationComputaion_EN17037",
			Resources.InsolationMethodDescription,
			new DateTime(2019, 7, 19),
			"EN17037");

		tutorial.AppendNewProjectChapter("EN17037");

		tutorial.AppendShowProjectPropertiesChapter();

		tutorial.AppendAddAppartmentChapter();

		tutorial.AppendAddRoomChapter(2.8, 8.5, 5.5);

		Chapter chapter = tutorial.AddChapter();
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
		// Each opening is given by two wall points: the first runs along x from 2 to 4.8 at z = 0,
		// the second along z from -2.8 to -0.2 at x = 0.
		chapter.AddOpeningToWallSteps(new Vector3(2, 0, 0), new Vector3(4.8, 0, 0));
		chapter.AddOpeningToWallSteps(new Vector3(0, 0, -2.8), new Vector3(0, 0, -0.2));
		chapter.AddCommandStepWithMove<ProjectViewModel>("SetPerspectiveCamera");

		chapter = tutorial.AddChapter();
		// Attaches a point group from the factory named RoomInsolationGroupFactory_EN17037; the
		// first argument is left null.
		chapter.AddEvaluatedPointsGroupSteps(null, "RoomInsolationGroupFactory_EN17037");
		chapter.AddCommentCS(
			"Nyní do místnosti přidáme soustavu bodů použitou pro výpočet proslunění.",
			"Hodnotící body se automaticky vloží do každého okna.");
		chapter.AddCommentSK(
			"Teraz do miestnosti pridáme sústavu bodov použitú pre výpočet preslnenia.",
			"Hodnotiace body sa automaticky vložia do každého okna.");
		chapter.AddCommentEN(
			"Now we add evaluated points group used to calculate the insolation.",
			"Evaluation points are automatically inserted into each opening.");

		tutorial.AppendAddRoomChapter2();

		tutorial.AddOpeningToTopWallChapter();

		chapter = tutorial.AddChapter();
		chapter.AddEvaluatedPointsGroupSteps(null, "RoomInsolationGroupFactory_EN17037");
		chapter.AddCommentCS("I do této místnosti přidáme soustavu bodů použitou pro výpočet proslunění.");
		chapter.AddCommentSK("Aj do tejto miestnosti pridáme sústavu bodov použitú pre výpočet preslnenie.");
		chapter.AddCommentEN("Also to this room we add sunlight evaluated points group.");

		tutorial.AppendComputationOverviewChapter(false);

		// No new chapter is made here: the overview text is added to whichever chapter is last
		// after AppendComputationOverviewChapter returns.
		chapter = tutorial.Chapters.Last();
		chapter.AddCommentCS(
			"Nyní zobrazíme okno s přehledem výsledků.",
			"Zde si můžeme zkontrolovat vypočítané hodnoty z celého projektu.",
			"Po dokončení výpočtu uvidíme dobu proslunění jednotlivých místností a počet prosluněných místností bytu.");
		chapter.AddCommentSK(
			"Teraz zobrazíme okno s prehľadom výsledkov.",
			"Tu si môžeme skontrolovať vypočítané hodnoty z celého projektu",
			"Po dokončení výpočtu uvidíme dobu preslnenia jednotlivých miestností a počet preslnených miestností bytu.");
		chapter.AddCommentEN(
			"Now we open window with computation results overview.",
			"Here we can check the calculated values from the entire project.",
			"After completing the calculation, we will see a period of sunlight for individual rooms and number of rooms with sufficient sunlight.");

		tutorial.AppendReportPrintChapter();

		tutorials.Add(tutorial);
	}

}
