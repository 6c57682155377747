using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace LorsaRa.Common.Bugs
{
	/// <summary>
	/// Information written into an error report.
	/// </summary>
	public interface IBugInfo
	{
		void WriteToText(TextReportBuilder builder);
	}

	/// <summary>
	/// Builds the text of an error report, one "name: value" line an entry.
	/// </summary>
	public class TextReportBuilder
	{
		readonly StringBuilder _text = new StringBuilder();

		public void AddEntry(string name, object value)
		{
			_text.Append(name).Append(": ").AppendLine(value?.ToString());
		}

		public override string ToString() => _text.ToString();
	}

	/// <summary>
	/// The program an error report comes from.
	/// </summary>
	public class AppInfo : IBugInfo
	{
		public AppInfo()
		{
			Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			Name = ApplicationInfo.Instance.Name;
			Version = assembly.GetName().Version?.ToString();
		}

		public string Name { get; }

		public string Version { get; }

		public virtual void WriteToText(TextReportBuilder builder)
		{
			builder.AddEntry("Application", Name);
			builder.AddEntry("Version", Version);
		}
	}

	/// <summary>
	/// The operating system an error report comes from.
	/// </summary>
	public class OSInfo
	{
		public string Version { get; } = Environment.OSVersion.VersionString;

		public string Culture { get; } = CultureInfo.InstalledUICulture.Name;

		public bool Is64Bit { get; } = Environment.Is64BitOperatingSystem;
	}

	/// <summary>
	/// The machine an error report comes from.
	/// </summary>
	public class SystemInfo : IBugInfo
	{
		public SystemInfo()
		{
			GCMemoryInfo memory = GC.GetGCMemoryInfo();
			TotalMemory = (ulong)System.Math.Max(0L, memory.TotalAvailableMemoryBytes);
			AvailableMemory = (ulong)System.Math.Max(0L, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes);
		}

		public OSInfo OSInfo { get; } = new OSInfo();

		public int ProcessorCount { get; } = Environment.ProcessorCount;

		/// <summary>
		/// Bytes.
		/// </summary>
		public ulong AvailableMemory { get; }

		/// <summary>
		/// Bytes.
		/// </summary>
		public ulong TotalMemory { get; }

		public string InstalledFrameworks { get; } = RuntimeInformation.FrameworkDescription;

		public void WriteToText(TextReportBuilder builder)
		{
			builder.AddEntry("OS version", OSInfo.Version);
			builder.AddEntry("OS culture", OSInfo.Culture);
			builder.AddEntry("Platform", Helper.PlatformString(OSInfo.Is64Bit));
			builder.AddEntry("Processor count", ProcessorCount);
			builder.AddEntry("Available memory", Helper.MegaBytesString(AvailableMemory));
			builder.AddEntry("Total memory", Helper.MegaBytesString(TotalMemory));
			builder.AddEntry("Installed frameworks", InstalledFrameworks);
		}
	}

	/// <summary>
	/// An error to report.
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
	/// Sends error reports; the derived classes tell where.
	/// </summary>
	public abstract class IssueReporter
	{
		SystemInfo _systemInfo;

		/// <summary>
		/// The program the reports come from.
		/// </summary>
		public IBugInfo AppInfo { get; set; }

		public SystemInfo SystemInfo => _systemInfo ??= new SystemInfo();

		public abstract void ReportIssue(Issue issue);

		/// <summary>
		/// Logs the exception and sends its report in the background; a failure to send is logged.
		/// </summary>
		public Task AddToLogAndSendReportAsync(Exception exception, string message = null)
		{
			ApplicationLog.Instance.AddException(exception);
			var issue = new Issue(exception, message);
			return Task.Run(() =>
			{
				try
				{
					ReportIssue(issue);
				}
				catch (Exception e)
				{
					ApplicationLog.Instance.AddException(e);
				}
			});
		}
	}

	public static class Helper
	{
		public static string PlatformString(bool is64Bit) => is64Bit ? "x64" : "x86";

		public static string MegaBytesString(ulong bytes) => string.Format(CultureInfo.InvariantCulture, "{0} MB", bytes / 1048576UL);
	}
}
