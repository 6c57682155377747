using System.Collections.Generic;
using System.Linq;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Math.LinearAlgebra.Geometry;
using PropertyHelper = LorsaRa.Common.PropertyDefinitions.Helper;

namespace LorsaRa.Modelling.WorkingPlane.D3
{
	/// <summary>
	/// A working line: the cursor slides along it (the extrusion of a height, a move along one
	/// direction), snapping every <see cref="SnapPointsStep"/> from its start.
	/// </summary>
	public class Line : LorsaRa.Math.LinearAlgebra.Geometry.D3.Line, IWorkingPlaneGeometry<Vector3>
	{
		public static readonly IProperty SnapPointsStepProperty = PropertyHelper.PropertyOf<Line>(nameof(SnapPointsStep));

		double _snapPointsStep;

		/// <summary>
		/// The line through <paramref name="start"/> along <paramref name="direction"/>.
		/// </summary>
		public Line(Vector3 start, Vector3 direction, LineTypes type)
			: base(start, direction, true, type)
		{
		}

		public double SnapPointsStep
		{
			get => _snapPointsStep;
			set => SetValue(nameof(SnapPointsStep), value, ref _snapPointsStep);
		}

		public Vector3 Normal => Direction.Normalized;

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SnapPointsStepProperty });

		public bool Intersection(Vector3 rayStart, Vector3 rayDirection, out Vector3 point)
		{
			// The point of the line nearest to the ray.
			Vector3 direction = Normal;
			Vector3 w = Start - rayStart;
			double b = direction.DotProduct(rayDirection);
			double denominator = rayDirection.NormSquared - b * b;
			if (System.Math.Abs(denominator) < 1e-12)
			{
				// The ray runs along the line: its start is projected.
				point = Start + direction * (rayStart - Start).DotProduct(direction);
				return true;
			}
			double t = (b * rayDirection.DotProduct(w) - rayDirection.NormSquared * direction.DotProduct(w)) / denominator;
			point = Start + direction * t;
			return true;
		}

		public Vector3 SnapPoint(Vector3 point)
		{
			Vector3 direction = Normal;
			double t = Plane.Round((point - Start).DotProduct(direction), _snapPointsStep);
			return Start + direction * t;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_snapPointsStep, nameof(SnapPointsStep));
		}

		public new class Activator : LorsaRa.Math.LinearAlgebra.Geometry.D3.Line.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				Vector3 start = data.GetPropertyValue(nameof(Start), Vector3.Zero);
				Vector3 end = data.GetPropertyValue(nameof(End), Vector3.Zero);
				return new Line(start, end - start, data.GetPropertyValue(nameof(Type), LineTypes.Line))
				{
					_snapPointsStep = data.GetPropertyValue(nameof(SnapPointsStep), 0.0),
				};
			}
		}
	}
}
