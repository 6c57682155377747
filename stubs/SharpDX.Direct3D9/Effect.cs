// Stand-in for SharpDX.Direct3D9 (the Direct3D 9 graphics device): effects (shader programs) and
// their parameter handles. Nothing is compiled or drawn; parameter values are taken and dropped.
using System.IO;

namespace SharpDX.Direct3D9
{
	public class EffectHandle
	{
		public EffectHandle(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public static implicit operator EffectHandle(string name)
		{
			return new EffectHandle(name);
		}
	}

	public class BaseEffect : ComObject
	{
		public void SetValue<T>(EffectHandle parameter, T value) where T : struct
		{
		}

		public void SetValue<T>(EffectHandle parameter, T[] values) where T : struct
		{
		}

		public void SetTexture(EffectHandle parameter, BaseTexture texture)
		{
		}

		public EffectHandle GetParameter(EffectHandle parent, string name)
		{
			return new EffectHandle(name);
		}

		public EffectHandle GetTechnique(string name)
		{
			return new EffectHandle(name);
		}
	}

	public class Effect : BaseEffect
	{
		private Effect(Device device)
		{
			Device = device;
		}

		public Device Device { get; private set; }

		public EffectHandle Technique { get; set; }

		public static Effect FromFile(Device device, string fileName, ShaderFlags flags)
		{
			return new Effect(device);
		}

		public static Effect FromString(Device device, string sourceData, ShaderFlags flags)
		{
			return new Effect(device);
		}

		public static Effect FromStream(Device device, Stream stream, ShaderFlags flags)
		{
			return new Effect(device);
		}

		/// <summary>Starts the technique and returns its number of passes: none here.</summary>
		public int Begin()
		{
			return 0;
		}

		public void BeginPass(int pass)
		{
		}

		public void EndPass()
		{
		}

		public void End()
		{
		}

		public void CommitChanges()
		{
		}

		public void OnLostDevice()
		{
		}

		public void OnResetDevice()
		{
		}
	}
}
