using System;
using System.Runtime.InteropServices;

namespace BuildingDesign.CAD
{
	/// <summary>
	/// The COM message filter of the thread while a CAD program is attached: calls that the busy CAD
	/// program rejects are retried instead of failing.
	/// </summary>
	public class MessageFilter : MessageFilter.IOleMessageFilter
	{
		/// <summary>
		/// Installs the filter on the calling (STA) thread.
		/// </summary>
		public static void Register()
		{
			CoRegisterMessageFilter(new MessageFilter(), out _);
		}

		/// <summary>
		/// Removes the filter from the calling thread.
		/// </summary>
		public static void Revoke()
		{
			CoRegisterMessageFilter(null, out _);
		}

		int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
		{
			// SERVERCALL_ISHANDLED
			return 0;
		}

		int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
		{
			// SERVERCALL_RETRYLATER: retry after 100 ms; otherwise cancel the call.
			return dwRejectType == 2 ? 100 : -1;
		}

		int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
		{
			// PENDINGMSG_WAITDEFPROCESS
			return 2;
		}

		[DllImport("ole32.dll")]
		private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

		[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		internal interface IOleMessageFilter
		{
			[PreserveSig]
			int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

			[PreserveSig]
			int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

			[PreserveSig]
			int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
		}
	}
}
