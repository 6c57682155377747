using System;
using System.Collections;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;
using LorsaRa.Data;

namespace LorsaRa.Products
{
	/// <summary>
	/// The values that products carry as dynamic properties, and the XML activators of the
	/// product types.
	/// </summary>
	public static class Helper
	{
		public static readonly DynamicProperty ProducerProperty = Register<Subject>("Producer", null, "Producer", "Group_General");
		public static readonly DynamicProperty GroupsProperty = Register<Group[]>("Groups", null, "Groups", "Group_General");
		public static readonly DynamicProperty MemoProperty = Register<string>("Memo", null, "Memo", "Group_General");
		public static readonly DynamicProperty PositionProperty = Register<string>("Position", null, "Position", "Group_General");
		public static readonly DynamicProperty DataSheetUrisProperty = Register<IList>("DataSheetUris", null, "DataSheets", "Group_General");
		public static readonly DynamicProperty WidthProperty = Register("Width", 0.0, "Width", "Group_Dimensions");
		public static readonly DynamicProperty HeightProperty = Register("Height", 0.0, "Height", "Group_Dimensions");
		public static readonly DynamicProperty DepthProperty = Register("Depth", 0.0, "Depth", "Group_Dimensions");
		public static readonly DynamicProperty HangingHeightProperty = Register("HangingHeight", 0.0, "HangingHeight", "Group_Dimensions");
		public static readonly DynamicProperty WeightProperty = Register("Weight", 0.0, "Weight", "Group_Technical");
		public static readonly DynamicProperty InputPowerProperty = Register("InputPower", 0.0, "InputPower", "Group_Technical");
		public static readonly DynamicProperty EfficiencyProperty = Register("Efficiency", 0.0, "Efficiency", "Group_Technical");
		public static readonly DynamicProperty RatedVoltageProperty = Register("RatedVoltage", 0.0, "RatedVoltage", "Group_Technical");
		public static readonly DynamicProperty RatedCurrentProperty = Register("RatedCurrent", 0.0, "RatedCurrent", "Group_Technical");
		public static readonly DynamicProperty LifetimeProperty = Register("Lifetime", 0.0, "Lifetime", "Group_Technical");
		public static readonly DynamicProperty IPCodeProperty = Register<string>("IPCode", null, "IPCode", "Group_Technical");

		static DynamicProperty Register<T>(string name, T defaultValue, string displayName, string group)
		{
			var property = DynamicProperty.Register(name, typeof(Product), defaultValue);
			Metadata.Name.SetValue(property.Metadata, new ResourceValue<string>(displayName));
			Metadata.Group.SetValue(property.Metadata, new ResourceValue<string>(group));
			return property;
		}

		/// <summary>
		/// The input power of one piece of the product, in W.
		/// </summary>
		public static double InputPower(this Product product) => product.Value<double>(InputPowerProperty);

		public static void SetInputPower(this Product product, double inputPower) => product.SetValue(InputPowerProperty, inputPower);

		/// <summary>
		/// The ingress protection code of the product (such as "IP65").
		/// </summary>
		public static string IPCode(this Product product) => product.Value<string>(IPCodeProperty);

		/// <summary>
		/// The width of the product, in m.
		/// </summary>
		public static double Width(this Product product) => product.Value<double>(WidthProperty);

		/// <summary>
		/// The height of the product, in m.
		/// </summary>
		public static double Height(this Product product) => product.Value<double>(HeightProperty);

		/// <summary>
		/// The depth of the product, in m.
		/// </summary>
		public static double Depth(this Product product) => product.Value<double>(DepthProperty);

		/// <summary>
		/// The efficiency of the product, in %.
		/// </summary>
		public static double Efficiency(this Product product) => product.Value<double>(EfficiencyProperty);

		/// <summary>
		/// How far below its mounting point the product hangs, in m.
		/// </summary>
		public static double HangingHeight(this Product product) => product.Value<double>(HangingHeightProperty);

		/// <summary>
		/// The data sheets of the item, each a named address in several cultures.
		/// </summary>
		public static IList DataSheetUris(DynamicProperties item) => item.Value<IList>(DataSheetUrisProperty);

		public static void SetDataSheetUris(DynamicProperties item, IList dataSheets) => item.SetValueFast(DataSheetUrisProperty, dataSheets);

		public static void AddXMLActivators(int version, IDictionary<string, IObjectActivator> activators, IDictionary<string, IXmlParser> parsers)
		{
			activators[typeof(Product).ToString()] = new Product.Activator();
			activators[typeof(SimpleProduct).ToString()] = new SimpleProduct.Activator();
			activators[typeof(ImageAppearance).ToString()] = new ImageAppearance.Activator();
			activators.AddNotifyChangeListActivator<IAppearance>();
		}
	}
}
