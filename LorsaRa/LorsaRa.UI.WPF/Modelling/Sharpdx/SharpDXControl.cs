// Part of the renderer stand-in: the control a render window draws on. It keeps the size, the
// readiness and the drawing cycle (before rendering, the viewers, after rendering) that the
// program listens to, and fills itself with its background colour; the scene is drawn by the
// stand-in device, which draws nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using LorsaRa.Common.Colors;
using LorsaRa.Math.LinearAlgebra;
using LorsaRa.Modelling.Scene;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;

namespace LorsaRa.Modelling.Sharpdx
{
	/// <summary>
	/// The surface of a render window, drawn with the shared Direct3D 9 device.
	/// </summary>
	public class SharpDXControl : FrameworkElement, IRenderWindowHost
	{
		readonly Dictionary<object, Action<SharpDXControl>> _sceneViewers = new Dictionary<object, Action<SharpDXControl>>();
		readonly bool _ownsContainers;
		IColor _backgroundColor = LorsaRa.Common.Colors.Colors.White;
		bool _needsRedraw;
		bool _renderScheduled;
		Size2 _size = Size2.Zero;
		bool _isReady;
		Surface _renderSurface;

		/// <summary>
		/// A control with a Direct3D and a device of its own.
		/// </summary>
		public SharpDXControl()
			: this(new Direct3DContainer(false), new DeviceContainer(false, true, MultisampleMode.NoMultisampling))
		{
			_ownsContainers = true;
		}

		public SharpDXControl(Direct3DContainer direct3DContainer, DeviceContainer deviceContainer)
		{
			Direct3DContainer = direct3DContainer;
			DeviceContainer = deviceContainer;
			Focusable = true;
			Loaded += OnLoaded;
			Unloaded += OnUnloaded;
			SizeChanged += OnSizeChanged;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler BeforeRendering;

		public event EventHandler AfterRendering;

		/// <summary>
		/// Raised when a drawing of the scene is finished.
		/// </summary>
		public event EventHandler RenderingDone;

		public Direct3DContainer Direct3DContainer { get; }

		public DeviceContainer DeviceContainer { get; }

		public Device Device => DeviceContainer?.Device;

		public IColor BackgroundColor
		{
			get => _backgroundColor;
			set
			{
				_backgroundColor = value ?? LorsaRa.Common.Colors.Colors.White;
				InvalidateVisual();
				NeedsRedraw = true;
			}
		}

		/// <summary>
		/// False draws without a depth buffer of its own.
		/// </summary>
		public bool InitializeDepthSurface { get; set; } = true;

		/// <summary>
		/// False draws at once when asked to (reports wait for the picture).
		/// </summary>
		public bool CanBeAsync { get; set; } = true;

		/// <summary>
		/// The resolution the control draws at, in dots per inch; 0 draws at the resolution of the screen.
		/// </summary>
		public double DPI { get; set; }

		/// <summary>
		/// True when the viewers draw the depth into a second render target too.
		/// </summary>
		public bool UseMultipleRenderTargets => false;

		/// <summary>
		/// The surface drawn on, of the size of the control.
		/// </summary>
		public Surface RenderSurface
		{
			get
			{
				int width = System.Math.Max(1, (int)_size.Width), height = System.Math.Max(1, (int)_size.Height);
				if (_renderSurface == null || _renderSurface.Width != width || _renderSurface.Height != height)
				{
					_renderSurface?.Dispose();
					_renderSurface = Surface.CreateRenderTarget(Device, width, height, Format.A8R8G8B8, MultisampleType.None, 0, true);
				}
				return _renderSurface;
			}
		}

		public bool IsReady => _isReady;

		public Size2 Size => _size;

		public bool HasSize => _size.HasArea;

		public double AspectRatio => _size.Width > 0 && _size.Height > 0 ? _size.Width / _size.Height : 1.0;

		public bool NeedsRedraw
		{
			get => _needsRedraw;
			set
			{
				_needsRedraw = value;
				if (value)
				{
					ScheduleRender();
				}
			}
		}

		internal void AddSceneViewer<V>(Direct3D9.Viewers.SceneViewer<V> sceneViewer)
			where V : struct
		{
			_sceneViewers[sceneViewer] = c => sceneViewer.Render(c);
			NeedsRedraw = true;
		}

		internal void RemoveSceneViewer<V>(Direct3D9.Viewers.SceneViewer<V> sceneViewer)
			where V : struct
		{
			_sceneViewers.Remove(sceneViewer);
			NeedsRedraw = true;
		}

		void ScheduleRender()
		{
			if (!CanBeAsync && _isReady)
			{
				Render();
				return;
			}
			if (_renderScheduled)
			{
				return;
			}
			_renderScheduled = true;
			Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
			{
				_renderScheduled = false;
				if (_needsRedraw)
				{
					Render();
				}
			}));
		}

		/// <summary>
		/// One drawing of the scene: the listeners before, the viewers of the scene and of the
		/// overlay, the listeners after.
		/// </summary>
		void Render()
		{
			if (!_isReady || Device == null)
			{
				return;
			}
			_needsRedraw = false;
			BeforeRendering?.Invoke(this, EventArgs.Empty);
			var color = BackgroundColor.ToSharpDXColor();
			Device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, new RawColorBGRA((byte)(color.B * 255), (byte)(color.G * 255), (byte)(color.R * 255), 255), 1f, 0);
			Device.BeginScene();
			foreach (var render in _sceneViewers.Values.ToArray())
			{
				render(this);
			}
			Device.EndScene();
			Device.Present();
			AfterRendering?.Invoke(this, EventArgs.Empty);
			RenderingDone?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			var c = ColorHelper.ToScRGB(BackgroundColor).ColorSRGB;
			var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
			drawingContext.DrawRectangle(brush, null, new Rect(0, 0, ActualWidth, ActualHeight));
		}

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (DeviceContainer != null && DeviceContainer.Device == null)
			{
				DeviceContainer.Initialize(Direct3DContainer);
			}
			UpdateState();
		}

		void OnUnloaded(object sender, RoutedEventArgs e)
		{
			UpdateState();
		}

		void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateState();
		}

		void UpdateState()
		{
			double scale = DPI > 0 ? DPI / 96.0 : 1.0;
			var size = new Size2(ActualWidth * scale, ActualHeight * scale);
			if (!size.Equals(_size))
			{
				_size = size;
				OnPropertyChanged(nameof(Size));
			}
			bool isReady = IsLoaded && size.Width > 0 && size.Height > 0;
			if (isReady != _isReady)
			{
				_isReady = isReady;
				OnPropertyChanged(nameof(IsReady));
			}
			if (_isReady)
			{
				NeedsRedraw = true;
			}
		}

		void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Frees the surface and, for a control with devices of its own, the devices.
		/// </summary>
		public void Dispose()
		{
			_renderSurface?.Dispose();
			_renderSurface = null;
			if (_ownsContainers)
			{
				DeviceContainer?.Dispose();
				Direct3DContainer?.Dispose();
			}
		}
	}
}
