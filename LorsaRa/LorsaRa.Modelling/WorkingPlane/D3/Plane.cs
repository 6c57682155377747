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
	/// A working plane: the snap points form a square grid (or, with
	/// <see cref="UsePolarSnapPoints"/>, circles about the origin of the plane cut by rays every
	/// <see cref="AngleSnappingStep"/>).
	/// </summary>
	public class Plane : LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane, IWorkingPlaneGeometry<Vector3>
	{
		public static readonly IProperty SnapPointsStepProperty = PropertyHelper.PropertyOf<Plane>(nameof(SnapPointsStep));
		public static readonly IProperty AngleSnappingStepProperty = PropertyHelper.PropertyOf<Plane>(nameof(AngleSnappingStep));
		public static readonly IProperty UsePolarSnapPointsProperty = PropertyHelper.PropertyOf<Plane>(nameof(UsePolarSnapPoints));

		double _snapPointsStep;
		double _angleSnappingStep;
		bool _usePolarSnapPoints;

		/// <summary>
		/// The horizontal plane through the origin.
		/// </summary>
		public Plane()
		{
		}

		public double SnapPointsStep
		{
			get => _snapPointsStep;
			set => SetValue(nameof(SnapPointsStep), value, ref _snapPointsStep);
		}

		/// <summary>
		/// The angle between the rays of the polar snap points, in radians.
		/// </summary>
		public double AngleSnappingStep
		{
			get => _angleSnappingStep;
			set => SetValue(nameof(AngleSnappingStep), value, ref _angleSnappingStep);
		}

		public bool UsePolarSnapPoints
		{
			get => _usePolarSnapPoints;
			set => SetValue(nameof(UsePolarSnapPoints), value, ref _usePolarSnapPoints);
		}

		public override IEnumerable<IProperty> AvailableProperties => base.AvailableProperties.Concat(new[] { SnapPointsStepProperty, AngleSnappingStepProperty, UsePolarSnapPointsProperty });

		public bool Intersection(Vector3 rayStart, Vector3 rayDirection, out Vector3 point)
		{
			point = Vector3.NaN;
			return IntersectionPoint(Normal, D, rayStart, rayDirection, LineTypes.Line, 1e-12, ref point);
		}

		public Vector3 SnapPoint(Vector3 point)
		{
			// The grid lies in the axes of the plane about the point of the plane nearest the origin.
			Vector3 origin = Normal * -D;
			Axes(Normal, out Vector3 u, out Vector3 v);
			Vector3 offset = point - origin;
			double x = offset.DotProduct(u);
			double y = offset.DotProduct(v);
			if (_usePolarSnapPoints)
			{
				double radius = Round(System.Math.Sqrt(x * x + y * y), _snapPointsStep);
				double angle = Round(System.Math.Atan2(y, x), _angleSnappingStep);
				x = radius * System.Math.Cos(angle);
				y = radius * System.Math.Sin(angle);
			}
			else
			{
				x = Round(x, _snapPointsStep);
				y = Round(y, _snapPointsStep);
			}
			return origin + u * x + v * y;
		}

		public override void Serialize(ISerializationData data)
		{
			base.Serialize(data);
			data.AddValueType(_snapPointsStep, nameof(SnapPointsStep));
			data.AddValueType(_angleSnappingStep, nameof(AngleSnappingStep));
			data.AddValueType(_usePolarSnapPoints, nameof(UsePolarSnapPoints));
		}

		/// <summary>
		/// Two unit axes of a plane with the normal <paramref name="normal"/>: the first is the
		/// global X1 axis laid in the plane, or X3 when the normal is X1.
		/// </summary>
		internal static void Axes(Vector3 normal, out Vector3 u, out Vector3 v)
		{
			Vector3 reference = System.Math.Abs(normal.DotProduct(Vector3.E1)) > 0.9 ? Vector3.E3 : Vector3.E1;
			u = (reference - normal * reference.DotProduct(normal)).Normalized;
			v = normal.CrossProduct(u).Normalized;
		}

		internal static double Round(double value, double step)
		{
			return step > 0 ? System.Math.Round(value / step) * step : value;
		}

		public new class Activator : LorsaRa.Math.LinearAlgebra.Geometry.D3.Plane.Activator
		{
			public override object CreateObject(IDeserializationData data)
			{
				return new Plane
				{
					Normal = data.GetPropertyValue(nameof(Normal), Vector3.E2),
					D = data.GetPropertyValue(nameof(D), 0.0),
					_snapPointsStep = data.GetPropertyValue(nameof(SnapPointsStep), 0.0),
					_angleSnappingStep = data.GetPropertyValue(nameof(AngleSnappingStep), 0.0),
					_usePolarSnapPoints = data.GetPropertyValue(nameof(UsePolarSnapPoints), false),
				};
			}
		}
	}
}
