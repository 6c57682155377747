// Part of the renderer stand-in: the Direct3D 9 objects shared by the render windows. They are
// made on the stand-in Direct3D, which has no graphics adapter and draws nothing.
using System;
using System.Collections.Generic;
using LorsaRa.Common.XML;
using SharpDX.Direct3D9;

namespace LorsaRa.Modelling.Sharpdx
{
	/// <summary>
	/// A way of multisampling (antialiasing) the render windows: the number of samples and their
	/// quality level.
	/// </summary>
	public class MultisampleMode : IEquatable<MultisampleMode>, ISerializable
	{
		public static readonly MultisampleMode NoMultisampling = new MultisampleMode(MultisampleType.None, 0);

		public MultisampleMode(MultisampleType type, int quality)
		{
			Type = type;
			Quality = quality;
		}

		public MultisampleType Type { get; }

		public int Quality { get; }

		public bool Equals(MultisampleMode other) => other != null && other.Type == Type && other.Quality == Quality;

		public override bool Equals(object obj) => Equals(obj as MultisampleMode);

		public override int GetHashCode() => HashCode.Combine(Type, Quality);

		public override string ToString()
		{
			return Type == MultisampleType.None ? "-" : $"{(int)Type}x ({Quality})";
		}

		public void Serialize(ISerializationData data)
		{
			data.AddValueType(Type, nameof(Type));
			data.AddValueType(Quality, nameof(Quality));
		}

		public class Activator : IObjectActivator
		{
			public bool CanFillProperties => false;

			public object CreateObject(IDeserializationData data)
			{
				return new MultisampleMode(data.GetPropertyValue(nameof(Type), MultisampleType.None), data.GetPropertyValue(nameof(Quality), 0));
			}

			public void FillProperties(IDeserializationData data, object item)
			{
			}
		}
	}

	/// <summary>
	/// The Direct3D object the devices are made on.
	/// </summary>
	public class Direct3DContainer : IDisposable
	{
		/// <param name="useDirect3DEx">True for the extended Direct3D of newer systems.</param>
		public Direct3DContainer(bool useDirect3DEx)
		{
			Direct3D = useDirect3DEx ? new Direct3DEx() : new Direct3D();
		}

		public Direct3D Direct3D { get; private set; }

		public void Dispose()
		{
			Direct3D?.Dispose();
			Direct3D = null;
		}
	}

	/// <summary>
	/// The device shared by the render windows, made with the multisampling chosen.
	/// </summary>
	public class DeviceContainer : IDisposable
	{
		PresentParameters _presentParameters;

		/// <param name="useDeviceEx">True for the extended device of newer systems.</param>
		/// <param name="multithreaded">True when the device is used from several threads.</param>
		public DeviceContainer(bool useDeviceEx, bool multithreaded, MultisampleMode multisampleMode)
		{
			UseDeviceEx = useDeviceEx;
			Multithreaded = multithreaded;
			_presentParameters = new PresentParameters(1, 1)
			{
				Windowed = true,
				SwapEffect = SwapEffect.Discard,
				EnableAutoDepthStencil = true,
				AutoDepthStencilFormat = Format.D24S8,
				PresentationInterval = PresentInterval.Immediate,
			};
			SetMultisampleMode(multisampleMode ?? MultisampleMode.NoMultisampling);
		}

		/// <summary>
		/// Raised after each attempt to make the device; <see cref="Device"/> is null when it failed.
		/// </summary>
		public event EventHandler DeviceInitialized;

		public bool UseDeviceEx { get; }

		public bool Multithreaded { get; }

		public Device Device { get; private set; }

		public PresentParameters PresentParameters => _presentParameters;

		/// <summary>
		/// The multisampling modes the adapter can draw with, as found by
		/// <see cref="UpdateUsableMultiSampleModes"/>.
		/// </summary>
		public MultisampleMode[] SupportedMultisampleModes { get; private set; } = new MultisampleMode[0];

		public void SetMultisampleMode(MultisampleMode multisampleMode)
		{
			_presentParameters.MultiSampleType = multisampleMode.Type;
			_presentParameters.MultiSampleQuality = multisampleMode.Quality;
		}

		/// <summary>
		/// Makes the device on the default adapter and raises <see cref="DeviceInitialized"/>.
		/// </summary>
		public void Initialize(Direct3DContainer direct3DContainer)
		{
			if (Device == null && direct3DContainer?.Direct3D != null)
			{
				var flags = CreateFlags.HardwareVertexProcessing | (Multithreaded ? CreateFlags.Multithreaded : CreateFlags.None);
				Device = UseDeviceEx && direct3DContainer.Direct3D is Direct3DEx direct3DEx
					? new DeviceEx(direct3DEx, 0, DeviceType.Hardware, IntPtr.Zero, flags, _presentParameters)
					: new Device(direct3DContainer.Direct3D, 0, DeviceType.Hardware, IntPtr.Zero, flags, _presentParameters);
			}
			DeviceInitialized?.Invoke(this, EventArgs.Empty);
		}

		public void ReleaseDevice()
		{
			Device?.Dispose();
			Device = null;
		}

		/// <summary>
		/// Finds the multisampling modes the adapters can draw with; the stand-in Direct3D has no
		/// adapter, so there are none.
		/// </summary>
		public void UpdateUsableMultiSampleModes(Direct3DContainer direct3DContainer)
		{
			var modes = new List<MultisampleMode>();
			if (direct3DContainer?.Direct3D != null && direct3DContainer.Direct3D.AdapterCount > 0)
			{
				modes.Add(MultisampleMode.NoMultisampling);
			}
			SupportedMultisampleModes = modes.ToArray();
		}

		public void Dispose()
		{
			ReleaseDevice();
		}
	}
}
