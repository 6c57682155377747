// Stand-in for the DWG reader and writer of the WW CAD library (WW.Cad.IO). The DWG format is
// not read or written here: both refuse with a NotSupportedException that says to use DXF.
using System;
using WW.Cad.Model;

namespace WW.Cad.IO
{
	public class DwgReader
	{
		public DwgReader(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }

		public DxfModel Read()
		{
			throw new NotSupportedException($"DWG drawings cannot be read here ({Path}); save the drawing as DXF and open that.");
		}
	}

	public static class DwgWriter
	{
		public static void Write(string path, DxfModel model)
		{
			throw new NotSupportedException($"DWG drawings cannot be written here ({path}); save the drawing as DXF.");
		}
	}
}
