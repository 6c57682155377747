using System;
using System.Collections.Generic;
using LorsaRa.Common;
using LorsaRa.Common.Events;
using LorsaRa.Common.Reports;

namespace LorsaRa.UI.WPF.Reports
{
	/// <summary>
	/// A report: its settings, the data it shows (<see cref="DataContext"/>) and its template,
	/// made by <see cref="CreateReportTemplateFunc"/> and built into pages by
	/// <see cref="UpdateTemplate"/>. The report being built or shown is <see cref="Current"/>.
	/// </summary>
	public class Report : NotifyPropertyChange
	{
		static readonly List<IReportControl> _pendingControls = new List<IReportControl>();
		static Report _current;

		ReportSettingsData _reportSettings;
		object _dataContext;
		ReportTemplate _template;
		int _busyCount;

		public Report()
		{
		}

		public Report(Func<Report, ReportTemplate> createReportTemplateFunc)
		{
			CreateReportTemplateFunc = createReportTemplateFunc;
		}

		/// <summary>
		/// The report being built or shown.
		/// </summary>
		public static Report Current
		{
			get => _current;
			set => _current = value;
		}

		/// <summary>
		/// Makes the template of the report.
		/// </summary>
		public Func<Report, ReportTemplate> CreateReportTemplateFunc { get; set; }

		public ReportSettingsData ReportSettings
		{
			get => _reportSettings;
			set => SetValue(nameof(ReportSettings), _reportSettings != value, value, ref _reportSettings);
		}

		/// <summary>
		/// The data the report shows.
		/// </summary>
		public object DataContext
		{
			get => _dataContext;
			set => SetValue(nameof(DataContext), _dataContext != value, value, ref _dataContext);
		}

		/// <summary>
		/// The template built into pages; null until <see cref="UpdateTemplate"/>.
		/// </summary>
		public ReportTemplate Template
		{
			get => _template;
			set => SetValue(nameof(Template), _template != value, value, ref _template);
		}

		/// <summary>
		/// Registers a part of the report being built, to be completed when its flow document is ready.
		/// </summary>
		public static void AddReportControl(IReportControl control)
		{
			if (control == null)
			{
				return;
			}
			lock (_pendingControls)
			{
				_pendingControls.Add(control);
			}
		}

		/// <summary>
		/// True while the report builds its template.
		/// </summary>
		public bool IsBusy() => _busyCount > 0;

		/// <summary>
		/// Makes the template anew and builds it into pages, as the current report.
		/// </summary>
		public void UpdateTemplate()
		{
			Report previous = Current;
			Current = this;
			_busyCount++;
			try
			{
				lock (_pendingControls)
				{
					_pendingControls.Clear();
				}
				// The parts read the template of the report (its pages) while it is built.
				ReportTemplate template = CreateReportTemplateFunc?.Invoke(this);
				Template = template;
				template?.Build(this, TakePendingControls);
			}
			catch (Exception exception)
			{
				ApplicationLog.Instance.AddException(exception);
				Template = null;
				throw;
			}
			finally
			{
				_busyCount--;
				Current = previous ?? this;
			}
		}

		static IReportControl[] TakePendingControls()
		{
			lock (_pendingControls)
			{
				var controls = _pendingControls.ToArray();
				_pendingControls.Clear();
				return controls;
			}
		}
	}
}
