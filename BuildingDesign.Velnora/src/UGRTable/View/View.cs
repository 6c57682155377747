/*
 * Turns a flat dictionary of values keyed by arrangement, reflectances and view type into the
 * ordered rows of the table. Five fixed rows come first: a label, three rows giving the ceiling,
 * wall and reference-plane reflectances of each column, and a room-dimensions label. One row per
 * arrangement follows, and a blank row separates each new X.
 */
using LorsaRa.Common.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BuildingDesign.Velnora.UGRTable.View;

public class View : IEnumerable<ViewItem>
{
	public View(Dictionary<Key, double> data)
	{
		Data = data;
		Items = Create(data);
	}

	public Dictionary<Key, double> Data { get; }
	public ViewItem[] Items { get; }

	public static ViewItem[] Create(Dictionary<Key, double> data)
	{
		// Arrangements are sorted by X, then by Y, so all rows sharing an X are adjacent and the
		// X-change test below works.
		var groupedArrangements = data.GroupBy(d => d.Key.Arrangement).OrderBy(d => d.Key.X).ThenBy(d => d.Key.Y).ToArray();
		int insertLineCounter = 5;
		// The array holds five fixed rows, one row per arrangement and three spare slots for
		// separator rows. That gives room for at most three changes of X. Spare slots left unused
		// stay null.
		ViewItem[] viewItems = new ViewItem[groupedArrangements.Length + insertLineCounter + 3];

		viewItems[0] = new ViewItem(default, ResourceValue<string>.GetValue("Reflectances") + ":", null);
		viewItems[1] = new ViewItem(default, ResourceValue<string>.GetValue("Ceiling"), CreateDataForReflectances(0.7, 0.7, 0.5, 0.5, 0.3));
		viewItems[2] = new ViewItem(default, ResourceValue<string>.GetValue("Wall"), CreateDataForReflectances(0.5, 0.3, 0.5, 0.3, 0.3));
		viewItems[3] = new ViewItem(default, ResourceValue<string>.GetValue("ReferencePlane"), CreateDataForReflectances(0.2, 0.2, 0.2, 0.2, 0.2));
		viewItems[4] = new ViewItem(default, ResourceValue<string>.GetValue("RoomDimensions"), null);

		int? lastX = null;
		string? header = null;
		for (int i = 0; i < groupedArrangements.Length; i++)
		{
			var item = groupedArrangements[i];
			var itemArrangement = item.Key;
			bool splitLine = false;
			// On the first pass lastX is null, so this comparison is false and the next branch
			// writes the full X= and Y= header.
			if (lastX == itemArrangement.X)
			{
				header = $"{itemArrangement.Y}H";
			}
			else if (lastX == null)
			{
				header = $"X={itemArrangement.X}H\tY={itemArrangement.Y}H";
			}
			else if (lastX != itemArrangement.X)
			{
				header = $"{itemArrangement.X}H\t{itemArrangement.Y}H";
				splitLine = true;
			}
			lastX = itemArrangement.X;

			// Example: arrangements (2,2), (2,3) and (4,2) land at index 5 ("X=2H\tY=2H") and
			// index 6 ("3H"). The blank row goes to index 7, and (4,2) goes to index 8 with
			// "4H\t2H". Slots 9 and 10 remain null.
			if (splitLine) // split...
			{
				viewItems[i + insertLineCounter] = new ViewItem(default, null, null);
				insertLineCounter++;
			}

			viewItems[i + insertLineCounter] = new ViewItem(item.Key, header, new Dictionary<Key, double>(item));
		}

		return viewItems;
	}

	/// <summary>
	/// OfType skips the null spare slots, but the non-generic enumerator below still yields them.
	/// </summary>
	public IEnumerator<ViewItem> GetEnumerator() => Items?.OfType<ViewItem>()?.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => Items?.GetEnumerator();

	/// <summary>
	/// Fills both view types with the same numbers, paired in order with the factory's reflectance
	/// combinations. The number of values must equal the number of combinations.
	/// </summary>
	static Dictionary<Key, double> CreateDataForReflectances(params double[] values)
	{
		Reflectances[] reflectances = UGRTableFactory.GenerateRoomSurfaceReflectances();
		if (reflectances.Length != values.Length)
			throw new InvalidOperationException("invalid values length");

		Dictionary<Key, double> dict = new(10);
		foreach (var viewType in new ViewType[] { ViewType.Crosswise, ViewType.Endwise })
		{
			int index = 0;
			foreach (var item in reflectances)
			{
				var value = values[index];
				dict[new Key(default, item, viewType)] = value;
				index++;
			}
		}

		return dict;
	}
}
