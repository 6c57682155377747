using System.Collections.Generic;
using LorsaRa.Math.LinearAlgebra;

namespace LorsaRa.Modelling.Dimensions
{
	/// <summary>
	/// The dimensions of one shape (its width, height, edges...), each with its own text, shown
	/// as dimensions of their own.
	/// </summary>
	public class DimensionDataGroup<V> : List<IDimensionData<V>>, IDimensionData<V>
		where V : struct
	{
		public string Value { get; set; }

		public object Tag { get; set; }

		public void Transform(ITransformation<V, double> transformation)
		{
			foreach (var data in this)
			{
				data.Transform(transformation);
			}
		}

		/// <summary>
		/// The dimensions of <paramref name="dimensionsData"/>, those of the groups among them in their place.
		/// </summary>
		public static IEnumerable<IDimensionData<V>> Flatten(IEnumerable<IDimensionData<V>> dimensionsData)
		{
			foreach (var data in dimensionsData)
			{
				if (data is DimensionDataGroup<V> group)
				{
					foreach (var member in Flatten(group))
					{
						yield return member;
					}
				}
				else
				{
					yield return data;
				}
			}
		}
	}
}
