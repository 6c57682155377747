// Stand-in for SharpDX.Direct3D9 (the Direct3D 9 graphics device): nothing is drawn. Direct3D and
// Direct3DEx are the entry objects; here there is no graphics adapter, so Adapters is empty.
using System;
using System.Collections.Generic;

namespace SharpDX.Direct3D9
{
	public class Direct3D : ComObject
	{
		public Direct3D()
		{
		}

		public IReadOnlyList<AdapterInformation> Adapters { get; } = new AdapterInformation[0];

		public int AdapterCount => Adapters.Count;
	}

	public class Direct3DEx : Direct3D
	{
	}

	public class AdapterInformation
	{
		public AdapterInformation(int adapter, AdapterDetails details)
		{
			Adapter = adapter;
			Details = details;
		}

		public int Adapter { get; private set; }

		public AdapterDetails Details { get; private set; }
	}

	public class AdapterDetails
	{
		public string Description { get; set; }

		public string DeviceName { get; set; }

		public Version DriverVersion { get; set; }
	}
}
