using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.WPF.Converters;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene.Nodes;
using BuildingDesign.EvaluatedPoints.ObservedValues;
using BuildingDesign.EvaluatedPointsGroups;

namespace BuildingDesign.Velnora.Roads.IlluminationClasses
{
	/// <summary>
	/// A lighting class of EN 13201-2 with the average and minimal values it asks for (luminance in
	/// cd/m² for the M classes, illuminance in lx for the others) and the overall uniformity.
	/// </summary>
	public abstract class IlluminationClassBase : ISerializable
	{
		private static readonly List<IlluminationClassBase> _all = new List<IlluminationClassBase>();

		protected IlluminationClassBase(string name, double average, double minimum, double uniformity)
		{
			Name = name;
			Average = average;
			Minimum = minimum;
			Uniformity = uniformity;
			_all.Add(this);
		}

		public string Name { get; }

		public double Average { get; }

		public double Minimum { get; }

		public double Uniformity { get; }

		public static IEnumerable<IlluminationClassBase> All => _all;

		/// <summary>
		/// Sets what the class asks for as the desired values of the group.
		/// </summary>
		public virtual void ApplyTo(IEvaluatedPointsGroup group)
		{
			if (group.ObservedValue != null && Average > 0)
				(group.ObservedValue as IIlluminationPointValue)?.SetDesiredValue(group, Average);
		}

		public override string ToString() => Name;

		public void Serialize(ISerializationData data) => data.AddReferenceType(Name, nameof(Name));

		/// <summary>
		/// The classes are fixed instances found by their name.
		/// </summary>
		public sealed class Activator : IObjectActivator
		{
			public static readonly Activator Instance = new Activator();

			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				var name = data.GetPropertyValue<string>(nameof(Name), null);
				// The class fields are made when their type is first used.
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(MClass).TypeHandle);
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(CClass).TypeHandle);
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PClass).TypeHandle);
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(HSClass).TypeHandle);
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SCClass).TypeHandle);
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EVClass).TypeHandle);
				return _all.FirstOrDefault(c => c.Name == name);
			}

			public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Motorised traffic: average road luminance and its overall uniformity.
	/// </summary>
	public sealed class MClass : IlluminationClassBase
	{
		public static readonly MClass M1 = new MClass("M1", 2.0, 0.4), M2 = new MClass("M2", 1.5, 0.4), M3 = new MClass("M3", 1.0, 0.4),
			M4 = new MClass("M4", 0.75, 0.4), M5 = new MClass("M5", 0.5, 0.35), M6 = new MClass("M6", 0.3, 0.35);

		private MClass(string name, double luminance, double uniformity) : base(name, luminance, 0, uniformity)
		{
		}
	}

	/// <summary>
	/// Conflict areas: average horizontal illuminance and its overall uniformity.
	/// </summary>
	public sealed class CClass : IlluminationClassBase
	{
		public static readonly CClass C0 = new CClass("C0", 50), C1 = new CClass("C1", 30), C2 = new CClass("C2", 20),
			C3 = new CClass("C3", 15), C4 = new CClass("C4", 10), C5 = new CClass("C5", 7.5);

		private CClass(string name, double illuminance) : base(name, illuminance, 0, 0.4)
		{
		}
	}

	/// <summary>
	/// Pedestrian and low speed areas: average and minimal horizontal illuminance.
	/// </summary>
	public sealed class PClass : IlluminationClassBase
	{
		public static readonly PClass P1 = new PClass("P1", 15, 3), P2 = new PClass("P2", 10, 2), P3 = new PClass("P3", 7.5, 1.5),
			P4 = new PClass("P4", 5, 1), P5 = new PClass("P5", 3, 0.6), P6 = new PClass("P6", 2, 0.4);

		private PClass(string name, double average, double minimum) : base(name, average, minimum, 0)
		{
		}

		public override void ApplyTo(IEvaluatedPointsGroup group)
		{
			base.ApplyTo(group);
			group.DP.SetValue(BuildingDesign.EvaluatedPoints.ObservedValues.IlluminationNormal.IlluminationNormalDesiredMinimalValueProperty, Minimum);
		}
	}

	/// <summary>
	/// Average hemispherical illuminance and its overall uniformity.
	/// </summary>
	public sealed class HSClass : IlluminationClassBase
	{
		public static readonly HSClass HS1 = new HSClass("HS1", 5), HS2 = new HSClass("HS2", 2.5), HS3 = new HSClass("HS3", 1);

		private HSClass(string name, double illuminance) : base(name, illuminance, 0, 0.15)
		{
		}
	}

	/// <summary>
	/// Minimal semicylindrical illuminance.
	/// </summary>
	public sealed class SCClass : IlluminationClassBase
	{
		public static readonly SCClass SC1 = new SCClass("SC1", 10), SC2 = new SCClass("SC2", 7.5), SC3 = new SCClass("SC3", 5),
			SC4 = new SCClass("SC4", 3), SC5 = new SCClass("SC5", 2), SC6 = new SCClass("SC6", 1.5), SC7 = new SCClass("SC7", 1),
			SC8 = new SCClass("SC8", 0.75), SC9 = new SCClass("SC9", 0.5);

		private SCClass(string name, double minimum) : base(name, 0, minimum, 0)
		{
		}

		public override void ApplyTo(IEvaluatedPointsGroup group) => (group.ObservedValue as IIlluminationPointValue)?.SetDesiredValue(group, Minimum);
	}

	/// <summary>
	/// Minimal vertical illuminance.
	/// </summary>
	public sealed class EVClass : IlluminationClassBase
	{
		public static readonly EVClass EV1 = new EVClass("EV1", 50), EV2 = new EVClass("EV2", 30), EV3 = new EVClass("EV3", 10),
			EV4 = new EVClass("EV4", 7.5), EV5 = new EVClass("EV5", 5), EV6 = new EVClass("EV6", 0.5);

		private EVClass(string name, double minimum) : base(name, 0, minimum, 0)
		{
		}

		public override void ApplyTo(IEvaluatedPointsGroup group) => (group.ObservedValue as IIlluminationPointValue)?.SetDesiredValue(group, Minimum);
	}

	/// <summary>
	/// Picks the lighting class of a road way among the M, C and P classes.
	/// </summary>
	public class IlluminationClassViewModel : SimpleViewModelBase<IlluminationClassBase>
	{
		public IlluminationClassViewModel()
		{
			NavigationConfiguration.NavigationType = NavigationType.NewWindow;
		}

		/// <summary>
		/// The road way the class is chosen for.
		/// </summary>
		public ISceneNode<Vector3> RoadWay { get; set; }

		public IlluminationClassBase[] AvailableClasses { get; } = new IlluminationClassBase[]
		{
			MClass.M1, MClass.M2, MClass.M3, MClass.M4, MClass.M5, MClass.M6,
			CClass.C0, CClass.C1, CClass.C2, CClass.C3, CClass.C4, CClass.C5,
			PClass.P1, PClass.P2, PClass.P3, PClass.P4, PClass.P5, PClass.P6
		};
	}

	/// <summary>
	/// Picks an additional class of a P-class road way (vertical or semicylindrical illuminance), or
	/// none.
	/// </summary>
	public class AdditionalPClassIlluminationClassViewModel : SimpleViewModelBase<IlluminationClassBase>
	{
		/// <summary>
		/// The editor shows the value as it is: none stays null.
		/// </summary>
		public static readonly IValueConverter ValueConverter = new DelegateConverter(v => v as IlluminationClassBase);

		public AdditionalPClassIlluminationClassViewModel(params IlluminationClassBase[] classes)
		{
			AvailableClasses = new IlluminationClassBase[] { null }.Concat(classes).ToArray();
		}

		public IlluminationClassBase[] AvailableClasses { get; }
	}
}
