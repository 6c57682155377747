// Stand-in for SharpDX.Direct3D9 (the Direct3D 9 graphics device): vertex layouts, vertex and
// index buffers, surfaces and textures. Buffers lock to memory of their size, so that filling them
// works; nothing reaches a graphics card, and a surface cannot be saved as an image.
using System;

namespace SharpDX.Direct3D9
{
	public struct VertexElement
	{
		public short Stream;
		public short Offset;
		public DeclarationType Type;
		public DeclarationMethod Method;
		public DeclarationUsage Usage;
		public byte UsageIndex;

		public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
		{
			Stream = stream;
			Offset = offset;
			Type = type;
			Method = method;
			Usage = usage;
			UsageIndex = usageIndex;
		}

		/// <summary>The element that ends a declaration.</summary>
		public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
	}

	public class VertexDeclaration : ComObject
	{
		public VertexDeclaration(Device device, VertexElement[] elements)
		{
			Elements = elements;
		}

		public VertexElement[] Elements { get; private set; }
	}

	public abstract class Resource : ComObject
	{
	}

	/// <summary>A buffer whose Lock gives a stream over memory of its size.</summary>
	public abstract class LockableBuffer : Resource
	{
		private DataStream _data;

		protected LockableBuffer(int sizeInBytes)
		{
			SizeInBytes = sizeInBytes;
		}

		public int SizeInBytes { get; private set; }

		public DataStream Lock(int offsetToLock, int sizeToLock, LockFlags lockFlags)
		{
			_data?.Dispose();
			// Unlike Direct3D 9, whose lock maps the buffer's own contents, each Lock here gives
			// fresh blank memory that Unlock discards, so earlier writes cannot be read back; a
			// size of 0 covers the buffer from the offset, at least one byte.
			_data = new DataStream(Math.Max(1, sizeToLock > 0 ? sizeToLock : SizeInBytes - offsetToLock), true, true);
			return _data;
		}

		public void Unlock()
		{
			_data?.Dispose();
			_data = null;
		}
	}

	public class VertexBuffer : LockableBuffer
	{
		public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool) : base(sizeInBytes)
		{
		}
	}

	public class IndexBuffer : LockableBuffer
	{
		public IndexBuffer(Device device, int sizeInBytes, Usage usage, Pool pool, bool sixteenBit) : base(sizeInBytes)
		{
		}
	}

	public class Surface : Resource
	{
		internal Surface(int width, int height, Format format)
		{
			Width = width;
			Height = height;
			Format = format;
		}

		public int Width { get; private set; }

		public int Height { get; private set; }

		public Format Format { get; private set; }

		public static Surface CreateRenderTarget(Device device, int width, int height, Format format, MultisampleType multisampleType, int multisampleQuality, bool lockable)
		{
			return new Surface(width, height, format);
		}

		public static Surface CreateOffscreenPlain(Device device, int width, int height, Format format, Pool pool)
		{
			return new Surface(width, height, format);
		}

		/// <summary>There is no image: nothing was drawn.</summary>
		public static void ToFile(Surface surface, string fileName, ImageFileFormat format)
		{
			throw new NotSupportedException("No graphics device here: there is no rendered image to save.");
		}
	}

	public abstract class BaseTexture : Resource
	{
	}

	public class Texture : BaseTexture
	{
		public Texture(Device device, int width, int height, int levelCount, Usage usage, Format format, Pool pool)
		{
			Width = width;
			Height = height;
			Format = format;
		}

		public int Width { get; private set; }

		public int Height { get; private set; }

		public Format Format { get; private set; }

		public Surface GetSurfaceLevel(int level)
		{
			// Each call makes a new surface, where SharpDX gives the texture's own level.
			return new Surface(Math.Max(1, Width >> level), Math.Max(1, Height >> level), Format);
		}
	}
}
