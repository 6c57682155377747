namespace BuildingDesign.EN17037.Properties;

using System.Globalization;
using System.Resources;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
public class Resources
{
	private static ResourceManager resourceMan;
	private static CultureInfo resourceCulture;

	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
	internal Resources()
	{
	}

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public static ResourceManager ResourceManager
	{
		get
		{
			if ((resourceMan == null))
			{
				resourceMan = new ResourceManager("BuildingDesign.EN17037.Properties.Resources", typeof(Resources).Assembly);
			}
			return resourceMan;
		}
	}

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public static CultureInfo Culture
	{
		get
		{
			return resourceCulture;
		}
		set
		{
			resourceCulture = value;
		}
	}

	public static string DaylightMethodDescription
	{
		get
		{
			return ResourceManager.GetString("DaylightMethodDescription", resourceCulture);
		}
	}

	public static string DaylightRequirement
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement", resourceCulture);
		}
	}

	public static string DaylightRequirement_High
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_High", resourceCulture);
		}
	}

	public static string DaylightRequirement_High_HorizontalOpenings
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_High_HorizontalOpenings", resourceCulture);
		}
	}

	public static string DaylightRequirement_Medium
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_Medium", resourceCulture);
		}
	}

	public static string DaylightRequirement_Medium_HorizontalOpenings
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_Medium_HorizontalOpenings", resourceCulture);
		}
	}

	public static string DaylightRequirement_Minimum
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_Minimum", resourceCulture);
		}
	}

	public static string DaylightRequirement_Minimum_HorizontalOpenings
	{
		get
		{
			return ResourceManager.GetString("DaylightRequirement_Minimum_HorizontalOpenings", resourceCulture);
		}
	}

	public static string DesiredDaylightRatioValue
	{
		get
		{
			return ResourceManager.GetString("DesiredDaylightRatioValue", resourceCulture);
		}
	}

	public static string DesiredMinimalDaylightRatioValue
	{
		get
		{
			return ResourceManager.GetString("DesiredMinimalDaylightRatioValue", resourceCulture);
		}
	}

	public static string DesiredMinimalHorizontalViewAngle
	{
		get
		{
			return ResourceManager.GetString("DesiredMinimalHorizontalViewAngle", resourceCulture);
		}
	}

	public static string DesiredMinimalViewLength
	{
		get
		{
			return ResourceManager.GetString("DesiredMinimalViewLength", resourceCulture);
		}
	}

	public static string EN17037InfoPath
	{
		get
		{
			return ResourceManager.GetString("EN17037InfoPath", resourceCulture);
		}
	}

	public static string EN17037Name
	{
		get
		{
			return ResourceManager.GetString("EN17037Name", resourceCulture);
		}
	}

	public static string EN17037ShortDescription
	{
		get
		{
			return ResourceManager.GetString("EN17037ShortDescription", resourceCulture);
		}
	}

	public static string HorizontalViewAngle
	{
		get
		{
			return ResourceManager.GetString("HorizontalViewAngle", resourceCulture);
		}
	}

	public static string InsolatedRooms
	{
		get
		{
			return ResourceManager.GetString("InsolatedRooms", resourceCulture);
		}
	}

	public static string InsolationMethodDescription
	{
		get
		{
			return ResourceManager.GetString("InsolationMethodDescription", resourceCulture);
		}
	}

	public static string MedianExternalDiffuseIlluminance
	{
		get
		{
			return ResourceManager.GetString("MedianExternalDiffuseIlluminance", resourceCulture);
		}
	}

	public static string NumberOfInsolatedRooms
	{
		get
		{
			return ResourceManager.GetString("NumberOfInsolatedRooms", resourceCulture);
		}
	}

	public static string OpeningsType
	{
		get
		{
			return ResourceManager.GetString("OpeningsType", resourceCulture);
		}
	}

	public static string OpeningsType_Auto
	{
		get
		{
			return ResourceManager.GetString("OpeningsType_Auto", resourceCulture);
		}
	}

	public static string OpeningsType_Horizontal
	{
		get
		{
			return ResourceManager.GetString("OpeningsType_Horizontal", resourceCulture);
		}
	}

	public static string OpeningsType_VerticalOrSlant
	{
		get
		{
			return ResourceManager.GetString("OpeningsType_VerticalOrSlant", resourceCulture);
		}
	}

	public static string View
	{
		get
		{
			return ResourceManager.GetString("View", resourceCulture);
		}
	}

	public static string ViewLength
	{
		get
		{
			return ResourceManager.GetString("ViewLength", resourceCulture);
		}
	}

	public static string ViewMethodDescription
	{
		get
		{
			return ResourceManager.GetString("ViewMethodDescription", resourceCulture);
		}
	}

	public static string ViewRequirement
	{
		get
		{
			return ResourceManager.GetString("ViewRequirement", resourceCulture);
		}
	}

	public static string ViewVisibleLayers
	{
		get
		{
			return ResourceManager.GetString("ViewVisibleLayers", resourceCulture);
		}
	}
}
