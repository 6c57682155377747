/*
 * Filters luminaires by the numeric part of their IP code, keeping those inside an inclusive
 * From-To range. Init sets the allowed limits and resets the range to span them, and while the
 * range equals the limits the condition reports itself as always satisfied. The number is read
 * from the text after the last space of the luminaire's IP code.
 */
using LorsaRa.Common;
using LorsaRa.Common.Collections;

using LorsaRa.Common.Conditions;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Data;
using LorsaRa.Products;
using LorsaRa.Products.Electrical;
using System.Linq;
using static LorsaRa.Common.Metadata;
using static LorsaRa.Common.PropertyDefinitions.Helper;

namespace BuildingDesign.Velnora
{
	/// <summary>
	/// Filter according to IPCode between from value and to value.
	/// </summary>
	public class LuminaireIPCodeCondition : Condition<Luminaire>
	{
		#region fields

		public static readonly IProperty FromProperty;
		public static readonly IProperty ToProperty;
		private int _maximum;
		private int _minimum;
		private int _to;
		private int _from;

		#endregion fields

		static LuminaireIPCodeCondition()
		{
			// From and To share the IP code label, and a step change of 0 is stored in their
			// metadata.
			FromProperty = PropertyOf<LuminaireIPCodeCondition>(nameof(From), true, false, new ResourceValue<string>(nameof(LorsaRa.Products.Electrical.Properties.Resources.IPCode)));
			StepChange.SetValue(FromProperty.Metadata, 0);

			ToProperty = PropertyOf<LuminaireIPCodeCondition>(nameof(To), true, false, new ResourceValue<string>(nameof(LorsaRa.Products.Electrical.Properties.Resources.IPCode)));
			StepChange.SetValue(ToProperty.Metadata, 0);
		}

		public int From
		{
			get => _from;
			set => SetValue(nameof(From), _from != value, value, ref _from);
		}

		public int To
		{
			get => _to;
			set => SetValue(nameof(To), _to != value, value, ref _to);
		}

		public int Maximum
		{
			get => _maximum;
			private set => SetValue(nameof(Maximum), _maximum != value, value, ref _maximum);
		}

		public int Minimum
		{
			get => _minimum;
			private set => SetValue(nameof(Minimum), _minimum != value, value, ref _minimum);
		}

		public override bool IsAlwaysSatisfied()
		{
			// True only while the range still covers the full limits from Init; narrowing either
			// end makes the filter active.
			return _from == _minimum && _to == _maximum;
		}

		public override bool IsSatisfied(Luminaire luminaire)
		{
			// Null luminaires never pass.
			if (luminaire is null)
				return false;

			int ipCode = GetIPCodeValue(luminaire);

			// Both bounds are inclusive: with From 44 and To 65, codes 44 and 65 both pass and 67
			// fails.
			if (ipCode >= _from && ipCode <= _to)
				return true;

			return false;
		}

		public void Init(int limitFrom, int limitTo)
		{
			// Limits are set before the range values, and the range is reset to span them, so
			// after Init the condition is always satisfied.
			Minimum = limitFrom;
			From = limitFrom;
			Maximum = limitTo;
			To = limitTo;
		}

		/// <summary>
		/// Returns the number of the IP code, taken from the part after its last space.
		/// </summary>
		public static int GetIPCodeValue(Luminaire luminaire)
		{
			string ipCode = luminaire.IPCode();
			// A missing IP code counts as 0.
			if (ipCode == null)
				return 0;

			int retVal;
			int space = ipCode.LastIndexOf(" ");
			if (space >= 0)
			{
				// The cut keeps the space itself, which int.TryParse skips as leading whitespace:
				// "IP 65" gives " 65" and then 65.
				ipCode = ipCode.Substring(space, ipCode.Length - space);
				int.TryParse(ipCode, out retVal);
			}
			else
				int.TryParse(ipCode, out retVal);

			// A failed parse leaves 0, so text without a number after the last space yields 0.
			return retVal;
		}
	}
}
