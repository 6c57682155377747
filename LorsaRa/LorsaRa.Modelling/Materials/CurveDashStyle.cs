using System;
using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.XML;

namespace LorsaRa.Modelling.Materials
{
	/// <summary>
	/// The pattern of a dashed curve: the lengths of the dashes and the gaps, in turn, starting by
	/// a dash. No lengths is a solid curve.
	/// </summary>
	public class CurveDashStyle : IEquatable<CurveDashStyle>, ISerializable
	{
		public CurveDashStyle(params double[] dashes)
		{
			Dashes = dashes ?? new double[0];
		}

		public IReadOnlyList<double> Dashes { get; }

		public bool IsSolid => Dashes.Count == 0;

		public bool Equals(CurveDashStyle other) => other != null && Dashes.SequenceEqual(other.Dashes);

		public override bool Equals(object obj) => Equals(obj as CurveDashStyle);

		public override int GetHashCode() => Dashes.Aggregate(17, (h, d) => h * 31 + d.GetHashCode());

		public void Serialize(ISerializationData data)
		{
			data.Add(Dashes.ToArray(), nameof(Dashes));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data) => new CurveDashStyle(data.GetPropertyValue<double[]>(nameof(Dashes)));

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The dash patterns used by the program, made from one dash length and one gap length.
	/// </summary>
	public static class CurveDashStyles
	{
		static CurveDashStyles()
		{
			Init(10.0, 3.0);
		}

		public static CurveDashStyle Solid { get; } = new CurveDashStyle();

		public static CurveDashStyle Dash { get; private set; }

		public static CurveDashStyle DashDot { get; private set; }

		public static CurveDashStyle DashLongSpace { get; private set; }

		/// <summary>
		/// Makes the patterns from the length of a dash and of a gap.
		/// </summary>
		public static void Init(double dashLength, double gapLength)
		{
			Dash = new CurveDashStyle(dashLength, gapLength);
			DashDot = new CurveDashStyle(dashLength, gapLength, gapLength / 3.0, gapLength);
			DashLongSpace = new CurveDashStyle(dashLength, 3.0 * gapLength);
		}
	}
}
