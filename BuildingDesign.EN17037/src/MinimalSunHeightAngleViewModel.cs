/*
 * Adds a command to an up/down number editor that fills the project's minimal sun height angle
 * from the project's insolation date and GPS latitude. The handler turns the date into a
 * day-of-year number and then a declination, and derives the angle from that and the latitude. The
 * result is rounded to whole degrees, clamped at zero and written back to the project.
 */
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.UI.WPF;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Project;
using InsolationHelper = BuildingDesign.Insolation.Helper;

namespace BuildingDesign.EN17037;

public class MinimalSunHeightAngleViewModel : UpDownDoubleViewModel
{
    private Project.Project _project;

    public MinimalSunHeightAngleViewModel(Project.Project project)
    {
        _project = project;
    }

    protected override void InitCommands()
    {
        base.InitCommands();

        Commands.Add(OnSetFromDateAndCoordinates, OnCanSetFromDateAndCoordinates, nameof(OnSetFromDateAndCoordinates), BuildingDesign.Properties.Resources.SetFromDateAndCoordinates);
    }

    private bool OnCanSetFromDateAndCoordinates()
    {
        // The command is disabled when there is no project, which lets the handler use _project
        // without a null check.
        return _project != null;
    }

    private void OnSetFromDateAndCoordinates()
    {
        var date = _project.Value<System.DateTime>(InsolationHelper.InsolationDateProperty);
        var gpsCoords = _project.Value<GPSCoordinates>(InsolationHelper.GPSCoordinatesProperty);

        // GPS latitude is held in degrees and is converted to radians before it is passed on.
        var latitude = AngleHelper.DegreeToRadian(gpsCoords.Latitude);

        var angle = InsolationHelper.GetMinimalSunHeightAngle(Helper.GetDeclination(Helper.GetDayInYearNumber(date.Day, date.Month)), latitude);
        // Rounds to whole degrees but keeps the value in radians. For example, 0.3 rad is about
        // 17.19 degrees, which rounds to 17 degrees, about 0.2967 rad.
        angle = AngleHelper.DegreeToRadian(System.Math.Round(AngleHelper.RadianToDegree(angle)));

        // Negative results are stored as zero.
        if (angle < 0)
            angle = 0;

        _project.SetValue(InsolationHelper.MinimalSunHeightAngleProperty, angle);
    }
}
