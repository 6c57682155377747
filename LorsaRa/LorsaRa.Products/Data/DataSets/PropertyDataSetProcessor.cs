using System;
using System.Collections.Generic;
using System.Data;
using LorsaRa.Common.PropertyDefinitions;

namespace LorsaRa.Data.DataSets
{
	/// <summary>
	/// Makes items of type <typeparamref name="T"/> from the rows of a table: the value read from
	/// the column <see cref="ColumnName"/> of each row is set to <see cref="Property"/> of its item.
	/// </summary>
	public class PropertyDataSetProcessor<T> where T : new()
	{
		public string ColumnName { get; set; }

		public IProperty Property { get; set; }

		/// <summary>
		/// An item for each row of <paramref name="table"/>.
		/// </summary>
		public IList<T> Process(DataTable table)
		{
			var items = new List<T>();
			foreach (DataRow row in table.Rows)
			{
				var item = new T();
				Property[item] = ReadData(row);
				items.Add(item);
			}
			return items;
		}

		/// <summary>
		/// The value of the row for the property; null for an empty cell.
		/// </summary>
		protected virtual object ReadData(DataRow row)
		{
			object value = row[ColumnName];
			return value == DBNull.Value ? null : value;
		}
	}
}
