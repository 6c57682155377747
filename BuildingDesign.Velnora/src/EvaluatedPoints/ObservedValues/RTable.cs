using System;
using LorsaRa.Common.XML;

namespace BuildingDesign.Velnora.EvaluatedPoints.ObservedValues
{
	/// <summary>
	/// A road surface class of CIE 144: the reduced luminance coefficient r(β, tan ε), made here
	/// from the two figures that class the surface, the average luminance coefficient Q0 and the
	/// specular factor S1: q = Q0 (1 + S1 tan²ε cos²(β/2)), r = q cos³ε.
	/// </summary>
	public class RTable : ISerializable
	{
		public RTable(string name, double q0, double s1)
		{
			Name = name;
			Q0 = q0;
			S1 = s1;
		}

		public string Name { get; }

		public double Q0 { get; }

		public double S1 { get; }

		/// <summary>
		/// r for the tangent of the angle of incidence and the angle β (radians) between the
		/// planes of incidence and of observation.
		/// </summary>
		public double GetValue(double tanEps, double beta)
		{
			double cosBetaHalf = Math.Cos(beta / 2);
			double q = Q0 * (1 + S1 * tanEps * tanEps * cosBetaHalf * cosBetaHalf);
			return q / Math.Pow(1 + tanEps * tanEps, 1.5);
		}

		public override string ToString() => Name;

		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Name, nameof(Name));
			data.AddValueType(Q0, nameof(Q0));
			data.AddValueType(S1, nameof(S1));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
				=> new RTable(data.GetPropertyValue<string>(nameof(Name), null), data.GetPropertyValue(nameof(Q0), 0.07), data.GetPropertyValue(nameof(S1), 0.58));

			public void FillProperties(IDeserializationData data, object item) => throw new NotSupportedException();
		}
	}
}
