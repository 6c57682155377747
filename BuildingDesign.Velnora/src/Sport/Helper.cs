/*
 * Turns a sport's lighting class into the value each requirement takes: every named method passes
 * its class I, II and III values, in the order of its name, to ByClass, and one shared dynamic
 * property holds the reference area chosen on a field.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.PropertyDefinitions;

namespace BuildingDesign.Velnora.Sport
{
	/// <summary>
	/// The values the sport requirements take by lighting class (I, II, III) and the reference area
	/// chosen on a sport field.
	/// </summary>
	public static class Helper
	{
		/// <summary>
		/// Static, so the property is registered once for the type and every field uses this single
		/// definition.
		/// </summary>
		public static readonly IProperty<ReferenceArea> ReferenceAreaProperty
			= DynamicProperty.Register<ReferenceArea>("ReferenceArea")
				.SetName(new ResourceValue<string>("ReferenceArea"))
				.SetGroup(Properties.Resources.Sport);

		private static double ByClass(SportLightingClass c, double i, double ii, double iii)
			=> c == SportLightingClass.I ? i : c == SportLightingClass.II ? ii : iii;

		public static double IlluminanceByClass_2000_1000_500(SportLightingClass c) => ByClass(c, 2000, 1000, 500);
		public static double IlluminanceByClass_1500_1000_750(SportLightingClass c) => ByClass(c, 1500, 1000, 750);
		public static double IlluminanceByClass_750_500_300(SportLightingClass c) => ByClass(c, 750, 500, 300);
		public static double IlluminanceByClass_500_500_300(SportLightingClass c) => ByClass(c, 500, 500, 300);
		public static double IlluminanceByClass_500_300_200(SportLightingClass c) => ByClass(c, 500, 300, 200);
		public static double IlluminanceByClass_300_200_50(SportLightingClass c) => ByClass(c, 300, 200, 50);
		public static double IlluminanceByClass_200_100_50(SportLightingClass c) => ByClass(c, 200, 100, 50);
		/// <summary>
		/// These names leave out the decimal point, so 08_08_05 stands for 0.8, 0.8 and 0.5.
		/// </summary>
		public static double UniformityByClass_08_08_05(SportLightingClass c) => ByClass(c, 0.8, 0.8, 0.5);
		public static double UniformityByClass_07_07_05(SportLightingClass c) => ByClass(c, 0.7, 0.7, 0.5);
		public static double UniformityByClass_07_05_04(SportLightingClass c) => ByClass(c, 0.7, 0.5, 0.4);
		public static double GRatioByClass_35_40_40(SportLightingClass c) => ByClass(c, 35, 40, 40);
		public static double GRatioByClass_50_50_55(SportLightingClass c) => ByClass(c, 50, 50, 55);
		public static double ColorIndexByClass_80_80_60(SportLightingClass c) => ByClass(c, 80, 80, 60);
		public static double ColorIndexByClass_80_60_60(SportLightingClass c) => ByClass(c, 80, 60, 60);
		public static double ColorIndexByClass_70_60_60(SportLightingClass c) => ByClass(c, 70, 60, 60);
	}
}
