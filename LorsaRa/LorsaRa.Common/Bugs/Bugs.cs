using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace LorsaRa.Common.Bugs
{
	/// <summary>
	/// Information sent with a bug report.
	/// </summary>
	public interface IBugInfo
	{
		void WriteToText(TextReportBuilder builder);
	}

	/// <summary>
	/// Writes the entries of a bug report as lines "name: value".
	/// </summary>
	public class TextReportBuilder
	{
		readonly StringBuilder _text = new StringBuilder();

		public void AddEntry(string name, object value)
		{
			_text.Append(name).Append(": ").Append(Convert.ToString(value, CultureInfo.InvariantCulture)).AppendLine();
		}

		public override string ToString() => _text.ToString();
	}

	/// <summary>
	/// The application the report comes from.
	/// </summary>
	public class AppInfo : IBugInfo
	{
		public string Name { get; } = ApplicationInfo.Instance.Name;

		public string Version { get; } = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString() ?? string.Empty;

		public virtual void WriteToText(TextReportBuilder builder)
		{
			builder.AddEntry("Application", Name);
			builder.AddEntry("Version", Version);
		}
	}

	/// <summary>
	/// The operating system the application runs on.
	/// </summary>
	public class OSInfo
	{
		public string Version { get; } = Environment.OSVersion.VersionString;

		public string Culture { get; } = CultureInfo.InstalledUICulture.Name;

		public bool Is64Bit { get; } = Environment.Is64BitOperatingSystem;
	}

	/// <summary>
	/// The machine the application runs on, as it is when the information is made.
	/// </summary>
	public class SystemInfo : IBugInfo
	{
		public SystemInfo()
		{
			var memory = GC.GetGCMemoryInfo();
			TotalMemory = memory.TotalAvailableMemoryBytes;
			AvailableMemory = Math.Max(0, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes);
		}

		public OSInfo OSInfo { get; } = new OSInfo();

		public int ProcessorCount { get; } = Environment.ProcessorCount;

		/// <summary>
		/// The free physical memory in bytes.
		/// </summary>
		public long AvailableMemory { get; }

		/// <summary>
		/// The physical memory in bytes.
		/// </summary>
		public long TotalMemory { get; }

		public string InstalledFrameworks { get; } = RuntimeInformation.FrameworkDescription;

		public void WriteToText(TextReportBuilder builder)
		{
			builder.AddEntry("OS version", OSInfo.Version);
			builder.AddEntry("Platform", Helper.PlatformString(OSInfo.Is64Bit));
			builder.AddEntry("Processor count", ProcessorCount);
			builder.AddEntry("Available memory", Helper.MegaBytesString(AvailableMemory));
			builder.AddEntry("Total memory", Helper.MegaBytesString(TotalMemory));
			builder.AddEntry("Installed frameworks", InstalledFrameworks);
		}
	}

	/// <summary>
	/// An exception to report, with what the user was doing.
	/// </summary>
	public class Issue
	{
		public Issue(Exception exception, string description = null)
		{
			Exception = exception;
			Description = description;
		}

		public Exception Exception { get; }

		public string Description { get; }
	}

	/// <summary>
	/// Sends reports of issues to where the bugs are collected.
	/// </summary>
	public abstract class IssueReporter
	{
		public AppInfo AppInfo { get; set; } = new AppInfo();

		SystemInfo _systemInfo;

		public SystemInfo SystemInfo => _systemInfo ??= new SystemInfo();

		public abstract void ReportIssue(Issue issue);

		/// <summary>
		/// Adds <paramref name="exception"/> to the application log and reports it in the background;
		/// a failure to report is logged too.
		/// </summary>
		public Task AddToLogAndSendReportAsync(Exception exception, string description = null)
		{
			ApplicationLog.Instance.AddException(exception);
			return Task.Run(() =>
			{
				try
				{
					ReportIssue(new Issue(exception, description));
				}
				catch (Exception ex)
				{
					ApplicationLog.Instance.AddException(ex);
				}
			});
		}
	}

	public static class Helper
	{
		public static string PlatformString(bool is64Bit) => is64Bit ? "64-bit" : "32-bit";

		public static string MegaBytesString(long bytes) => (bytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " MB";
	}
}
