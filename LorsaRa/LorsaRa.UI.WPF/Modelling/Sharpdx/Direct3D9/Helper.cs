// Part of the renderer stand-in: the shader files and effect parameters of the Direct3D 9
// viewers. The effects are loaded by the stand-in device, which compiles and draws nothing.
using System;
using System.IO;
using SharpDX.Direct3D9;

namespace LorsaRa.Modelling.Sharpdx.Direct3D9
{
	public static class Helper
	{
		public static readonly EffectHandle WorldHandle = new EffectHandle("g_World");

		public static readonly EffectHandle ViewHandle = new EffectHandle("g_View");

		public static readonly EffectHandle ViewProjectionHandle = new EffectHandle("g_ViewProjection");

		public static readonly EffectHandle ColorHandle = new EffectHandle("g_Color");

		public static readonly EffectHandle ViewScaleHandle = new EffectHandle("g_ViewScale");

		/// <summary>
		/// The file of the shader <paramref name="name"/> (such as "D3D9\\Color_NoLighting") in the
		/// Shaders folder beside the program, or in the folder the application set for the effects.
		/// </summary>
		public static string GetShaderPath(string name)
		{
			Uri baseUri = StaticBaseAndDefaultUriContainer<Effect>.StaticBaseUri;
			string folder = baseUri != null && baseUri.IsFile ? baseUri.LocalPath : Path.Combine(AppContext.BaseDirectory, "Shaders");
			return Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar) + ".fx");
		}
	}
}
