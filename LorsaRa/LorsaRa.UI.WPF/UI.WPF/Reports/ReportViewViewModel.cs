using System;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using CommunityToolkit.Mvvm.Messaging;
using LorsaRa.Common;
using LorsaRa.Common.MVVM;
using LorsaRa.Common.Reports;
using UIResources = LorsaRa.UI.WPF.Properties.Resources;

namespace LorsaRa.UI.WPF.Reports
{
	/// <summary>
	/// The view model of the preview of a report: its pages, built again when its settings change
	/// (with <see cref="AutoRefresh"/>), printed on a printer or exported to an XPS file.
	/// </summary>
	public class ReportViewViewModel : SimpleViewModelBase<Report>
	{
		ReportSettingsData _reportSettings;
		bool _autoRefresh;
		string _jobDescription;
		string _printerName;
		FixedDocument _document;
		int _pageNumber = 1;

		public ReportViewViewModel()
			: this(null, true)
		{
		}

		public ReportViewViewModel(string defaultPrinterName, bool autoRefresh)
		{
			_printerName = defaultPrinterName;
			_autoRefresh = autoRefresh;
			WeakReferenceMessenger.Default.Register<ReportViewViewModel, GoToReportPageMessage>(this, (r, m) => r.PageNumber = m.Value);
		}

		/// <summary>
		/// The name of the default printer; null when there is none.
		/// </summary>
		public static string GetDefaultPrinterName()
		{
			try
			{
				using (var queue = LocalPrintServer.GetDefaultPrintQueue())
				{
					return queue?.FullName;
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				return null;
			}
		}

		public Report Report
		{
			get => Model;
			set => Model = value;
		}

		public ReportSettingsData ReportSettings
		{
			get => _reportSettings;
			set
			{
				var old = _reportSettings;
				if (SetValue(nameof(ReportSettings), _reportSettings != value, value, ref _reportSettings))
				{
					if (old != null)
					{
						old.PropertyChanged -= OnReportSettingsChanged;
					}
					if (value != null)
					{
						value.PropertyChanged += OnReportSettingsChanged;
					}
				}
			}
		}

		/// <summary>
		/// Builds the report again whenever its settings change.
		/// </summary>
		public bool AutoRefresh
		{
			get => _autoRefresh;
			set => SetValue(nameof(AutoRefresh), _autoRefresh != value, value, ref _autoRefresh);
		}

		/// <summary>
		/// The name of the print job.
		/// </summary>
		public string JobDescription
		{
			get => _jobDescription;
			set => SetValue(nameof(JobDescription), _jobDescription != value, value, ref _jobDescription);
		}

		public string PrinterName
		{
			get => _printerName;
			set => SetValue(nameof(PrinterName), _printerName != value, value, ref _printerName);
		}

		/// <summary>
		/// The pages of the report.
		/// </summary>
		public FixedDocument Document
		{
			get => _document;
			private set => SetValue(nameof(Document), _document != value, value, ref _document);
		}

		/// <summary>
		/// The flow document the pages are built from; null until the report is built.
		/// </summary>
		public FlowDocument FlowDocument => Report?.Template?.Document;

		/// <summary>
		/// The number (from 1) of the page shown.
		/// </summary>
		public int PageNumber
		{
			get => _pageNumber;
			set => SetValue(nameof(PageNumber), _pageNumber != value, value, ref _pageNumber);
		}

		/// <summary>
		/// Leaves the preview.
		/// </summary>
		public void Back()
		{
			NavigateBack(true);
		}

		/// <summary>
		/// Builds the pages of the report again.
		/// </summary>
		protected virtual Task RefreshTemplate()
		{
			if (Report == null)
			{
				Document = null;
				return Task.CompletedTask;
			}
			if (Report.Template == null)
			{
				Report.UpdateTemplate();
			}
			Document = Report.Template?.CreateFixedDocument();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Builds the report again for changed settings (an edit of its items); a change of the
		/// settings themselves calls it with <see cref="AutoRefresh"/> only.
		/// </summary>
		protected void OnReportSettingsPropertyChanged()
		{
			if (Report != null && !Report.IsBusy())
			{
				Report.Template = null;
				RefreshTemplate();
			}
		}

		void OnReportSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (AutoRefresh)
			{
				OnReportSettingsPropertyChanged();
			}
		}

		protected override void OnModelChanged(Report newValue, Report oldValue)
		{
			base.OnModelChanged(newValue, oldValue);
			if (newValue != null)
			{
				if (newValue.ReportSettings == null)
				{
					newValue.ReportSettings = _reportSettings;
				}
				RefreshTemplate();
			}
			else
			{
				Document = null;
			}
		}

		protected override void InitCommands()
		{
			base.InitCommands();
			Commands.Add(Back, null, nameof(Back), LorsaRa.Common.Properties.Resources.Close);
			Commands.Add(() => { Report.Template = null; return RefreshTemplate(); }, () => Report != null && !Report.IsBusy(), "Refresh", UIResources.Refresh);
			Commands.Add(Print, () => Document != null, "Print", UIResources.ReportPrint_PrintCommand);
			Commands.Add(Export, () => Document != null, "Export", UIResources.ReportExportCommand);
		}

		void Print()
		{
			var dialog = new PrintDialog();
			try
			{
				if (!string.IsNullOrEmpty(PrinterName))
				{
					dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(PrinterName);
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
			}
			if (dialog.ShowDialog() == true)
			{
				PrinterName = dialog.PrintQueue?.FullName;
				dialog.PrintDocument(Document.DocumentPaginator, JobDescription ?? ApplicationInfo.Instance.Name);
			}
		}

		void Export()
		{
			var result = NavigationService.Current.ShowSaveDialog(new SaveDialogData(UIResources.ReportExportCommand, "XPS (*.xps)|*.xps", JobDescription));
			if (result == null || string.IsNullOrEmpty(result.Path))
			{
				return;
			}
			try
			{
				if (File.Exists(result.Path))
				{
					File.Delete(result.Path);
				}
				using (var xps = new XpsDocument(result.Path, FileAccess.ReadWrite, CompressionOption.Normal))
				{
					XpsDocument.CreateXpsDocumentWriter(xps).Write(Document);
				}
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				NavigationService.Current.ShowErrorMessageBox(exception.Message);
			}
		}

		public override void Clear()
		{
			WeakReferenceMessenger.Default.Unregister<GoToReportPageMessage>(this);
			ReportSettings = null;
			Document = null;
			base.Clear();
		}
	}
}
