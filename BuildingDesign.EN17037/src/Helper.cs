/*
 * Holds the daylight and view requirements of the EN17037 plugin and the sun geometry it uses. A
 * static constructor registers four dynamic properties. Changes to the daylight requirement, view
 * requirement or openings type on a room re-derive the desired values stored on that room's
 * evaluated points groups. The Init* extension methods give missing properties their defaults, and
 * the XML hooks save requirement levels as their Id and restore them by looking that Id up. The
 * sun helpers chain day number, declination, hour angle, height angle and azimuth into a direction
 * vector toward the sun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.Qualities.SI;
using LorsaRa.Common.WPF;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.Math;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.UI.WPF;
using BuildingDesign.Daylight;
using BuildingDesign.EN17037.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;
using BuildingDesign.Geolocation;
using BuildingDesign.Insolation;
using BuildingDesign.Opening;
using BuildingDesign.Plugin;
using BuildingDesign.Project;
using BuildingDesign.Room;
using Metadata = LorsaRa.Common.Metadata;

namespace BuildingDesign.EN17037
{
   /// <summary>
   /// Static class that provides basic functions used transversally in this plugin.
   /// </summary>
   public static class Helper
   {
      #region Public Fields

      /// <summary>
      /// Holds the type of openings used for the daylight evaluation.
      /// </summary>
      public static readonly DynamicProperty OpeningsTypeProperty;

      /// <summary>
      /// Holds information of the requirements for daylight parameters of a specific room.
      /// </summary>
      public static readonly DynamicProperty DaylightRequirementProperty;

      /// <summary>
      /// Holds information of the requirements for view parameters of a specific room.
      /// </summary>
      public static readonly DynamicProperty ViewRequirementProperty;

      /// <summary>
      /// Holds the median external diffuse illuminance value of an area.
      /// </summary>
      public static readonly DynamicProperty MedianExternalDiffuseIlluminanceProperty;

      #endregion Public Fields

      #region Static Constructors

      static Helper()
      {
         DynamicProperty dynamicProperty;
         // Each registration reuses the local dynamicProperty so the lines that follow configure
         // the property just registered. The PropertyChanged handler attached here is what makes
         // editing a room's requirement rewrite its groups' desired values.
         DaylightRequirementProperty = dynamicProperty = DynamicProperty.Register("DaylightRequirement", (DaylightLevel)null, true);
         DaylightRequirementProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CloneFast;
         dynamicProperty.PropertyChanged += OnDaylightRequirementChanged;
         Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("DaylightRequirement"));
         Metadata.Group.SetValue(dynamicProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
         // The text converter shows a DaylightLevel by its Name; any other value yields null, and
         // no back-conversion is supplied.
         LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[dynamicProperty.Metadata] = new DelegateConverter(v =>
         {
            if (v is DaylightLevel)
            {
               return (v as DaylightLevel).Name;
            }
            return null;
         }, (System.Func<object, object>)null);

         ViewRequirementProperty = dynamicProperty = DynamicProperty.Register("ViewRequirement", (ViewLevel)null, true);
         ViewRequirementProperty.CloneBehavior = DynamicProperty.CloneBehaviorModes.CloneFast;
         dynamicProperty.PropertyChanged += OnViewRequirementChanged;
         Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("ViewRequirement"));
         Metadata.Group.SetValue(dynamicProperty.Metadata, BuildingDesign.Helper.ComputationGroup);

         // The default is 0 lux, and the validation rule limits edits to the range 0 to 100000.
         MedianExternalDiffuseIlluminanceProperty = dynamicProperty = DynamicProperty.Register("MedianExternalDiffuseIlluminance", 0d, true);
         Metadata.Quality[dynamicProperty.Metadata] = Derived.Lux;
         Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("MedianExternalDiffuseIlluminance"));
         Metadata.Group.SetValue(dynamicProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
         LorsaRa.Common.WPF.Metadata.ValidationRule[dynamicProperty.Metadata] = new RangeValidationRule<double>(0, 100000);

         // The default is OpeningsType.Auto, meaning the openings kind of each group is decided
         // from the room's openings rather than forced.
         OpeningsTypeProperty = dynamicProperty = DynamicProperty.Register("OpeningsType", OpeningsType.Auto, true);
         dynamicProperty.PropertyChanged += OnOpeningsTypeChanged;
         Metadata.Name.SetValue(dynamicProperty.Metadata, new ResourceValue<string>("OpeningsType"));
         Metadata.Group.SetValue(dynamicProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
         LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[dynamicProperty.Metadata] = EnumToTextConverter.Create(typeof(OpeningsType));
      }

      #endregion Static Constructors


      #region XmlSerialization

      /// <summary>
      /// Adds the XML-deserializators of module "EN17037".
      /// </summary>
      /// <param name="reader">The XML-reader to which this function adds XML-deserializators.</param>
      public static void AddXMLActivators(IReader reader)
      {
         // The two parsers below undo the serializers registered in AddXMLSerializators: each
         // reads the next node's value as an Id and returns the option with that Id. First throws
         // when no option matches, so an Id that is not among the current options makes loading
         // fail.
         reader.Activators[typeof(EN17037).ToString()] = PluginBase.Activator.Instance;
         reader.XmlParsers[typeof(DaylightLevel).ToString()] = new DelegateXmlParser((w, xmlW) =>
         {
            xmlW.Read();
            string id = xmlW.Value;

            return DaylightLevel.EvaluatedPointsGroupsOptions.First(dr => dr.Id == id);
         });

         reader.XmlParsers[typeof(ViewLevel).ToString()] = new DelegateXmlParser((w, xmlW) =>
         {
            xmlW.Read();
            string id = xmlW.Value;

            return ViewLevel.Options.First(dr => dr.Id == id);
         });

         // The activator is registered under the nested type name string, so saved data that names
         // the provider by that string still resolves.
         reader.Activators["BuildingDesign.EN17037.EvaluatedPoints.ObservedValues.DaylightRatioNormal+DaylightRatioNormalValuesProvider"] = new BuildingDesign.EN17037.EvaluatedPoints.ObservedValues.DaylightRatioNormalValuesProvider.Activator();

      }

      /// <summary>
      /// Adds the XML-serializators of module "EN17037".
      /// </summary>
      /// <param name="writer">The XML writer to which this function adds XML-serializators.</param>
      public static void AddXMLSerializators(IWriter writer)
      {
         // Only the Id is written, so a loaded level is the shared option instance found by Id,
         // not a copy of the saved object.
         writer.XmlWriters[typeof(DaylightLevel)] = new DelegateXmlWriter<DaylightLevel>((dr, w, xmlW) => { xmlW.WriteValue(dr.Id); });
         writer.XmlWriters[typeof(ViewLevel)] = new DelegateXmlWriter<ViewLevel>((dr, w, xmlW) => { xmlW.WriteValue(dr.Id); });
      }
      #endregion XmlSerialization

      #region Public Methods

      /// <summary>
      /// <para>Updates the desired values of "DaylightRatio" and "DaylightRatioMinimal" daylight properties</para>
      /// <para>contained in the provided room indicator.</para>
      /// </summary>
      /// <param name="groups">    The list containing all evaluated points groups of the room.</param>
      /// <param name="roomDaylightLevel">The <see cref="DaylightLevel"/> object from which the values should be extracted</param>
      /// <param name="countryCode">Code of the project's country.</param>
      public static void UpdateDesiredValues(List<IEvaluatedPointsGroup> groups, DaylightLevel roomDaylightLevel, string countryCode, bool roomHasHorizontalOpenings)
      {
         // The level is validated before the empty check, so a null room level throws even when
         // there are no groups to update.
         ValidationHelper.ValidateNonNullArgument(roomDaylightLevel, "daylightLevel");

         if (groups.IsNullOrEmpty())
         {
            return;
         }

         // The table is looked up once for the country and used for every group.
         DaylightFactorValues daylightFactorValues = DaylightFactorValues.GetDesiredValues(countryCode);

         // The writes below are derived values, so they are made while the action stack is
         // suppressed and are not recorded as separate user actions.
         using (BuildingDesignInitialization.SuppressCurrentActionStack())
         {
            foreach (var evaluatedPointsGroup in groups)
            {
               // A group whose OpeningsType is not Auto overrides the room-wide flag for that
               // group only. For example, Vertical in a room with only horizontal openings makes
               // the flag false.
               bool localHasHorizontalOpenings = roomHasHorizontalOpenings;

               DaylightLevel d = evaluatedPointsGroup.Value<DaylightLevel>(DaylightRequirementProperty);
               var openingsType = evaluatedPointsGroup.Value<OpeningsType>(OpeningsTypeProperty);
               if (openingsType != OpeningsType.Auto)
               {
                  localHasHorizontalOpenings = openingsType == OpeningsType.Horizontal;
               }

               // A group with no level of its own, or one set to the "by room" option, inherits
               // the room's level.
               if (d == null || d.Id == DaylightLevel.ByRoomLevelId)
               {
                  d = roomDaylightLevel;
               }

               GetValues(d, daylightFactorValues, localHasHorizontalOpenings, ref countryCode, out double daylightFactorMin, out double daylightMin, out double daylightFactor,
                  out double daylight);

               // DaylightRatioNormal groups receive daylight-factor targets, and every other group
               // receives illuminance targets. Values that come back as 0 clear the property
               // instead of storing 0.
               if (evaluatedPointsGroup.ObservedValue is DaylightRatioNormal)
               {
                  SetOrClearValue(evaluatedPointsGroup, daylightFactorMin,
                     DaylightRatioNormal.DaylightRatioNormalDesiredMinimalValueProperty);
                  SetOrClearValue(evaluatedPointsGroup, daylightFactor,
                     DaylightRatioNormal.DaylightRatioNormalDesiredValueProperty);
               }
               else
               {
                  SetOrClearValue(evaluatedPointsGroup, daylightMin,
                     BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.IlluminationNormalDesiredMinimalValueProperty);
                  SetOrClearValue(evaluatedPointsGroup, daylight,
                     BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.IlluminationNormalDesiredAverageValueProperty);
               }
            }
         }
      }


      /// <summary>
      /// Computes the four targets for one group; any target that does not apply stays 0. When the
      /// level Id is "NV_361:2024" it uses fixed factors and appends a suffix to the caller's
      /// countryCode through the ref parameter.
      /// </summary>
      private static string GetValues(DaylightLevel roomDaylightLevel, DaylightFactorValues desiredValues, bool localHasHorizontalOpenings, ref string countryCode, out double daylightFactorMin, out double daylightMin,
         out double daylightFactor,
         out double daylight)
      {

         bool nv_361 =roomDaylightLevel.Id== "NV_361:2024";
         if (nv_361)
         {
            countryCode += "_NV_361:2024";
         }


         daylightFactorMin = 0;
         daylightMin = 0;
         daylightFactor = 0;
         daylight = 0;

         if (nv_361)
         {

            // With horizontal openings the target factor is 1.5, otherwise 1; the minimum factor
            // is 0.5 either way. The illuminance targets stay 0, so for non-ratio groups both
            // illuminance properties are cleared.
            if (localHasHorizontalOpenings)
            {
               daylightFactor = 1.5;
               daylightFactorMin = 0.5;
            }
            else
            {
               daylightFactor = 1;
               daylightFactorMin = 0.5;
            }
         }
         else if (localHasHorizontalOpenings)
         {
            // With horizontal openings only the desired average is set. The minimum factor and
            // minimum illuminance stay 0, so SetOrClearValue removes the minimum properties from
            // the group.
            daylightFactor = desiredValues.GetDaylightFactor(roomDaylightLevel.DesiredIllumination);
            daylight = roomDaylightLevel.DesiredIllumination;
         }
         else
         {
            // Both the minimal and the desired illuminance of the level are converted to daylight
            // factors through the country table, and the raw illuminances are kept for the
            // non-ratio groups.
            daylightFactorMin = desiredValues.GetDaylightFactor(roomDaylightLevel.MinimalIllumination);
            daylightFactor = desiredValues.GetDaylightFactor(roomDaylightLevel.DesiredIllumination);

            daylightMin = roomDaylightLevel.MinimalIllumination;
            daylight = roomDaylightLevel.DesiredIllumination;
         }

         return countryCode;
      }

      /// <summary>
      /// Updates the median external diffuse illuminance value of all areas in specified project.
      /// </summary>
      /// <param name="project">Project that contains areas.</param>
      public static void UpdateMedianExternalDiffuseIlluminance(Project.Project project)
      {
         ValidationHelper.ValidateNonNullArgument(project, "project");
         ISceneNode<Vector3> scene = Project.Helper.Scene(project);
         // One country value is written to every node on the "Area" semantic path. SetValueFast is
         // used, so the change handlers of other properties are not involved.
         DaylightFactorValues daylightFactorValues = DaylightFactorValues.GetDesiredValues(project.Address.CountryCode);

         foreach (var area in Project.Helper.FindSemanticPath(scene, "Area"))
         {
            area.DP.SetValueFast(MedianExternalDiffuseIlluminanceProperty, daylightFactorValues.MedianExternalDiffuseIlluminance);
         }
      }

      public static void UpdateDesiredValues(List<IEvaluatedPointsGroup> groups, ViewLevel viewLevel, Project.Project project)
      {
         // Both arguments are checked before the empty check, so null arguments throw even for an
         // empty list.
         ValidationHelper.ValidateNonNullArgument(viewLevel, "viewLevel");
         ValidationHelper.ValidateNonNullArgument(project, "project");

         if (groups.IsNullOrEmpty())
         {
            return;
         }

         using (project.ActionStack.Suppress())
         {

            foreach (var evaluatedPointsGroup in groups)
            {
               // Every group gets the same view length and horizontal angle from the level; no
               // filtering by observed value is done here, so callers pass only View groups.
               evaluatedPointsGroup.SetValue(EvaluatedPoints.ObservedValues.View.ViewDesiredMinimalViewLengthProperty, viewLevel.ViewLength);
               evaluatedPointsGroup.SetValue(EvaluatedPoints.ObservedValues.View.ViewDesiredMinimalHorizontalViewAngleProperty, viewLevel.HorizontalViewAngle);
            }
         }



      }

      /// <summary>
      /// Finds the lowest threshold, at or above the desired minimum less 0.05, at which enabled
      /// points meet both share rules. Returns 0 when the group is null or empty, when its maximum
      /// ratio is not positive, or when either desired value is not positive.
      /// </summary>
      public static double FindCompliantIsolineValue(IEvaluatedPointsGroup group)
      {
         if (group.IsNull())
         {
            return 0;
         }



         if (group.Children.Count == 0)
         {
            return 0;
         }

         if (group.Value<double>(DaylightRatioNormal.DaylightRatioNormalMaxValueProperty) <= 0)
         {
            return 0;
         }

         var minValue = group.Value<double>(DaylightRatioNormal.DaylightRatioNormalDesiredMinimalValueProperty);

         if (minValue <= 0)
         {
            return 0;
         }

         var desiredValue = group.Value<double>(DaylightRatioNormal.DaylightRatioNormalDesiredValueProperty);

         if (desiredValue <= 0)
         {
            return 0;
         }

         // Thresholds rise by 0.01 from minValue - 0.05 up to desiredValue. For example, with
         // minimum 2 and desired 3 the scan tests 1.95, 1.96 and so on up to about 3, and returns
         // 0 if none qualifies.
         for (double isolineStep = minValue - 0.05; isolineStep <= desiredValue; isolineStep += 0.01)
         {
            int numberOfPoints = 0;
            int numberOfPointsOutsideMinimum = 0;
            int numberOfPointsOutsideDesired = 0;

            foreach (var point in group.Children)
            {
               // Disabled points and points below the current threshold are left out of every
               // count, so the shares below are taken only over enabled points at or above the
               // threshold.
               if (!point.IsEnabled)
               {
                  continue;
               }

               double val = point.Value<double>(DaylightRatioNormal.DaylightRatioNormalValueProperty);

               if (val < isolineStep)
               {
                  continue;
               }

               numberOfPoints++;

               if (val > desiredValue)
               {
                  numberOfPointsOutsideDesired++;
               }
               if (val > minValue)
               {
                  numberOfPointsOutsideMinimum++;
               }
            }

            // The threshold qualifies when at least half the counted points exceed the desired
            // value and at least 95 percent exceed the minimum. If no point is counted, both
            // divisions give NaN, the comparisons are false, and the scan goes on.
            if ((double)numberOfPointsOutsideDesired / numberOfPoints >= 0.5 && (double)numberOfPointsOutsideMinimum / numberOfPoints >= 0.95)
               return isolineStep;
         }

         return 0;
      }

      /// <summary>
      /// Takes the true sun time in seconds (0 to 86400 inclusive) and converts it to hours. Noon
      /// gives 0, and each hour away from noon adds 15 degrees. For example, 32400 s is 9 h, which
      /// gives (12 - 9) * 15 = 45 degrees, about 0.785 rad.
      /// </summary>
      public static double GetHourAngle(double realSunTime)
      {
         if (realSunTime < 0 || realSunTime > 24 * 3600)
         {
            throw new ArgumentException(string.Format("Real sun time must be in interval <0;24>. Used value : {0}", realSunTime));
         }

         realSunTime /= 3600;
         return AngleHelper.DegreeToRadian((12 - realSunTime) * 15);
      }

      /// <summary>
      /// Uses the same day range and 360 * day / 365 angle as GetDeclination. The sum of the cosine
      /// terms is divided by 60 before it is returned.
      /// </summary>
      public static double TimeEquation(int day)
      {
         if (day < 1 || day > 365)
         {
            throw new ArgumentException($"Invalid day value: {day}. Valid range is <1 - 365>.");
         }

         double angle = AngleHelper.DegreeToRadian(360 * day / 365.0);

         return (0.0066 + 7.3525 * Math.Cos(angle + AngleHelper.DegreeToRadian(85.9)) + 9.9359 * Math.Cos(2 * angle + AngleHelper.DegreeToRadian(108.9)) + 0.3387 * Math.Cos(3 * angle + AngleHelper.DegreeToRadian(105.2))) / 60;
      }

      /// <summary>
      /// The day number must lie in 1 to 365, the range GetDayInYearNumber produces. The series is
      /// evaluated in degrees and the result is returned in radians.
      /// </summary>
      public static double GetDeclination(int day)
      {
         if (day < 1 || day > 365)
         {
            throw new ArgumentException($"Invalid day value: {day}. Valid range is <1 - 365>.");
         }

         double angle = 360 * day / 365.0;

         return AngleHelper.DegreeToRadian(0.3948 - 23.2559 * Math.Cos(AngleHelper.DegreeToRadian(angle + 9.1)) - 0.3915 * Math.Cos(AngleHelper.DegreeToRadian(2 * angle + 5.4)) -
            0.1764 * Math.Cos(AngleHelper.DegreeToRadian(3 * angle + 26)));


      }

      public static double GetAzimuth(double latitude, double declination, double sunHeightAngle, double trueSunTime)
      {
         // The value passed to Acos is clamped to [-1, 1]. Rounding can push it just outside that
         // range, where Math.Acos returns NaN.
         var lat = (System.Math.Sin(sunHeightAngle) * System.Math.Sin(latitude) - System.Math.Sin(declination)) / (System.Math.Cos(sunHeightAngle) * System.Math.Cos(latitude));

         if (lat > 1)
         {
            lat = 1;
         }
         else if (lat < -1)
         {
            lat = -1;
         }

         // Up to and including noon (12 h of true sun time) the result is pi minus the angle,
         // after noon pi plus it, which places morning and afternoon positions on opposite sides
         // of pi.
         if (trueSunTime / 3600 <= 12)
         {
            return AngleHelper.DegreeToRadian(180) - System.Math.Acos(lat);

         }

         return AngleHelper.DegreeToRadian(180) + System.Math.Acos(lat);
      }



      public static int GetDayInYearNumber(int day, int month)
      {
         // The fixed year below is not a leap year. Building 29 February in it would throw, so the
         // substitution is also needed to keep the DateTime constructor valid.
         if (day == 29 && month == 2)
         {
            //as in here 29.2,1.3 and 28.2, 2.3 have the same elevation angle, for simplicity use only 28.2.
            //That way no checks are needed later when extracting tables.
            day = 28;
         }

         var CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
         var CurrentCalendar = CurrentCulture.Calendar;

         // Because the year is fixed, a given calendar date always maps to the same number, for
         // example 1 March to 60, and the result stays within 1 to 365 as GetDeclination requires.
         return CurrentCalendar.GetDayOfYear(new DateTime(2019, month, day));
      }


      /// <summary>
      /// Builds a normalized vector toward the sun for the given date, true sun time in seconds and
      /// site coordinates in degrees. toSunDirection is filled even when the method returns false
      /// because the sun's height angle is below minimalSunheightAngle.
      /// </summary>
      public static bool GetToSunDirection(GPSCoordinates gpsCoordinates, int day, int month, double trueSunTime, double angleToNorth, double minimalSunheightAngle, out Vector3 toSunDirection)
      {
         var meridianConvergence = BuildingDesign.Insolation.Helper.GetMeridianConvergence(AngleHelper.DegreeToRadian(gpsCoordinates.Longitude));
         double declination = Helper.GetDeclination(Helper.GetDayInYearNumber(day, month));
         double hourAngle = Helper.GetHourAngle(trueSunTime);
         double heightAngle = BuildingDesign.Insolation.Helper.GetHeightAngle(AngleHelper.DegreeToRadian(gpsCoordinates.Latitude), declination, hourAngle);
         var azimuth = Helper.GetAzimuth(AngleHelper.DegreeToRadian(gpsCoordinates.Latitude), declination, heightAngle, trueSunTime);
         // E1 is first rotated about E3 by the height angle, then about negated E2 by the azimuth
         // corrected by meridian convergence and the project's angle to north, less a quarter
         // turn.
         var sunDir = new Quaternion(Vector3.E3, heightAngle) * Vector3.E1;
         sunDir = new Quaternion(Vector3.E2Negated, azimuth + meridianConvergence + angleToNorth - System.Math.PI / 2) * sunDir;
         toSunDirection = sunDir;
         toSunDirection.Normalize();

         if (heightAngle < minimalSunheightAngle)
         {
            return false;
         }

         return true;
      }


      public static void InitAreaProperties(this ISceneNode<Vector3> area)
      {
         // Cleanness is only set when the area has none, so a value the user has chosen is kept.
         if (!area.DP.Contains(Room.Helper.CleannessProperty))
         {
            Room.Helper.SetCleanness(area, Cleanness.Standard);
         }

         BuildingDesign.Computations.Helper.InitComputationProperties(area);

         // The sky type is copied from settings only when the area does not already carry one.
         BuildingDesign.Helper.SetFromSettingsIfNotContained(area.DP, Daylight.Helper.SkyTypeProperty);


      }

      #endregion Public Methods



      #region Room
      ///<summary>
      /// Initializes all the necessary properties of the specified room.
      ///</summary>
      ///<param name="room">The specified room.</param>
      public static void InitRoomProperties(this ISceneNode<Vector3> room)
      {
         // Each default is written only when the property is missing, so an existing requirement
         // survives re-initialization. A new room gets the first daylight level option.
         if (!room.DP.Contains(DaylightRequirementProperty))
         {
            room.DP.SetValueFast(DaylightRequirementProperty, DaylightLevel.EvaluatedPointsGroupsOptions[0]);
         }

         if (!room.DP.Contains(OpeningsTypeProperty))
         {
            room.DP.SetValueFast(OpeningsTypeProperty, OpeningsType.Auto);
         }

         // The view requirement is only initialized in beta deployments; otherwise rooms stay
         // without it.
         if (DeploymentManager.Instance.IsBeta() && !room.DP.Contains(ViewRequirementProperty))
         {
            room.DP.SetValueFast(ViewRequirementProperty, ViewLevel.Options[0]);
         }
      }
      #endregion Room

      #region EvaluatedPointsGroup
      ///<summary>
      /// Initializes all the necessary properties of the specified evaluatedPointsGroup.
      ///</summary>
      ///<param name="evaluatedPointsGroup">The specified evaluatedPointsGroup.</param>
      public static void InitEvaluatedPointsGroupProperties(this ISceneNode<Vector3> evaluatedPointsGroup)
      {

         // A node that is not an IEvaluatedPointsGroup falls into the else branch and has both
         // properties cleared.
         var obj = evaluatedPointsGroup as IEvaluatedPointsGroup;




         // Check if resource is a DaylightRatioNormal
         if (obj is not null && obj.ObservedValue is DaylightRatioNormal)
         {
            // A new DaylightRatioNormal group gets the last daylight option and Auto openings;
            // groups observing anything else lose both properties, since only ratio groups use
            // them here.
            if (!evaluatedPointsGroup.DP.Contains(DaylightRequirementProperty))
            {
               evaluatedPointsGroup.DP.SetValueFast(DaylightRequirementProperty, DaylightLevel.EvaluatedPointsGroupsOptions.Last());
            }

            if (!evaluatedPointsGroup.DP.Contains(OpeningsTypeProperty))
            {
               evaluatedPointsGroup.DP.SetValueFast(OpeningsTypeProperty, OpeningsType.Auto);
            }
         }
         else
         {
            evaluatedPointsGroup.DP.ClearValueFast(DaylightRequirementProperty);
            evaluatedPointsGroup.DP.ClearValueFast(OpeningsTypeProperty);
         }
      }
      #endregion EvaluatedPointsGroup

      #region Project
      ///<summary>
      /// Initializes all the necessary properties of the specified project.
      ///</summary>
      ///<param name="project">The specified project.</param>
      public static void InitProjectProperties(Project.Project project)
      {
         // Coordinates and meridian convergence are set together and only when the coordinates are
         // missing. This keeps the convergence consistent with the default longitude of 15
         // degrees.
         if (!project.Contains(Insolation.Helper.GPSCoordinatesProperty))
         {
            project.SetValueFast(Insolation.Helper.GPSCoordinatesProperty, new GPSCoordinates(50, 15));
            project.SetValueFast(Insolation.Helper.MeridianConvergenceProperty, Insolation.Helper.GetMeridianConvergence(AngleHelper.DegreeToRadian(15)));

         }

         Opening.Helper.InitOpeningProperties(project);


         if (!project.Contains(Insolation.Helper.AngleToNorthProperty))
         {
            project.SetValueFast(Insolation.Helper.AngleToNorthProperty, 0.0);
         }

         if (!project.Contains(Insolation.Helper.InsolationDateProperty))
         {
            // A missing insolation date defaults to 1 March of the current year.
            project.SetValueFast(Insolation.Helper.InsolationDateProperty, new DateTime(DateTime.Today.Year, 3, 1));
         }
      }
      #endregion Project

      /// <summary>
      /// For each room, collects the child groups that observe DaylightRatioNormal or
      /// DaylightNormal and recomputes their desired values from the room's daylight level and
      /// openings. Rooms without such groups are skipped before their level is read.
      /// </summary>
      public static void UpdateEvaluatedPointsGroupsFromDaylightRequirement(string countryCode, IEnumerable<ISceneNode<Vector3>> rooms)
      {
         ValidationHelper.ValidateNonNullArgument(rooms, "rooms");
         List<IEvaluatedPointsGroup> groups = new List<IEvaluatedPointsGroup>();

         foreach (var room in rooms)
         {
            foreach (var node in room.Children)
            {
               if (node is IEvaluatedPointsGroup evaluatedPointsGroup)
               {
                  if (evaluatedPointsGroup.ObservedValue is DaylightRatioNormal ||
                      evaluatedPointsGroup.ObservedValue is DaylightNormal)
                  {
                     groups.Add(evaluatedPointsGroup);
                  }
               }
            }

            if (groups.Count == 0)
            {
               continue;
            }

            DaylightLevel roomRequiredLevel = room.Value<DaylightLevel>(Helper.DaylightRequirementProperty);
            UpdateDesiredValues(groups, roomRequiredLevel, countryCode, DaylightRatioNormal.RoomHasOnlyHorizontalOpenings(room));
            // The list is reused for the next room, so it must be emptied here. On the skip path
            // it is already empty.
            groups.Clear();
         }
      }

      private static void OnViewRequirementChanged(object sender, PropertyChangedEventArgs e)
      {
         if (sender is not ISceneNode<Vector3> room)
         {
            return;
         }

         UpdateEvaluatedPointsGroupsFromViewRequirement(room);

      }

      private static void OnDaylightRequirementChanged(object sender, PropertyChangedEventArgs e)
      {
         // Only room nodes trigger an update. A group's own requirement change does not pass this
         // check and updates nothing here.
         if (sender is not ISceneNode<Vector3> room || !Project.Helper.IsRoom(room))
         {
            return;
         }

         // The country code comes from the current project. When there is no current project, the
         // null-conditional chain passes null.
         UpdateEvaluatedPointsGroupsFromDaylightRequirement((BuildingDesignInitialization.Instance?.ProjectsViewModel?.CurrentProjectViewModel?.Model as Project.Project)?.Address.CountryCode,
            new[] { room });
      }

      private static void OnOpeningsTypeChanged(object sender, PropertyChangedEventArgs e)
      {
         // Any scene node that raises the change is treated as a room, and its direct children are
         // scanned for daylight groups.
         if (sender is not ISceneNode<Vector3> room)
         {
            return;
         }

         UpdateEvaluatedPointsGroupsFromDaylightRequirement((BuildingDesignInitialization.Instance?.ProjectsViewModel?.CurrentProjectViewModel?.Model as Project.Project)?.Address.CountryCode,
            new[] { room });
      }

      /// <summary>
      /// Collects the room's child groups that observe View and applies the room's view level to
      /// them. The current project is read without null checks, so a project must be open.
      /// </summary>
      private static void UpdateEvaluatedPointsGroupsFromViewRequirement(ISceneNode<Vector3> room)
      {
         List<IEvaluatedPointsGroup> groups = new List<IEvaluatedPointsGroup>();

         foreach (var node in room.Children)
         {
            if (node is IEvaluatedPointsGroup evaluatedPointsGroup)
            {
               if (evaluatedPointsGroup.ObservedValue is View)
               {
                  groups.Add(evaluatedPointsGroup);
               }
            }
         }

         if (groups.Count == 0)
         {
            return;
         }

         ViewLevel roomViewLevel = room.Value<ViewLevel>(Helper.ViewRequirementProperty);
         Project.Project project = BuildingDesignInitialization.Instance.ProjectsViewModel.CurrentProjectViewModel.Model as Project.Project;
         UpdateDesiredValues(groups, roomViewLevel, project);
      }

      /// <summary>
      /// Positive values are stored and anything else clears the property. A target of 0 from
      /// GetValues removes a stale desired value instead of saving 0.
      /// </summary>
      private static void SetOrClearValue(IEvaluatedPointsGroup group, double value, DynamicProperty property)
      {
         if (value > 0)
         {
            group.SetValue(property, value);
         }
         else
         {
            group.ClearValue(property);
         }
      }
   }
}
