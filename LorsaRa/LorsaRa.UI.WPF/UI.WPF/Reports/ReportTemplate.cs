using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using LorsaRa.Common;
using LorsaRa.Common.Reports;

namespace LorsaRa.UI.WPF.Reports
{
	/// <summary>
	/// The template of a report: a flow document read from a XAML file, whose content binds to the
	/// report, built into pages of the size and margins of the report settings, each page framed by
	/// the elements of <see cref="PageBorderList"/>.
	/// </summary>
	public class ReportTemplate
	{
		const double DeviceIndependentUnitsPerMillimeter = 96.0 / 25.4;

		readonly FlowDocument _document;
		DynamicDocumentPaginator _paginator;
		Thickness _borderSize;

		public ReportTemplate(FlowDocument document)
		{
			ValidationHelper.ValidateNonNullArgument(document, nameof(document));
			_document = document;
		}

		/// <summary>
		/// Reads the template from the XAML file at <paramref name="uri"/>.
		/// </summary>
		public static ReportTemplate Load(Uri uri)
		{
			ValidationHelper.ValidateNonNullArgument(uri, nameof(uri));
			using (var stream = File.OpenRead(uri.LocalPath))
			{
				var context = new ParserContext { BaseUri = uri };
				object content = XamlReader.Load(stream, context);
				if (content is FlowDocument document)
				{
					return new ReportTemplate(document);
				}
				if (content is Block block)
				{
					return new ReportTemplate(new FlowDocument(block));
				}
				throw new InvalidDataException($"The report template {uri} holds no flow document.");
			}
		}

		public FlowDocument Document => _document;

		/// <summary>
		/// The elements framing each page.
		/// </summary>
		public IList<UIElement> PageBorderList { get; } = new List<UIElement>();

		public int PageCount => _paginator?.PageCount ?? 0;

		/// <summary>
		/// The data shown on each page, by the index of the page.
		/// </summary>
		public Dictionary<int, IList<object>> PageIndexToDataContexts { get; } = new Dictionary<int, IList<object>>();

		/// <summary>
		/// The size of the pages.
		/// </summary>
		public Size PageSize { get; private set; }

		/// <summary>
		/// Takes the room of the page borders into account in the pages built later: the content of
		/// the pages keeps within the margins of the settings and the borders.
		/// </summary>
		public void UpdateReportSettingsPageSizeWithoutMarginAndBorderSize()
		{
			var size = new Thickness();
			foreach (var border in PageBorderList)
			{
				Thickness thickness = border switch
				{
					Border b => Add(b.BorderThickness, b.Padding),
					Control c => Add(c.BorderThickness, c.Padding),
					_ => new Thickness(),
				};
				size = Add(size, thickness);
			}
			_borderSize = size;
		}

		static Thickness Add(Thickness a, Thickness b) => new Thickness(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

		/// <summary>
		/// Builds the pages of <paramref name="report"/>: lays the content out, lets the parts
		/// registered meanwhile (<paramref name="takeControls"/>) complete themselves, lays it out
		/// again and maps the pages to the data they show, then connects the parts to their pages
		/// (a table of contents reads the map) and lays it out once more.
		/// </summary>
		internal void Build(Report report, Func<IReportControl[]> takeControls)
		{
			ReportSettingsData settings = report.ReportSettings;
			PageSize pageSize = settings?.ActualPageSize ?? LorsaRa.Common.Reports.PageSize.Default;
			Margin margin = settings?.PageMargin ?? Margin.Default;
			PageSize = new Size(pageSize.Width * DeviceIndependentUnitsPerMillimeter, pageSize.Height * DeviceIndependentUnitsPerMillimeter);

			_document.DataContext = report;
			_document.PageWidth = PageSize.Width;
			_document.PageHeight = PageSize.Height;
			_document.ColumnWidth = double.PositiveInfinity;
			_document.PagePadding = Add(new Thickness(margin.Left * DeviceIndependentUnitsPerMillimeter, margin.Top * DeviceIndependentUnitsPerMillimeter,
				margin.Right * DeviceIndependentUnitsPerMillimeter, margin.Bottom * DeviceIndependentUnitsPerMillimeter), _borderSize);
			if (settings?.ReportCulture != null)
			{
				_document.Language = XmlLanguage.GetLanguage(settings.ReportCulture.IetfLanguageTag);
			}

			_paginator = (DynamicDocumentPaginator)((IDocumentPaginatorSource)_document).DocumentPaginator;
			_paginator.PageSize = PageSize;
			_paginator.ComputePageCount();
			// The parts made while others complete themselves register in turn; all are on the
			// pages shown, so each is told its page is connected.
			var controls = new List<IReportControl>();
			for (IReportControl[] taken = takeControls(); taken.Length > 0; taken = takeControls())
			{
				foreach (var control in taken)
				{
					control.OnFlowDocumentReady();
				}
				controls.AddRange(taken);
			}
			_paginator.ComputePageCount();
			MapPagesToDataContexts(report);
			foreach (var control in controls)
			{
				control.OnPageConnected();
			}
			_paginator.ComputePageCount();
		}

		void MapPagesToDataContexts(Report report)
		{
			PageIndexToDataContexts.Clear();
			foreach (var element in ContentElements(_document))
			{
				object dataContext = element.DataContext;
				if (dataContext == null)
				{
					continue;
				}
				int page = _paginator.GetPageNumber(element.ContentStart);
				if (page < 0)
				{
					continue;
				}
				if (!PageIndexToDataContexts.TryGetValue(page, out IList<object> contexts))
				{
					PageIndexToDataContexts[page] = contexts = new List<object>();
				}
				if (!contexts.Contains(dataContext))
				{
					contexts.Add(dataContext);
				}
			}
		}

		/// <summary>
		/// The content elements below <paramref name="parent"/>, without the rows that take data of
		/// their own: such a row lists the data shown elsewhere (the table of contents names the
		/// items), so its page does not count as theirs.
		/// </summary>
		static IEnumerable<TextElement> ContentElements(DependencyObject parent)
		{
			foreach (object child in LogicalTreeHelper.GetChildren(parent))
			{
				if (child is TextElement element && !(element is TableRow && element.ReadLocalValue(FrameworkContentElement.DataContextProperty) != DependencyProperty.UnsetValue))
				{
					yield return element;
					foreach (var descendant in ContentElements(element))
					{
						yield return descendant;
					}
				}
			}
		}

		/// <summary>
		/// The pages as a fixed document, to be shown, printed or exported.
		/// </summary>
		public FixedDocument CreateFixedDocument()
		{
			var fixedDocument = new FixedDocument();
			fixedDocument.DocumentPaginator.PageSize = PageSize;
			for (int i = 0; i < PageCount; i++)
			{
				DocumentPage page = _paginator.GetPage(i);
				var fixedPage = new FixedPage { Width = PageSize.Width, Height = PageSize.Height };
				foreach (var border in PageBorderList)
				{
					fixedPage.Children.Add(CreateImage(border));
				}
				fixedPage.Children.Add(new Canvas { Width = PageSize.Width, Height = PageSize.Height, Background = new VisualBrush(page.Visual) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top } });
				var content = new PageContent();
				((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
				fixedDocument.Pages.Add(content);
			}
			return fixedDocument;
		}

		Canvas CreateImage(UIElement element)
		{
			element.Measure(PageSize);
			element.Arrange(new Rect(PageSize));
			return new Canvas { Width = PageSize.Width, Height = PageSize.Height, Background = new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top } };
		}
	}
}
