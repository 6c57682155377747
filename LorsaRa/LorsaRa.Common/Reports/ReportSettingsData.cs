using System.Collections.Generic;
using System.Globalization;
using LorsaRa.Common.Events;
using LorsaRa.Common.PropertyDefinitions;
using LorsaRa.Common.XML;

namespace LorsaRa.Common.Reports
{
	/// <summary>
	/// The page setup of a report: paper size, margins, orientation and the culture it is written in.
	/// </summary>
	public class ReportSettingsData : NotifyPropertyChange, IHaveAvailableProperties, ISerializable
	{
		public static readonly IProperty PageSizeProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(PageSize));
		public static readonly IProperty PageMarginProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(PageMargin));
		public static readonly IProperty PageOrientationProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(PageOrientation));
		public static readonly IProperty ReportCultureProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(ReportCulture));
		public static readonly IProperty PrinterProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(Printer));
		public static readonly IProperty PrintRangeProperty = PropertyDefinitions.Helper.PropertyOf<ReportSettingsData>(nameof(PrintRange));

		PageSize _pageSize = PageSize.Default;
		Margin _pageMargin = Margin.Default;
		PageOrientation _pageOrientation;
		CultureInfo _reportCulture = CultureInfo.CurrentUICulture;
		string _printer;
		string _printRange;

		/// <summary>
		/// The paper sizes the user can choose from.
		/// </summary>
		public static PageSizeWithName[] SupportedPageSizes { get; set; } = { new PageSizeWithName(PageMediaSizeName.ISOA4) };

		public PageSize PageSize
		{
			get => _pageSize;
			set => SetValue(nameof(PageSize), !_pageSize.Equals(value), value, ref _pageSize);
		}

		public Margin PageMargin
		{
			get => _pageMargin;
			set => SetValue(nameof(PageMargin), !_pageMargin.Equals(value), value, ref _pageMargin);
		}

		public PageOrientation PageOrientation
		{
			get => _pageOrientation;
			set => SetValue(nameof(PageOrientation), _pageOrientation != value, value, ref _pageOrientation);
		}

		public CultureInfo ReportCulture
		{
			get => _reportCulture;
			set => SetValue(nameof(ReportCulture), !Equals(_reportCulture, value), value, ref _reportCulture);
		}

		/// <summary>
		/// The name of the printer the report is printed on; null for the default printer. Not saved.
		/// </summary>
		public string Printer
		{
			get => _printer;
			set => SetValue(nameof(Printer), _printer != value, value, ref _printer);
		}

		/// <summary>
		/// The pages printed, such as "1-3, 5"; null or empty for all. Not saved.
		/// </summary>
		public string PrintRange
		{
			get => _printRange;
			set => SetValue(nameof(PrintRange), _printRange != value, value, ref _printRange);
		}

		/// <summary>
		/// The page as it is printed: the paper size turned by the orientation.
		/// </summary>
		public PageSize ActualPageSize => PageOrientation == PageOrientation.Landscape ? new PageSize(PageSize.Height, PageSize.Width) : PageSize;

		/// <summary>
		/// The room on the printed page within the margins.
		/// </summary>
		public PageSize ActualPageWithoutMarginAndBorderSize
		{
			get
			{
				var page = ActualPageSize;
				return new PageSize(System.Math.Max(0, page.Width - PageMargin.Left - PageMargin.Right), System.Math.Max(0, page.Height - PageMargin.Top - PageMargin.Bottom));
			}
		}

		public virtual IEnumerable<IProperty> AvailableProperties => new[] { PrinterProperty, PageSizeProperty, PageMarginProperty, PageOrientationProperty, PrintRangeProperty, ReportCultureProperty };

		public virtual void Serialize(ISerializationData data)
		{
			data.AddValueType(PageSize.Width, "PageWidth");
			data.AddValueType(PageSize.Height, "PageHeight");
			data.AddValueType(PageMargin.Left, "MarginLeft");
			data.AddValueType(PageMargin.Top, "MarginTop");
			data.AddValueType(PageMargin.Right, "MarginRight");
			data.AddValueType(PageMargin.Bottom, "MarginBottom");
			data.Add(PageOrientation.ToString(), nameof(PageOrientation));
			data.Add(ReportCulture?.Name, nameof(ReportCulture));
		}

		/// <summary>
		/// Creates the settings and then reads their page setup back.
		/// </summary>
		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => true;

			public virtual object CreateObject(IDeserializationData data) => new ReportSettingsData();

			public void FillProperties(IDeserializationData data, object item)
			{
				var settings = (ReportSettingsData)item;
				var defaultSize = PageSize.Default;
				var defaultMargin = Margin.Default;
				settings.PageSize = new PageSize(data.GetPropertyValue("PageWidth", defaultSize.Width), data.GetPropertyValue("PageHeight", defaultSize.Height));
				settings.PageMargin = new Margin(data.GetPropertyValue("MarginLeft", defaultMargin.Left), data.GetPropertyValue("MarginTop", defaultMargin.Top),
					data.GetPropertyValue("MarginRight", defaultMargin.Right), data.GetPropertyValue("MarginBottom", defaultMargin.Bottom));
				if (System.Enum.TryParse(data.GetPropertyValue<string>(nameof(PageOrientation)), out PageOrientation orientation))
				{
					settings.PageOrientation = orientation;
				}
				string culture = data.GetPropertyValue<string>(nameof(ReportCulture));
				if (culture != null)
				{
					settings.ReportCulture = CultureInfo.GetCultureInfo(culture);
				}
			}
		}
	}
}
