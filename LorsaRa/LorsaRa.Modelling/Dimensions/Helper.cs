using System;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Dimensions
{
	/// <summary>
	/// Dimensions of single elements.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// The dimension of the line from <paramref name="pointA"/> to <paramref name="pointB"/>,
		/// labelled with its formatted length and moved out along <paramref name="outgoingDirection"/>.
		/// </summary>
		public static IDimension2Data<Vector3>[] LineDimensionsData(Vector3 pointA, Vector3 pointB, Func<double, string> format, Vector3 outgoingDirection, object tag = null)
		{
			var dimension = new Dimension2Data<Vector3> { Value = format((pointB - pointA).Norm), Tag = tag };
			dimension.Positions.Add(new Dimension2Position<Vector3>(pointA, pointB, outgoingDirection));
			return new IDimension2Data<Vector3>[] { dimension };
		}
	}
}
