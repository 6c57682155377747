/*
 * Reads a string cell from a data row, preferring the column named base column + "-" + the
 * two-letter language code of the current culture, and otherwise using the base column.
 */
using System.Data;
using System.Globalization;
using System.Threading;
using LorsaRa.Data.DataSets;

namespace BuildingDesign
{
	public class MultiCultureDataToStringProcessor<T> : PropertyDataSetProcessor<T> where T : new()
	{
		private string _cultureColumnName;

		protected override object ReadData(DataRow row)
		{
			// The column name is fixed on the first read, and any failure while reading yields an
			// empty string.
			if (_cultureColumnName == null)
			{
				CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
				_cultureColumnName = base.ColumnName + "-" + currentCulture.TwoLetterISOLanguageName;
			}
			string value;
			try
			{
				if (row.Table.Columns.Contains(_cultureColumnName))
				{
					value = row[_cultureColumnName] as string;
				}
				else
				{
					value = row[base.ColumnName] as string;
				}
			}
			catch
			{
				value = string.Empty;
			}
			return value;
		}
	}
}
