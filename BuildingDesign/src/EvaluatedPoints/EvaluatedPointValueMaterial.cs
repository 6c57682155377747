using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace BuildingDesign.EvaluatedPoints
{
	/// <summary>
	/// How the points of a group and their values are shown: the switches and sizes set on it as
	/// dynamic properties (see the material helpers of <see cref="BuildingDesign.Helper"/>).
	/// </summary>
	public class EvaluatedPointValueMaterial : DynamicProperties
	{
		public new class Activator : DynamicProperties.Activator
		{
			public override object CreateObject(IDeserializationData data) => new EvaluatedPointValueMaterial();
		}
	}
}
