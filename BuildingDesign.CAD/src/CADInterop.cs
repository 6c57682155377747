/*
 * Attaches to an already running CAD application through COM, found by the program id given to the
 * constructor, and exposes its application, active document and that document's Utility object.
 * Attach resolves the id to a class id, fetches the running object, caches the three objects and
 * hooks the provider's Detach to the document's BeginClose event. DoDetach unhooks that handler
 * and clears the cached objects.
 */
namespace BuildingDesign.CAD
{
	/// <summary>
	/// Implementation of <see cref="CADInteropBase"/> to attach to instance model.
	/// </summary>
	public class CADInterop : CADInteropBase
	{
		private dynamic _app;
		private dynamic _document;
		private object _utility;
		private string _cadId;

		/// <summary>
		/// Constructor
		/// </summary>
		public CADInterop(string name, string cadId)
			: base(name) 
		{
		    LorsaRa.Common.ValidationHelper.ValidateNonNullOrEmptyArgument(cadId, "cadId");
			_cadId = cadId;
		}


		/// <inheritdoc />
		public override object Document
		{
			get { return _document; }
		}


		/// <inheritdoc />
		public override object App
		{
			get { return _app; }
		}


		/// <inheritdoc />
		public override object Utility
		{
			get { return _utility; }
		}


		/// <inheritdoc />
		protected override void DoDetach()
		{
			try
			{
				if (_document != null)
				{
					dynamic doc = _document;

					// A new delegate for the same target and method equals the one added in
					// Attach, so removing it unsubscribes that handler.
					doc.BeginClose -= new System.Action(CADProvider.Instance.Detach);
				}
			}
			catch (System.Exception ex)
			{
				LorsaRa.Common.ApplicationLog.Instance.AddException(ex);
			}
			finally
			{
				// These are cleared in finally so the cached COM objects are dropped even when
				// unsubscribing throws.
				_app = null;
				_document = null;
				_utility = null;
			}
		}


		/// <inheritdoc />
		protected override bool Attach()
		{
			dynamic active = COM.GetActiveObject(_cadId);

			if (active != null)
			{
				_app = active;

				dynamic theApp = _app;
				_document = theApp.ActiveDocument;
				_utility = _document.Utility;

				dynamic doc = _document;

				// Closing the document then calls the provider's Detach.
				doc.BeginClose += new System.Action(CADProvider.Instance.Detach);

				return true;
			}

			return false;
		}

		#region Inner types

		/// <summary>
		/// COM <see langword="interop"/> definitions.
		/// </summary>
		private class COM
		{
			#region Externs

			[System.Runtime.InteropServices.DllImport(
				"oleaut32.dll",
				EntryPoint = "GetActiveObject",
				PreserveSig = false)]
			private static extern void GetActiveObject(
				ref System.Guid rclsid, System.IntPtr pvReserved,
				[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
				out object ppunk);


			[System.Runtime.InteropServices.DllImport(
				"ole32.dll",
				EntryPoint = "CLSIDFromProgID")]
			private static extern int CLSIDFromProgID(
				[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpszProgID,
				out System.Guid pclsid);

			#endregion


			//--------------------------------------------------


			#region Public methods

			/// <summary>
			/// Gets the running object registered for the given program id.
			/// </summary>
			/// <param name="progId">The program id.</param>
			/// <returns>The running object.</returns>
			public static object GetActiveObject(string progId)
			{
				System.Guid clsid;

				CLSIDFromProgID(progId, out clsid);

				object ret;

				// Because PreserveSig is false, a failing HRESULT from this call is raised as an
				// exception rather than returned.
				GetActiveObject(ref clsid, System.IntPtr.Zero, out ret);

				return ret;
			}

			#endregion
		}

		#endregion
	}
}
