/*
 * Builds OpenXML spreadsheets: it creates a workbook with an optional first sheet, finds or
 * creates rows and cells, stores values as string cells, adds a fixed stylesheet, and sizes
 * columns from the text in one row. It also opens a finished file with its associated application.
 * The usual order is CreateDocument, then GetCell and SetValue to fill cells, then
 * GenerateStyleSheet on the workbook part. GenerateColumns runs after the measured row is filled,
 * because it reads the string values already there. StyleIndexBold and StyleIndexCenter are
 * positions in the CellFormats list that GenerateStyleSheet builds.
 */
using System;
using System.Diagnostics;
using DocumentFormat.OpenXml;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using C = DocumentFormat.OpenXml.Drawing.Charts;

using LorsaRa.Common;
using System.Windows;
using LorsaRa.Modelling.WPF.Scene;
using Pt = DocumentFormat.OpenXml.Spreadsheet.Font;
using Ft = DocumentFormat.OpenXml.Spreadsheet.Fonts;
using LorsaRa.Modelling.Materials;
using Alignment = DocumentFormat.OpenXml.Spreadsheet.Alignment;
using Border = DocumentFormat.OpenXml.Spreadsheet.Border;

namespace BuildingDesign
{
	/// <summary>
	/// Provides helper functions for creating and opening spreadsheet documents.
	/// </summary>
	public static class OpenDocumentHelper
	{
        /// <summary>
        /// One static measurer shared by every Measure call, set to Calibri, the font the generated
        /// stylesheet uses.
        /// </summary>
        private static TextMeasurement _textMeasurement = new TextMeasurement("Calibri");


		#region Open
        /// <summary>
        /// Opens the specified file with its associated application.
        /// </summary>
        /// <param name="fileName"></param>
        public static void Open(string fileName)
        {
            // Without a running WPF Application the method returns without opening anything and
            // without reporting it.
            if (Application.Current == null)
                return;

            // Any exception from starting the process is logged and swallowed, so the caller gets
            // no sign that the file did not open.
            try
            {
                // https://docs.microsoft.com/en-us/dotnet/api/system.diagnostics.processstartinfo.useshellexecute?view=net-7.0
                // UseShellExecute is the default on .NET Core for Windows. 
                // The .NET Framework default is true, but the value was false in earlier .NET Framework versions.
                Process.Start(new ProcessStartInfo(fileName)
                {
                    WindowStyle = ProcessWindowStyle.Normal,

                    UseShellExecute = true
                });
            }
			catch (Exception e)
			{
				ApplicationLog.Instance.AddException(e);
			}
		}
        #endregion Open

        #region Constants
        /// <summary>
        /// Both values must match the order of the CellFormats in GenerateStyleSheet: index 1 is
        /// the bold font, index 2 is the default font centred.
        /// </summary>
        public const int StyleIndexBold = 1;
		public const int StyleIndexCenter = 2;
        #endregion Constants


        #region SpreadsheetDocument
        #region CreateDocument
        /// <summary>
        /// Creates a SpreadsheetDocument document, which is the expanded .NET equivalent of an Excel document.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="sheetName"></param>
        /// <param name="workbookPart"></param>
        /// <param name="workSheet"></param>
        /// <returns></returns>
        public static SpreadsheetDocument CreateDocument(string fileName, string sheetName, out WorkbookPart workbookPart, out Worksheet workSheet)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(fileName, "fileName");

            // The package is created at fileName; the caller owns the returned document and must
            // save and dispose it.
            SpreadsheetDocument doc = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook);
            workbookPart = doc.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // With a null or empty sheetName no worksheet part or Sheets element is created, and
            // workSheet comes back null.
            if (!string.IsNullOrEmpty(sheetName))
            {
                WorksheetPart workSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                workSheetPart.Worksheet = new Worksheet(new SheetData());
                workSheet = workSheetPart.Worksheet;

                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                // Id links the sheet entry to the worksheet part's relationship; SheetId is 1
                // because this is the only sheet created here.
                var sheet = new Sheet() { Id = workbookPart.GetIdOfPart(workSheetPart), SheetId = 1, Name = sheetName };
                sheets.Append(sheet);
            }
            else
                workSheet = null;

            return doc;
        }
        #endregion CreateDocument

        #region Worksheet
        #region GetRow
        /// <summary>
        /// Finds the row with the given index or creates it. A new row is appended after all
        /// existing rows, so its position in SheetData follows call order, not rowIndex.
        /// </summary>
        public static Row GetRow(this Worksheet worksheet, uint rowIndex)
		{
			ValidationHelper.ValidateNonNullArgument(worksheet, "worksheet");

			// A worksheet without a SheetData child leaves sheetData null, and the next line then
			// throws.
			var sheetData = worksheet.GetFirstChild<SheetData>();
			var row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);
			if (row != null)
				return row;

			row = new Row() { RowIndex = rowIndex };
			sheetData.Append(row);
			return row;
		}
		#endregion GetRow

		#region GetCell
		public static Cell GetCell(this Worksheet worksheet, uint rowIndex, string columnName)
		{
			ValidationHelper.ValidateNonNullArgument(worksheet, "worksheet");
			ValidationHelper.ValidateNonNullOrEmptyArgument(columnName, "columnName");

			var row = worksheet.GetRow(rowIndex);
			if (row == null)
				return null;

			// The reference joins column letters and row number, for example "B" and 3 give "B3".
			var cellReference = columnName + rowIndex;

			// The comparison ignores case, so an existing "b3" is returned for "B3".
			var cell = row.Elements<Cell>().FirstOrDefault(c => string.Compare(c.CellReference.Value, cellReference, true) == 0);
			if (cell != null)
				return cell;

			// Keeps cells ordered by inserting the new cell before the first one that sorts after
			// it. A shorter reference sorts first; equal lengths compare alphabetically. Example:
			// adding "AA1" to a row holding "B1" and "AB1" skips "B1" because it is shorter, then
			// inserts before "AB1" because "AB1" > "AA1".
			foreach (Cell c in row.Elements<Cell>())
			{
				if ((c.CellReference.Value.Length < cellReference.Length) || ((c.CellReference.Value.Length == cellReference.Length) && (string.Compare(c.CellReference.Value, cellReference, true) <= 0)))
					continue;

				cell = new Cell() { CellReference = cellReference };
				row.InsertBefore(cell, c);
				return cell;
			}

			// No existing cell sorts after the new reference, so it goes at the end of the row.
			cell = new Cell() { CellReference = cellReference };
			row.Append(cell);
			return cell;
		}
        #endregion GetCell

        #region NextColumnName
        /// <summary>
        /// Returns the next spreadsheet column name by carrying like a base-26 counter over
        /// uppercase letters. "A" gives "B", "AZ" gives "BA", and "ZZ" gives "AAA".
        /// </summary>
        public static string NextColumnName(string columnName)
        {
            ValidationHelper.ValidateNonNullOrEmptyArgument(columnName, "columnName");

            var chars = columnName.ToArray();
            if (chars[chars.Length - 1] == 'Z')
            {
                // Scans left past trailing 'Z's. For "AZ", pos 0 holds 'A', which becomes 'B', and
                // the letters after it reset to 'A'.
                for (int pos = chars.Length - 2; pos >= 0; pos--)
                {
                    if (chars[pos] != 'Z')
                    {
                        chars[pos]++;

                        for (int i = pos + 1; i < chars.Length; i++)
                            chars[i] = 'A';

                        return new string(chars, 0, chars.Length);
                    }
                }

                // Every letter was 'Z', so the name grows by one letter and all letters become
                // 'A'.
                chars = new char[chars.Length + 1];
                for (int i = 0; i < chars.Length; i++)
                    chars[i] = 'A';

                return new string(chars, 0, chars.Length);
            }

            chars[chars.Length - 1]++;
            return new string(chars, 0, chars.Length);
        }
        #endregion NextColumnName

        #region SetValue
        /// <summary>
        /// Stores every non-null value as a string-typed cell, so numbers become text in the sheet.
        /// A null value clears CellValue but leaves DataType as it was.
        /// </summary>
        public static void SetValue(this Cell cell, object value)
        {
            ValidationHelper.ValidateNonNullArgument(cell, "cell");

            if (value == null)
            {
                cell.CellValue = null;
                return;
            }

            if (value is string)
            {
                cell.CellValue = new CellValue(value as string);
                cell.DataType = new EnumValue<CellValues>(CellValues.String);
                return;
            }


            if (value != null)
            {
                // ToString uses the current culture, so 1.5 may be written as "1,5".
                cell.CellValue = new CellValue(value.ToString());
                cell.DataType = new EnumValue<CellValues>(CellValues.String);
            }
        }
        #endregion SetValue

        #region GenerateStyleSheet
        /// <summary>
        /// Each call adds another WorkbookStylesPart to the workbook.
        /// </summary>
        public static void GenerateStyleSheet(this WorkbookPart workBookPart)
		{
			WorkbookStylesPart workbookStylesPart =
			   workBookPart.AddNewPart<WorkbookStylesPart>();
			workbookStylesPart.Stylesheet = GenerateStyleSheet();
		}

        /// <summary>
        /// The order of each list defines the indexes that FontId values and cell StyleIndex values
        /// refer to, so reordering entries changes the look of existing cells.
        /// </summary>
        private static Stylesheet GenerateStyleSheet()
        {
            return new Stylesheet(
                new Fonts(
                    new Font(                                               // Index 0 - The default font.
                        new FontSize() { Val = 11 },
                        new Color() { Rgb = new HexBinaryValue() { Value = "000000" } },
                        new FontName() { Val = "Calibri" }),
                    new Font(                                               // Index 1 - The bold font.
                        new Bold(),
                        new FontSize() { Val = 11 },
                        new Color() { Rgb = new HexBinaryValue() { Value = "000000" } },
                        new FontName() { Val = "Calibri" }),
                    new Font(                                               // Index 2 - The red font.
                        new FontSize() { Val = 11 },
                        new Color() { Rgb = new HexBinaryValue() { Value = "AA0000" } },
                        new FontName() { Val = "Calibri" }),
                    new Font(                                               // Index 3 - The green font.
                        new FontSize() { Val = 11 },
                        new Color() { Rgb = new HexBinaryValue() { Value = "00AA00" } },
                        new FontName() { Val = "Calibri" })),

                new Fills(                                                  // Index 0 - The default fill.
                    new Fill(new PatternFill() { PatternType = PatternValues.None })),


                new Borders(                                                // Index 0 - The default border.
                    new Border(
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(),
                        new BottomBorder(),
                        new DiagonalBorder())),

                // Cell formats
                new CellFormats(
                    new CellFormat() { FontId = 0 },                        // Index 0 - The default cell style.  If a cell does not have a style index applied it will use this style combination instead
                    new CellFormat() { FontId = 1, ApplyFont = true },      // Index 1 - The bold font.
                    new CellFormat(CreateCenterAlignment()) { FontId = 0, ApplyFont = true },      // Index 2 - The default font, centered.
                    new CellFormat(CreateCenterAlignment()) { FontId = 1, ApplyFont = true },      // Index 3 - The bold font, centered.
                    new CellFormat(CreateCenterAlignment()) { FontId = 2, ApplyFont = true },      // Index 4 - The red font, centered.
                    new CellFormat(CreateCenterAlignment()) { FontId = 3, ApplyFill = true }));     // Index 5 - The green font, centered.
        }

        /// <summary>
        /// A new Alignment is built for each CellFormat because an OpenXML element can belong to
        /// only one parent.
        /// </summary>
        private static Alignment CreateCenterAlignment()
        {
            return new Alignment()
            {
                Horizontal = HorizontalAlignmentValues.Center,
                Vertical = VerticalAlignmentValues.Center
            };
        }
        #endregion GenerateStyleSheet
        #endregion Worksheet

        #region Columns
        /// <summary>
        /// Sets a custom width for the first count columns from the text in the given row. GetCell
        /// creates any missing cells in that row as a side effect. Column Min and Max are 1-based,
        /// so i = 0 describes column A.
        /// </summary>
        public static void GenerateColumns(this Worksheet workSheet, uint row, int count)
        {
            ValidationHelper.ValidateNonNullArgument(workSheet, "workSheet");

            string column = "A";
            Column[] columns = new Column[count];
            for (uint i = 0; i < count; i++)
            {
                Cell cell = workSheet.GetCell(row, column);

                double width        = 0;

                // Only String-typed cells are measured; SetValue gives every non-null value that
                // type.
                if ((cell.DataType != null) && cell.DataType.HasValue && ((cell.DataType.Value == CellValues.String)))
                {
                    width = Measure(cell.CellValue.InnerText);
                }

                // Cells without string text fall back to a width of 25.
                if (width == 0)
                    width = 25;

                if (width > 0)
                    columns[i] = new Column() { Min = i + 1, Max = i + 1, Width = width, CustomWidth = true };

                column = NextColumnName(column);
            }

            // The Columns element is inserted as the first child so that it comes before
            // SheetData, as the worksheet schema orders cols before sheetData.
            workSheet.InsertAt(new Columns(columns), 0);
        }



        /// <summary>
        /// Measures the text in bold at size 11, converts it with MeterToWPFPoint, applies the
        /// width formula, adds 0.2 and rounds to two decimals in decimal arithmetic. Example: a
        /// converted width of 70 gives 70 / 7 * 256 = 2560, minus 18.29 is 2541.71, divided by 256
        /// is 9.93, plus 0.2 gives 10.13.
        /// </summary>
        private static double Measure(string text)
        {
            return (double)Math.Round(
                (decimal)((_textMeasurement.Measure(text, null, 11, LorsaRa.Modelling.Materials.FontWeights.Bold, LorsaRa.Modelling.Materials.FontStyles.Normal, 0, 1).Width * LorsaRa.Common.Helper.MeterToWPFPoint / 7 * 256 - 18.285714285714285) / 256) + 0.2M, 2);
        }
        #endregion Columns
        #endregion SpreadsheetDocument
    }
}
