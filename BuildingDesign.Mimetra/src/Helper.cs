using System;
using System.ComponentModel;
using System.Linq;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.Math.GeometricAlgebra;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using LorsaRa.Math.LinearAlgebra.Geometry.D3;
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Modelling.Scene.Nodes.D3;
using BuildingDesign.Geolocation;
using BuildingDesign.Project;
using BuildingDesign.Tutorials;
using BuildingDesign.Mimetra.EvaluatedPointsGroups;

namespace BuildingDesign.Mimetra
{
	public static class Helper
	{
		static Helper()
		{
			BuildingDesign.Helper.AddDefaultSufix(Properties.Resources.MimetraName);
			
			#region IsBuildingSecluded

			IsBuildingSecludedProperty =
				DynamicProperty.RegisterUnset<bool>("IsBuildingSecluded", typeof(DynamicProperties), false, true);
			((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(IsBuildingSecludedProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
			LorsaRa.Common.Metadata.Name.SetValue(IsBuildingSecludedProperty.Metadata, new ResourceValue<string>("IsBuildingSecluded"));
			
			#endregion
			#region HorizontalAngleLimit

			HorizontalAngleLimitProperty =
				DynamicProperty.RegisterUnset<double>("HorizontalAngleLimit", typeof(DynamicProperties), false, true);
			((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(HorizontalAngleLimitProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
			LorsaRa.Common.Metadata.Name.SetValue(HorizontalAngleLimitProperty.Metadata, new ResourceValue<string>("HorizontalAngleLimit"));
			LorsaRa.Common.Metadata.Quality[HorizontalAngleLimitProperty.Metadata] = LorsaRa.Common.Qualities.SI.Derived.Radian;
			LorsaRa.Common.Metadata.StepChange[HorizontalAngleLimitProperty.Metadata] = AngleHelper.DegreeToRadian(5);
			
			#endregion
			#region GenerateInsolationPointsOnOppeningGlass

			GenerateInsolationPointsOnOppeningGlassProperty =
				DynamicProperty.RegisterUnset<bool>("GenerateInsolationPointsOnOppeningGlass", typeof(DynamicProperties), false, true);
			((IMetadataKey<string, object>)LorsaRa.Common.Metadata.Group).SetValue(GenerateInsolationPointsOnOppeningGlassProperty.Metadata, BuildingDesign.Helper.ComputationGroup);
			LorsaRa.Common.Metadata.Name.SetValue(GenerateInsolationPointsOnOppeningGlassProperty.Metadata, new ResourceValue<string>("GenerateInsolationPointsOnOppeningGlass"));
			
			GenerateInsolationPointsOnOppeningGlassProperty.PropertyChanged += OnGenerateInsolationPointsOnOppeningGlassChanged;

			#endregion
		}

		#region API
		public static readonly DynamicProperty IsBuildingSecludedProperty;
		public static readonly DynamicProperty HorizontalAngleLimitProperty;
		public static readonly DynamicProperty GenerateInsolationPointsOnOppeningGlassProperty;

		/// <summary>
		/// Add XML activators to <paramref name="reader"/>.
		/// </summary>
		/// <param name="reader">Reader.</param>
		public static void AddXMLActivators(LorsaRa.Common.XML.IReader reader)
		{
			reader.Activators[typeof(Mimetra).ToString()] = BuildingDesign.Plugin.PluginBase.Activator.Instance;
			reader.Activators["BuildingDesign.Mimetra.GPSCoordinates"] = new BuildingDesign.Geolocation.GPSCoordinates.Activator();
			reader.Activators["BuildingDesign.Mimetra.EvaluatedPoints.ObservedValues.InsolationInterval"] = new BuildingDesign.Insolation.EvaluatedPoints.ObservedValues.InsolationInterval.Activator();
		}

		/// <summary>
		/// Compute hour angle [rad] from real sun time.
		/// </summary>
		/// <param name="realSunTime">Real sun time [s].</param>
		/// <returns>Hour angle [rad].</returns>
		/// <exception cref="ArgumentException">When real sun time is out of interval &lt;0;24&gt;</exception>
		public static double GetHourAngle(double realSunTime)
		{
			// Accepts seconds in [0; 86400], although the message speaks of hours; 86400 s is 24
			// h, so the check and the message describe the same range.
			if (realSunTime < 0 || realSunTime > 86400)
			{
				throw new ArgumentException(
					$"Real sun time must be in interval <0;24>. Used value : {realSunTime}");
			}

			// Converts seconds to hours, so 12:00 (43200 s) becomes 12 and gives an hour angle of
			// 0.
			realSunTime /= 3600;

			// The sun moves 15 degrees per hour and solar noon is 0: 9:00 gives -45 degrees, 18:00
			// gives +90 degrees. Negative means morning, positive afternoon.
			var result = 15 * (realSunTime - 12);
			return AngleHelper.DegreeToRadian(result);
		}

		/// <summary>
		/// Compute declination [rad] from date.
		/// </summary>
		/// <param name="day">Day from interval <1;31>.</param>
		/// <param name="month">Month from interval <1;12>.</param>
		public static double GetDeclination(int day, int month)
		{
			// The sine argument is in degrees and the result is at most ±23.45 degrees. Example:
			// day 21, month 6 gives 0.98*21 + 29.7*6 - 109 = 90.78, so about +23.45 degrees.
			double result =
				23.45 * Math.Sin(
					AngleHelper.DegreeToRadian((0.98 * day + 29.7 * month - 109)));

			// The formula yields degrees, so convert the result to radians like the other angle
			// helpers.
			return AngleHelper.DegreeToRadian(result);
		}

		/// <summary>
		/// Compute azimuth [rad].
		/// More information on : http://www.sunearthtools.com/dp/tools/pos_sun.php?lang=en#intro_formule               
		/// </summary>
		/// <param name="latitude">Geographic latitude [rad].</param>
		/// <param name="declination">Declination [rad].</param>
		/// <param name="hourAngle">Hour angle [rad].</param>
		/// <param name="heightAngle">Height angle [rad].</param>
		public static double GetAzimuth7(double latitude, double declination, double hourAngle, double heightAngle)
		{
			double cosHeightAngle = Math.Cos(heightAngle);
			double sinLatitude = Math.Sin(latitude);

			// Guards the divisions by cos(heightAngle) and sin(latitude). Zenith sun or a latitude
			// of exactly 0 returns azimuth 0.
			if (cosHeightAngle == 0 || sinLatitude == 0)
			{
				return 0; // no insolation
			}

			double cosAzimuth = (Math.Tan(latitude) / cosHeightAngle) * (Math.Sin(heightAngle) - (Math.Sin(declination) / sinLatitude));

			// Rounding can push the value slightly outside [-1; 1], where Acos would return NaN,
			// so it is clamped first.
			cosAzimuth = Math.Max(cosAzimuth, -1);
			cosAzimuth = Math.Min(cosAzimuth, 1);

			// Acos only gives [0; π], so the sign of the hour angle decides the side: morning
			// (negative) maps to negative azimuth.
			return hourAngle >= 0 ? Math.Acos(cosAzimuth) : -Math.Acos(cosAzimuth);
		}

		/// <summary>
		/// Compute azimuth [rad].
		/// </summary>
		/// <param name="latitude">Geographic latitude [rad].</param>
		/// <param name="declination">Declination [rad].</param>
		/// <param name="hourAngle">Hour angle [rad].</param>
		/// <param name="heightAngle">Height angle [rad].</param>
		public static double GetAzimuth8(double latitude, double declination, double hourAngle, double heightAngle)
		{
			double cosHeightAngle = Math.Cos(heightAngle);

			if (cosHeightAngle == 0)
			{
				return 0; // no insolation
			}

			// With the sun at the zenith, cos(heightAngle) is 0 and the division is undefined;
			// that case was already returned above.
			double cos = (Math.Sin(latitude) * Math.Cos(declination) * Math.Cos(hourAngle) - Math.Cos(latitude) * Math.Sin(declination)) / cosHeightAngle;

			// Clamp into [-1; 1] so that Acos never returns NaN because of rounding.
			if (cos > 1)
			{
				cos = 1;
			}
			else if (cos < -1)
			{
				cos = -1;
			}

			// The same sign rule as GetAzimuth7: afternoon gives positive azimuth, morning
			// negative.
			return hourAngle >= 0 ? Math.Acos(cos) : -Math.Acos(cos);
		}

		/// <summary>
		/// Compute azimuth [rad].
		/// </summary>
		/// <param name="latitude">Geographic latitude [rad].</param>
		/// <param name="declination">Declination [rad].</param>
		/// <param name="hourAngle">Hour angle [rad].</param>
		/// <param name="heightAngle">Height angle [rad].</param>
		public static double GetAzimuth9(double latitude, double declination, double hourAngle, double heightAngle)
		{
			double cosHeightAngle = Math.Cos(heightAngle);

			if (cosHeightAngle == 0)
			{
				return 0; // no insolation
			}

			double result = (Math.Sin(hourAngle) * Math.Cos(declination)) / cosHeightAngle;

			// Asin only covers [-π/2; π/2], so this form cannot tell the two sides apart once the
			// azimuth passes ±90 degrees.
			return Math.Asin(result);
		}

		/// <summary>
		/// Compute azimuth [rad] .
		/// </summary>
		/// <param name="latitude">Geographic latitude [rad].</param>
		/// <param name="declination">Declination [rad].</param>
		/// <param name="hourAngle">Hour angle [rad].</param>
		/// <param name="heightAngle">Height angle [rad].</param>
		public static double GetAzimuth10(double latitude, double declination, double hourAngle, double heightAngle)
		{
			double denominator =
				Math.Sin(latitude) * Math.Cos(hourAngle) - Math.Cos(latitude) * Math.Tan(declination);

			if (denominator == 0)
			{
				return 0; // no insolation
			}

			// Atan returns values in (-π/2; π/2), so the sign of the denominator is lost and the
			// quadrant is not resolved.
			return Math.Atan(Math.Sin(hourAngle) / denominator);
		}

		/// <summary>
		/// Compute direction to sun.
		/// </summary>
		/// <param name="gpsCoordinates">GPS coordinates.</param>
		/// <param name="day">Day</param>
		/// <param name="month">Month</param>
		/// <param name="realSunTime">Real sun time
		/// <param name="angleToNorth">Angle to north.</param>  
		/// <param name="minimalSunHeightAngle">Minimal valid sun height angle.</param>  
		/// <param name="toSunDirection">To sun direction.</param>
		/// <returns>True, when sun height angle is bigger or equal to <paramref name="minimalSunHeightAngle"/>.</returns>
		public static bool GetToSunDirection(
			GPSCoordinates gpsCoordinates,
			int day, int month,
			double realSunTime,
			double angleToNorth,
			double minimalSunHeightAngle,
			out Vector3 toSunDirection)
		{
			// GPS coordinates are held in degrees; every trigonometric helper expects radians.
			double meridianConvergence =
				BuildingDesign.Insolation.Helper.GetMeridianConvergence(AngleHelper.DegreeToRadian(gpsCoordinates.Longitude));
			double declination = GetDeclination(day, month);
			double hourAngle = GetHourAngle(realSunTime);
			double heightAngle = BuildingDesign.Insolation.Helper.GetHeightAngle(AngleHelper.DegreeToRadian(gpsCoordinates.Latitude), declination, hourAngle);
			// GetAzimuth8 is the variant used for the sun direction; the other azimuth overloads
			// are not called here.
			double azimuth = GetAzimuth8(AngleHelper.DegreeToRadian(gpsCoordinates.Latitude), declination, hourAngle, heightAngle);

			// First tilt the E1 axis up by the height angle around E3, then turn it around -E2 by
			// the azimuth plus the project corrections. The quaternions are applied in that order,
			// rot7 before rot8.
			var rot7 = new Quaternion(Vector3.E3,
				heightAngle);
			// The extra π/2 aligns azimuth 0 with the drawing's north axis. The meridian
			// convergence and the project's angle to north turn the result into drawing
			// coordinates.
			var rot8 = new Quaternion(Vector3.E2Negated,
				azimuth + meridianConvergence + angleToNorth + Math.PI / 2);

			var vec2 = Vector3.E1;
			var vec3 = rot7 * vec2;
			var result = rot8 * vec3;
			// The direction is always written, even when the method returns false, so callers get
			// a vector for a sun below the limit too.
			toSunDirection = result;
			toSunDirection.Normalize();

			// A sun lower than the limit does not count as insolation; the boundary value itself
			// is accepted.
			if (heightAngle < minimalSunHeightAngle)
			{
				return false;
			}

			return true;
		}
		#endregion
		#region Tutorial

		/// <summary>
		/// Append ShowProjectProperties chapter.
		/// </summary>
		/// <param name="tutorial">Tutorial.</param>
		public static void AppendShowProjectPropertiesChapter(this Tutorial tutorial)
		{
			var chapter = tutorial.AddChapter();

			chapter.AddCommentCS("Před výpočtem proslunění musíme zkontrolovat nastavení GPS souřadnic.",
				"Pokud je to potřeba, můžeme otočit výkres proti severu.",
				"Ve výchozím stavu je sever nahoře a jih dole.",
				"Obě hodnoty jsou uloženy jako vlastnosti projektu.");

			chapter.AddCommentSK("Pred výpočtom preslnenia musíme skontrolovať nastavenie GPS súradníc.",
				"Ak je to potrebné, môžeme otočiť výkres proti severu.",
				"V predvolenom stave je sever hore a juh dole.",
				"Obe hodnoty sú uložené ako vlastnosti projektu.");

			chapter.AddCommentEN("Before sunlight computation we have to check the GPS coordinates.",
				"If necessary, we change the drawing orientation to the north.",
				"By default, the north is at the top and south is at the bottom.",
				"Both values are stored as project properties.");

			chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(BuildingDesign.Insolation.Helper.GPSCoordinatesProperty.Property));
			chapter.AddEmptyStep();

			chapter.AddStep(ch => ch.Tutorial.MoveCursorToProperty(BuildingDesign.Insolation.Helper.AngleToNorthProperty.Property));
			chapter.AddEmptyStep();
		}

		/// <summary>
		/// Append AddAppartment chapter.
		/// </summary>
		/// <param name="tutorial">Tutorial.</param>
		public static void AppendAddAppartmentChapter(this Tutorial tutorial)
		{
			var chapter = tutorial.AddChapter();

			chapter.AddCommentCS("Při výpočtu proslunění se hodnotí prosluněná plocha bytu.",
				"Proto začneme přidáním bytu.",
				"Nové místnosti se potom automaticky vloží do naposledy vytvořeného bytu.");
			chapter.AddCommentSK("Pri výpočte preslnenia sa hodnotí preslnená plocha bytu.",
				"Preto začneme pridaním bytu.",
				"Nové miestnosti sa potom automaticky vložia do naposledy vytvoreného bytu.");
			chapter.AddCommentEN("When we compute sunlight, we will evaluate insolated area of apartment.",
				"Therefore, we will start by adding apartment.",
				"New rooms will then be automatically inserted into the latest apartment.");

			chapter.AddCommandStepWithMove<BuildingDesign.Project.ProjectViewModel>(
				"AddApartment", null);
		}

		/// <summary>
		/// Append AddRoom2 chapter
		/// </summary>
		/// <param name="tutorial">Tutorial.</param>
		public static void AppendAddRoomChapter2(this Tutorial tutorial)
		{
			// The room is appended at 0, 0, 0 without a size or position; the comments below are
			// added to the same chapter afterwards.
			var chapter = tutorial.AppendAddRoomChapterWithoutComments(0, 0 ,0);

			chapter.AddCommentCS("Druhou místnost přidáme hned vedle první.",
				"Pro jednoduchost nebudeme řešit tvar ani pozici.");
			chapter.AddCommentSK("Druhú miestnosť pridáme hneď vedľa prvej.",
				"Pre jednoduchosť nebudeme riešiť tvar ani pozíciu.");
			chapter.AddCommentEN("We add second room next to the first.",
				"For simplicity, we will not change the size or position.");
		}
		#endregion
		#region Insolation
		/// <summary>
		/// Check size of opening.
		/// </summary>
		/// <param name="opening">Opening instance as extruded geometry node.</param>
		public static bool IsSizeOpeningValid(IGeometryNode opening)
		{
			// Only extruded geometry can be measured. Any other geometry type makes the opening
			// invalid.
			var planarGeometry = opening.Geometry as ExtrudedGeometryVector;

			if (planarGeometry.IsNull())
			{
				return false;
			}

			var bb = planarGeometry.Base.BoundingBox;
			if(bb == null)
			{
				return false;
			}

			double size;
			// The smallest non-zero extent of the base bounding box is taken as the measured
			// dimension. The zero extent is the flat axis of a planar outline.
			size = bb.Size[bb.Size.AbsMinNonZeroComponentIndex];

			// The thresholds sit just below 0.9 and 0.7 so that floating-point error on exact 0.9
			// or 0.7 sizes still passes.
			if(size >= 0.899999999)
			{
				return true;
			}
			
			// Sizes from 0.7 up to 0.9 are accepted only when the normal's X2 component shows a
			// tilt of more than about 5 degrees.
			if (size >= 0.699999999)
			{
				//Computation of angle between Up vector and Normal
				var normal = planarGeometry.Base.PlaneNormal; //Local direction of normal

				var t1 = planarGeometry.Transformation;
				if (t1 != null)
				{
					// The normal has to go through the geometry's own transformation first, then
					// the node's global one, to reach world space.
					t1.TransformVector(ref normal); //Transformation of normal into parent geometry space
				}

				var t2 = opening.GlobalTransformation;
				if (t2 != null)
				{
					t2.TransformVector(ref normal);//Transformation of normal into global space	
				}

				normal.Normalize();

				// The positive X2 check plus Asin(X2) above just under 5 degrees means the normal
				// must point upward by more than 5 degrees. A perfectly vertical opening in this
				// size band fails.
				if (normal.X2 > 0 && Math.Asin(normal.X2) > AngleHelper.DegreeToRadian(4.9999)) //checking vertical opening
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Check position of opening. We accept only if parent is room and 1.2 m is widther than max corner of the opening
		/// </summary>
		/// <param name="opening">Opening node.</param>
		public static bool IsPositionOpeningValid(IGeometryNode opening)
		{
			var room = opening.FindSemanticParent("Room");
			// Throws when the opening has no ancestor with the "Room" semantic, so callers must
			// pass openings that sit inside a room.
			ValidationHelper.ValidateNonNullArgument(room, "room");

			var bb = opening.BoundingBox;
			if(bb == null)
			{
				return false;
			}

			// The bounding box is in the parent's space. It is moved into room space only when the
			// parent is not the room itself.
			if (!ReferenceEquals(room, opening.Parent))
			{
				var transform = LorsaRa.Modelling.Scene.Nodes.Helper.Transformation(opening.Parent, room);
				if (transform != null)
				{
					bb = bb.TransformClone(transform);
				}
			}

			// The top of the opening, X2 in room coordinates, must reach at least 1.2.
			return bb.MaxCorner.X2 >= 1.2;
		}

		/// <summary>
		/// Init building properties
		/// </summary>
		/// <param name="building">Building.</param>
		public static void InitDefaultBuildingProperties(this ISceneNode<Vector3> building)
		{
			// Sets the default only when the property is absent, so an existing value, including
			// false, is kept.
			if(!building.DP.Contains(IsBuildingSecludedProperty))
			{
				building.DP.SetValueFast(IsBuildingSecludedProperty, true);
			}
		}
		#endregion
		#region Resource

		/// <summary>
		/// On GenerateInsolationPointsOnOppeningGlass property changed.
		/// Resets sun light computation results and regenerate insolation point groups
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Argument.</param>
		private static void OnGenerateInsolationPointsOnOppeningGlassChanged(object sender,
			PropertyChangedEventArgs e)
		{
			var project = sender as Project.Project;
			if (project.IsNull())
			{
				return;
			}

			var projectViewModel =
				((LorsaRa.Data.Project.ProjectsViewModel)AppInitialization<BuildingDesignInitialization>.Instance.ProjectsViewModel).GetProjectViewModel(project) as Project.ProjectViewModel;
			if (projectViewModel.IsNull())
			{
				return;
			}

			// Cached sunlight results become stale once point placement changes, so they are
			// cleared before the groups are rebuilt.
			projectViewModel.LightCalculator.ClearComputedValues();

			// Regenerates only RoomInsolationGroup instances found on the EvaluatedPointsGroup
			// semantic path; other group types are left as they are.
			var groups = project.Scene().FindSemanticPath("EvaluatedPointsGroup", false).OfType<RoomInsolationGroup>();

			foreach (var group in groups)
			{
				group.Regenerate();
			}
		}
		#endregion
	}
}
