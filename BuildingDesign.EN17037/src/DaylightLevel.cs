/*
 * Defines daylight-requirement levels. Each pairs a desired and a minimal illuminance with the
 * area share that must reach it. Two fixed option lists are built in the static constructor: one
 * for rooms, and one that adds a ByRoom entry for groups of evaluated points.
 */
using System.Linq;
using LorsaRa.Common.Collections;

namespace BuildingDesign.EN17037
{
  public class DaylightLevel
  {
    #region Properties

    public string Id { get; }

    public string Name
    {
      // The ByRoom id is used directly as the resource key, while every other id is prefixed, so
      // "Medium" looks up "DaylightRequirement_Medium".
      get => this.Id == ByRoomLevelId
                ? LorsaRa.Common.Collections.ResourceValue<string>.GetValue ( this.Id )
                : LorsaRa.Common.Collections.ResourceValue<string>.GetValue ( "DaylightRequirement_" + this.Id ) ;
    }

    public double DesiredIllumination { get; }
    public double AreaFractionForDesiredIllumination { get; }
    public double MinimalIllumination { get; }
    public double AreaFractionForMinimalIllumination { get; }

    #endregion

    #region Static

    public static string ByRoomLevelId = "ByRoom";

    public static DaylightLevel[ ] EvaluatedPointsGroupsOptions { get; }

    public static DaylightLevel[ ] RoomsOptions { get; }


    static DaylightLevel()
    {
      // All four levels use illuminances from the 100, 300, 500 and 750 set accepted by
      // DaylightFactorValues.GetDaylightFactor. For example, "Medium" requires 500 over 50.0 and
      // 300 over 95.0.
      RoomsOptions = new DaylightLevel[]
      {
        new DaylightLevel("Minimum", 300.0, 50.0, 100.0, 95.0),
        new DaylightLevel("Medium", 500.0, 50.0, 300.0, 95.0),
        new DaylightLevel("High", 750.0, 50.0, 500.0, 95.0),
        new DaylightLevel( "NV_361:2024" , 300.0 , 50.0 , 100.0 , 95.0 ) ,
      };

      // RoomsOptions must be assigned first because Concat reads it. The appended ByRoom entry has
      // all zeros and sits last.
      EvaluatedPointsGroupsOptions = RoomsOptions.Concat ( new DaylightLevel[ ]
      {
        new DaylightLevel( ByRoomLevelId, 0, 0, 0, 0),
      } ).ToArray ( );
    }

    #endregion

    public DaylightLevel( string id, double desiredIllumination, double areaFractionForDesiredIllumination, double minimalIllumination, double areaFractionForMinimalIllumination)
    {
      this.Id = id;
      this.DesiredIllumination = desiredIllumination;
      this.AreaFractionForDesiredIllumination = areaFractionForDesiredIllumination;
      this.MinimalIllumination = minimalIllumination;
      this.AreaFractionForMinimalIllumination = areaFractionForMinimalIllumination;
    }
  }
}
