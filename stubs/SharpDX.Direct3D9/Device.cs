// Stand-in for SharpDX.Direct3D9 (the Direct3D 9 graphics device): nothing is drawn. The device
// keeps the render states and the viewport it is given, so that what a caller sets it reads back;
// drawing calls do nothing.
using System;
using System.Collections.Generic;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
	public struct PresentParameters
	{
		public int BackBufferWidth;
		public int BackBufferHeight;
		public Format BackBufferFormat;
		public int BackBufferCount;
		public MultisampleType MultiSampleType;
		public int MultiSampleQuality;
		public SwapEffect SwapEffect;
		public IntPtr DeviceWindowHandle;
		public RawBool Windowed;
		public RawBool EnableAutoDepthStencil;
		public Format AutoDepthStencilFormat;
		public PresentInterval PresentationInterval;

		public PresentParameters(int backBufferWidth, int backBufferHeight) : this()
		{
			BackBufferWidth = backBufferWidth;
			BackBufferHeight = backBufferHeight;
			BackBufferCount = 1;
			SwapEffect = SwapEffect.Discard;
			Windowed = true;
		}
	}

	public class Device : ComObject
	{
		private readonly Dictionary<RenderState, int> _renderStates = new Dictionary<RenderState, int>();

		public Device(Direct3D direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentationParameters)
		{
			Direct3D = direct3D;
			if (presentationParameters != null && presentationParameters.Length > 0)
				Viewport = new RawViewport { Width = presentationParameters[0].BackBufferWidth, Height = presentationParameters[0].BackBufferHeight, MaxDepth = 1 };
		}

		public Direct3D Direct3D { get; private set; }

		public RawViewport Viewport { get; set; }

		/// <summary>No graphics adapter here: no texture memory.</summary>
		public int AvailableTextureMemory => 0;

		public VertexDeclaration VertexDeclaration { get; set; }

		public IndexBuffer Indices { get; set; }

		public void SetRenderState<T>(RenderState state, T value) where T : struct, IConvertible
		{
			_renderStates[state] = Convert.ToInt32(value);
		}

		public void SetRenderState(RenderState state, int value)
		{
			_renderStates[state] = value;
		}

		public void SetRenderState(RenderState state, bool value)
		{
			_renderStates[state] = value ? 1 : 0;
		}

		/// <summary>
		/// In both getters, a state never set reads as 0, whereas Direct3D 9 reports its default,
		/// such as counterclockwise culling.
		/// </summary>
		public T GetRenderState<T>(RenderState state) where T : struct, IConvertible
		{
			_renderStates.TryGetValue(state, out int value);
			return typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T));
		}

		public int GetRenderState(RenderState state)
		{
			_renderStates.TryGetValue(state, out int value);
			return value;
		}

		public void Clear(ClearFlags clearFlags, RawColorBGRA color, float zdepth, int stencil)
		{
		}

		public void BeginScene()
		{
		}

		public void EndScene()
		{
		}

		public void Present()
		{
		}

		public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes, int stride)
		{
		}

		public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
		{
		}

		public void DrawIndexedPrimitive(PrimitiveType primitiveType, int baseVertexIndex, int minimumVertexIndex, int numberVertices, int startIndex, int primitiveCount)
		{
		}

		/// <summary>
		/// Gives a new surface sized from the viewport on each call, and SetRenderTarget ignores
		/// its argument; Direct3D 9 returns the target currently set.
		/// </summary>
		public Surface GetRenderTarget(int renderTargetIndex)
		{
			return new Surface((int)Viewport.Width, (int)Viewport.Height, Format.A8R8G8B8);
		}

		public void SetRenderTarget(int renderTargetIndex, Surface renderTarget)
		{
		}

		/// <summary>
		/// Ignores the new parameters, so the viewport keeps its old size; Direct3D 9 sizes it to
		/// the new back buffer.
		/// </summary>
		public void Reset(params PresentParameters[] presentationParameters)
		{
		}
	}

	public class DeviceEx : Device
	{
		public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags, params PresentParameters[] presentationParameters)
			: base(direct3D, adapter, deviceType, controlHandle, createFlags, presentationParameters)
		{
		}
	}
}
