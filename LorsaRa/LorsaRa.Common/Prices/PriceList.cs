/*
 * Keeps decimal prices by item key. Serialize writes the dictionary as a reference. The nested
 * activator rebuilds the whole list from it in CreateObject and fills nothing afterwards.
 */
using System.Collections.Generic;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Prices
{
	/// <summary>
	/// The prices of a list of items, each known by its key.
	/// </summary>
	public class PriceList<TKey> : ISerializable
	{
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new PriceList<TKey>(data.GetPropertyValue<Dictionary<TKey, decimal>>(nameof(Prices), null));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}

		public PriceList(Dictionary<TKey, decimal> prices)
		{
			// A null dictionary, such as the activator's default, becomes an empty one, so Prices
			// is never null.
			Prices = prices ?? new Dictionary<TKey, decimal>();
		}

		public Dictionary<TKey, decimal> Prices { get; }

		public void Serialize(ISerializationData data)
		{
			data.AddReferenceType(Prices, nameof(Prices));
		}
	}
}
