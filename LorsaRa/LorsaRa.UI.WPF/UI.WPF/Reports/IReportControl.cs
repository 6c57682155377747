using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorsaRa.Common;

namespace LorsaRa.UI.WPF.Reports
{
	/// <summary>
	/// A part of a report that completes itself once the flow document of the report is built
	/// (<see cref="Report.AddReportControl"/> registers it), and that is told when a page showing
	/// it is connected to the view and disconnected again.
	/// </summary>
	public interface IReportControl
	{
		void OnFlowDocumentReady();

		void OnPageConnected()
		{
		}

		void OnPageDisconnected()
		{
		}
	}

	/// <summary>
	/// A section of a report whose blocks are kept on one page when they fit on it.
	/// </summary>
	public class KeepTogetherSection : Section, IReportControl
	{
		public KeepTogetherSection()
		{
			Report.AddReportControl(this);
		}

		public virtual void OnFlowDocumentReady()
		{
			foreach (var block in Blocks)
			{
				if (block is Paragraph paragraph)
				{
					paragraph.KeepTogether = true;
					paragraph.KeepWithNext = block != Blocks.LastBlock;
				}
			}
		}
	}

	/// <summary>
	/// Asks the report view to show the page of number <see cref="ValueChangedMessage{T}.Value"/> (from 1).
	/// </summary>
	public class GoToReportPageMessage : ValueChangedMessage<int>
	{
		public GoToReportPageMessage(int pageNumber)
			: base(pageNumber)
		{
		}
	}

	/// <summary>
	/// The metadata keys of properties shown in reports.
	/// </summary>
	public static class Metadata
	{
		/// <summary>
		/// Makes the paragraph showing a value of the property.
		/// </summary>
		public static readonly IMetadataKey<string, Func<object, Paragraph>> ParagraphAllocator = new StringMetadataKey<Func<object, Paragraph>>(nameof(ParagraphAllocator));

		/// <summary>
		/// The width of the column of the property in tables of properties.
		/// </summary>
		public static readonly IMetadataKey<string, GridLength> PropertiesTableColumnWidth = new StringMetadataKey<GridLength>(nameof(PropertiesTableColumnWidth), new GridLength(1, GridUnitType.Star));

		/// <summary>
		/// The style of the cells of the property in tables of properties.
		/// </summary>
		public static readonly IMetadataKey<string, Style> PropertiesTableCellStyle = new StringMetadataKey<Style>(nameof(PropertiesTableCellStyle));

		/// <summary>
		/// The template of the view of a value of the property in reports.
		/// </summary>
		public static readonly IMetadataKey<string, DataTemplate> ReportTemplate = new StringMetadataKey<DataTemplate>(nameof(ReportTemplate));
	}
}
