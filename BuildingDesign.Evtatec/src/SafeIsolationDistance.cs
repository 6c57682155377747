/*
 * Models one protection distance belonging to a scene area and computes its safe distance from the
 * area's protection level, the isolation material, the leakage count and the leakage length. The
 * protection level is not stored here but read from the area node on every access. The other three
 * inputs are fields with change notification, and changing any of them also announces SafeDistance
 * as changed. The static constructor registers property descriptors carrying names, units,
 * validation and editor metadata for property grids. Serialize and the nested Activator write and
 * read the same keys, Area included, so the two must stay in step.
 */
using LorsaRa.Modelling.Scene.Nodes;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.UI.WPF.PropertyDefinitions;
using LorsaRa.Common.WPF;
using BuildingDesign.Project;
using LorsaRa.Common.Qualities;
using LorsaRa.Common.Collections;
using LorsaRa.Math;
using LorsaRa.Modelling;
using LorsaRa.Modelling.Scene;
using LorsaRa.Common.Events;
using LorsaRa.Common;
using BuildingDesign;

namespace BuildingDesign.Evtatec
{
	/// <summary> Ein Schutzabstand zu diesem Gebiet </summary>
	public class SafeIsolationDistance : global::LorsaRa.Common.NameDescription
	{
		///<summary> Die Property des <see cref="ProtectionLevel"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty ProtectionLevelProperty;
		///<summary> Die Property des <see cref="LeakageLength"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty LeakageLengthProperty;
		///<summary> Die Property des <see cref="IsolationMaterial"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty IsolationMaterialProperty;
		///<summary> Die Property des <see cref="SafeDistance"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty SafeDistanceProperty;
		///<summary> Die Property des <see cref="LeakageCount"/> Feldes </summary>
		public static global::LorsaRa.Common.PropertyDefinitions.IProperty LeakageCountProperty;
		
		/// <summary>
		/// Stored in metres, as the LeakageLength descriptor's quality states; CalcSafeDistance
		/// uses it as a plain multiplier.
		/// </summary>
		private double _leakageLength;
		private SafeIsolationDistance.IsolationMaterials _isolationMaterial;
		private int _leakageCount;
		/// <summary>
		/// Scene node this distance belongs to; ProtectionLevel is looked up on it, so it must be
		/// set before SafeDistance is read.
		/// </summary>
		private ISceneNode<Vector3> _area;
		
		/// <summary>
		/// Each descriptor is created with PropertyOf and then decorated through metadata indexers;
		/// editors built on these descriptors, such as the distances editor, take their captions,
		/// units and step sizes from here.
		/// </summary>
		static SafeIsolationDistance() 
		{
			global::LorsaRa.Common.PropertyDefinitions.IProperty p0;
			p0 = (ProtectionLevelProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SafeIsolationDistance>("ProtectionLevel", true, true, new LorsaRa.Common.Collections.ResourceValue<string>("ProtectionLevel"), null));
			LorsaRa.Common.Metadata.Name.SetValue(p0.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("ProtectionLevel"), null, null);
			LorsaRa.Common.PropertyDefinitions.IProperty p1;
			p1 = (LeakageCountProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SafeIsolationDistance>("LeakageCount", true, false, new LorsaRa.Common.Collections.ResourceValue<string>("LeakageCount"), null));
			LorsaRa.Common.Metadata.Name.SetValue(p1.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("LeakageCount"), null, null);
			// In the editor, the leakage count is validated against the range zero to
			// Int32.MaxValue and steps by one.
			LorsaRa.Common.WPF.Metadata.ValidationRule[p1.Metadata] = new global::LorsaRa.Common.WPF.RangeValidationRule<int>(0, global::System.Int32.MaxValue, false, false, null, null);
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[p1.Metadata] = true;
			LorsaRa.Common.Metadata.StepChange[p1.Metadata] = 1;
			LorsaRa.Common.PropertyDefinitions.IProperty p2;
			p2 = (LeakageLengthProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SafeIsolationDistance>("LeakageLength", true, false, new LorsaRa.Common.Collections.ResourceValue<string>("LeakageLength"), null));
			LorsaRa.Common.Metadata.Name.SetValue(p2.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("LeakageLength"), null, null);
			// Length is stored and shown in metres, edited in steps of 0.5 and checked with the
			// greater-than-zero rule.
			LorsaRa.Common.Metadata.Quality[p2.Metadata] = global::LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.Metadata.DisplayQuality[p2.Metadata] = global::LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.WPF.Metadata.ValidationRule[p2.Metadata] = global::BuildingDesign.Helper.GreaterThanZeroValidationRule;
			LorsaRa.Common.Metadata.StepChange[p2.Metadata] = 0.5;
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[p2.Metadata] = true;
			LorsaRa.Common.PropertyDefinitions.IProperty p3;
			p3 = (IsolationMaterialProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SafeIsolationDistance>("IsolationMaterial", true, false, new LorsaRa.Common.Collections.ResourceValue<string>("IsolationMaterial"), null));
			LorsaRa.Common.Metadata.Name.SetValue(p3.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("IsolationMaterial"), null, null);
			// Display text for each IsolationMaterials member comes from a resource value built
			// for that member.
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ToTextConverter[p3.Metadata] = 
				global::LorsaRa.Common.WPF.Converters.EnumToTextConverter.Create<SafeIsolationDistance.IsolationMaterials>((p4 => new LorsaRa.Common.Collections.ResourceValue<string>(p4)));
			LorsaRa.UI.WPF.PropertyDefinitions.Metadata.ShowEditorDirectly[p3.Metadata] = true;
			LorsaRa.Common.PropertyDefinitions.IProperty p5;
			p5 = (SafeDistanceProperty = LorsaRa.Common.PropertyDefinitions.Helper.PropertyOf<global::BuildingDesign.Evtatec.SafeIsolationDistance>("SafeDistance", true, true, new LorsaRa.Common.Collections.ResourceValue<string>("SafeDistance"), null));
			LorsaRa.Common.Metadata.Name.SetValue(p5.Metadata, new LorsaRa.Common.Collections.ResourceValue<string>("SafeDistance"), null, null);
			// SafeDistance is computed in metres but shown in millimetres with no decimals, so
			// 0.08 m appears as 80.
			LorsaRa.Common.Metadata.Quality[p5.Metadata] = global::LorsaRa.Common.Qualities.SI.Base.Meter;
			LorsaRa.Common.Metadata.NumberFormat[p5.Metadata] = "F0";
			LorsaRa.Common.Metadata.DisplayQuality[p5.Metadata] = global::LorsaRa.Common.Qualities.Helper.Multiply(global::LorsaRa.Common.Qualities.SI.Base.Meter, global::LorsaRa.Common.Qualities.SI.Prefixes.Milli);
		}
		
		
		/// <summary>
		/// Used only by the Activator; it leaves the fields at their defaults (null area, zero
		/// count and length, Air) until FillProperties assigns them.
		/// </summary>
		private SafeIsolationDistance() 
		{
		}
		
		///<summary> Erstellt eine neue Instanz von <see cref="global::BuildingDesign.Evtatec.SafeIsolationDistance"/> </summary>
		public SafeIsolationDistance(ISceneNode<Vector3> area) 
		{
			// The area is required because ProtectionLevel, and therefore SafeDistance, is read
			// from it.
			global::LorsaRa.Common.ValidationHelper.ValidateNonNullArgument(area, "area");
			this._leakageLength = 1;
			this._leakageCount = 1;
			this._isolationMaterial = SafeIsolationDistance.IsolationMaterials.Air;
			this._area = area;
		}
		
		///<summary> Der Schutzgrad/Schutzklasse </summary>
		public ProtectionLevels ProtectionLevel
		{
			get
			{
				// Read from the area's property each time, so this value follows the area and is
				// never saved with the distance.
				return global::LorsaRa.Common.Collections.Helper.Value<global::BuildingDesign.Evtatec.ProtectionLevels>(_area, global::BuildingDesign.Evtatec.Helper.ProtectionLevelProperty);
			}
		}
		
		///<summary> Gibt die Leckage an </summary>
		public global::System.Int32 LeakageCount
		{
			get
			{
				return this._leakageCount;
			}
			set
			{
				global::LorsaRa.Common.ValidationHelper.ValidateArgument(value, 0, global::LorsaRa.Common.ComparisonOperators.LessEqual, "LeakageCount");
				// The inequality test is passed to SetValue so it can tell a real change from
				// assigning the same count.
				SetValue("LeakageCount", (value != this._leakageCount), value, ref _leakageCount);
			}
		}
		
		///<summary> Die Leckungslänge/Dachlänge </summary>
		public global::System.Double LeakageLength
		{
			get
			{
				return this._leakageLength;
			}
			set
			{
				global::LorsaRa.Common.ValidationHelper.ValidateArgument(value, 0, global::LorsaRa.Common.ComparisonOperators.LessEqual, "LeakageLength");
				SetValue("LeakageLength", (value != this._leakageLength), value, ref _leakageLength);
			}
		}
		
		///<summary> Isolationsmaterial </summary>
		public SafeIsolationDistance.IsolationMaterials IsolationMaterial
		{
			get
			{
				return this._isolationMaterial;
			}
			set
			{
				SetValue("IsolationMaterial", (value != this._isolationMaterial), value, ref _isolationMaterial);
			}
		}
		
		///<summary> Schutzabstand zum Gebiet </summary>
		public global::System.Double SafeDistance
		{
			get
			{
				// Not cached: every read recomputes from the current inputs, including the area's
				// protection level.
				return CalcSafeDistance();
			}
		}
		
		/// <summary>
		/// Writes the three user inputs and the area reference after the base data; ProtectionLevel
		/// and SafeDistance are derived and are not written.
		/// </summary>
		public override void Serialize(ISerializationData data) 
		{
			base.Serialize(data);
			data.AddValueType<int>(_leakageCount, "LeakageCount");
			data.AddValueType<global::BuildingDesign.Evtatec.SafeIsolationDistance.IsolationMaterials>(_isolationMaterial, "IsolationMaterial");
			data.AddValueType<double>(_leakageLength, "LeakageLength");
			data.AddReferenceType<global::LorsaRa.Modelling.Scene.Nodes.ISceneNode<global::LorsaRa.Math.LinearAlgebra.Vector3>>(this._area, "Area");
		}
		
		/// <summary>
		/// Only the three local inputs relay a SafeDistance change; ProtectionLevel lives on the
		/// area and has no setter here.
		/// </summary>
		protected override void DoOnPropertyChanged(global::System.String propertyName, global::System.Object newValue = null, global::System.Object oldValue = null) 
		{
			base.DoOnPropertyChanged(propertyName, newValue, oldValue);
			if ((propertyName == "LeakageLength") 
				|| ((propertyName == "IsolationMaterial") 
					|| (propertyName == "LeakageCount")))
			{
				OnPropertyChanged("SafeDistance");
			}
		}
		
		/// <summary>
		/// Multiplies a leakage factor by a protection factor, divides by a material factor and
		/// scales by the length. GFK divides by 0.7, brick or concrete by 0.5, and air or any
		/// unlisted material by 1.0, so brick or concrete doubles the distance compared with air.
		/// Example: level II, brick or concrete, three leakages and 4 m give 0.6 × 0.06 / 0.5 × 4 =
		/// 0.288 m, displayed as 288.
		/// </summary>
		private double CalcSafeDistance() 
		{
			var protectionCoefficient = ProtectionLevel switch
			{
				ProtectionLevels.I => 0.08,
				ProtectionLevels.II => 0.06,
				_ => 0.04,
			};

			// Berechne materialCoefficient
			var materialCoefficient = IsolationMaterial switch
			{
				SafeIsolationDistance.IsolationMaterials.GFK => 0.7,
				SafeIsolationDistance.IsolationMaterials.Air => 1.0,
				SafeIsolationDistance.IsolationMaterials.BrickOrConcrete => 0.5,
				_ => 1.0,
			};

			// Bedingte Berechnung für leakagesCoefficient
			double leakagesCoefficient;
			// Checked in this order: exactly 2 gives 0.75 and exactly 3 gives 0.6, so the >= 3
			// branch only catches counts of 4 and above, which get 0.41. Zero, one and negative
			// counts use 1.0.
			if (LeakageCount == 2)
			{
				leakagesCoefficient = 0.75;
			}
			else if (LeakageCount == 3)
			{
				leakagesCoefficient = 0.6;
			}
			else if (LeakageCount >= 3)
			{
				leakagesCoefficient = 0.41;
			}
			else
			{
				leakagesCoefficient = 1.0;
			}
			// The divisor is always 0.7, 0.5 or 1.0, so this division never divides by zero.
			return leakagesCoefficient * protectionCoefficient / materialCoefficient * LeakageLength;
		}
		
		/// <summary>
		/// Recreates a SafeIsolationDistance during deserialization: CreateObject uses the private
		/// constructor, and FillProperties then assigns the fields directly, bypassing the setters'
		/// validation and change notifications.
		/// </summary>
		public class Activator : global::LorsaRa.Common.NameDescription.Activator
		{
			public override System.Object CreateObject(IDeserializationData data) 
			{
				return new global::BuildingDesign.Evtatec.SafeIsolationDistance();
			}

			/// <summary>
			/// Keys mirror Serialize; a missing key yields a null area, a count and length of zero,
			/// and Air, because Air is the enum's zero value.
			/// </summary>
			public override void FillProperties(IDeserializationData data, System.Object item) 
			{
				base.FillProperties(data, item);
				(item as global::BuildingDesign.Evtatec.SafeIsolationDistance)._area = data.GetPropertyValue<global::LorsaRa.Modelling.Scene.Nodes.ISceneNode<global::LorsaRa.Math.LinearAlgebra.Vector3>>("Area", null);
				(item as global::BuildingDesign.Evtatec.SafeIsolationDistance)._leakageCount = data.GetPropertyValue<global::System.Int32>("LeakageCount", default);
				(item as global::BuildingDesign.Evtatec.SafeIsolationDistance)._isolationMaterial = data.GetPropertyValue<global::BuildingDesign.Evtatec.SafeIsolationDistance.IsolationMaterials>("IsolationMaterial", default);
				(item as global::BuildingDesign.Evtatec.SafeIsolationDistance)._leakageLength = data.GetPropertyValue<global::System.Double>("LeakageLength", default);
			}
		}
		
		/// <summary>
		/// Byte-backed; Air = 0 makes Air the default value, which deserialization falls back to.
		/// </summary>
		public enum IsolationMaterials : byte
		{
			Air = 0, 
			BrickOrConcrete = 1, 
			GFK = 2, 
		}
	}
}
