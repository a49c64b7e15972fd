using RalvaNo.Core.Models;
using RalvaNo.Media.Video;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D.ShaderResourceViewDimension;

namespace RalvaNo.Media.Gpu;

/// <summary>a picture on the GPU: the planar decoder output, the block compressed planes of a
/// HAP picture or a BGRA target, with one shader resource view per plane</summary>
public sealed class GpuFrame : IDisposable
{
	/// <summary>the textures behind the views, one planar video texture or one per HAP plane</summary>
	private readonly ID3D11Texture2D[] _textures;
	// the target wrapper views the target texture itself and must not release it
	private readonly bool _ownsViews = true;

	private GpuFrame(GpuDevice device, GpuFrameKind kind, ID3D11Texture2D[] textures,
		ID3D11ShaderResourceView[] views, int width, int height, int textureWidth,
		int textureHeight, bool ownsViews = true)
	{
		_ownsViews = ownsViews;
		Device = device;
		Kind = kind;
		_textures = textures;
		Views = views;
		Width = width;
		Height = height;
		TextureWidth = textureWidth;
		TextureHeight = textureHeight;
	}
	public GpuDevice Device { get; }
	public GpuFrameKind Kind { get; }
	internal ID3D11ShaderResourceView[] Views { get; }
	public int Width { get; }
	public int Height { get; }
	public int TextureWidth { get; }
	public int TextureHeight { get; }
	/// <summary>
	/// Only HAP layouts with an alpha plane report alpha; YUV and BGRA frames draw opaque.
	/// </summary>
	public bool HasAlpha => Kind is GpuFrameKind.HapRgba or GpuFrameKind.HapQAlpha;
	public YuvColor Color { get; internal set; }
	public bool IsYuv => Kind is GpuFrameKind.Yuv8 or GpuFrameKind.Yuv10;

	/// <summary>one planar NV12/P010 texture with a luma and a chroma view, so the decoder
	/// output copies in with a single subresource copy</summary>
	internal static GpuFrame ForVideo(GpuDevice device, bool tenBit, int width, int height)
	{
		// NV12 and P010 need even dimensions for the half size chroma plane, so odd sizes round
		// up, 1919 becoming 1920.
		var textureWidth = (width + 1) / 2 * 2;
		var textureHeight = (height + 1) / 2 * 2;
		var texture = device.Device.CreateTexture2D(
			tenBit ? Format.P010 : Format.NV12, (uint)textureWidth, (uint)textureHeight, 1, 1, null,
			BindFlags.ShaderResource, ResourceOptionFlags.None, ResourceUsage.Default);
		// The luma view reads plane 0 of the planar texture and the chroma view reads the two
		// channel plane, both from the one texture.
		var yView = device.Device.CreateShaderResourceView(texture,
			new(texture, Texture2D, tenBit ? Format.R16_UNorm : Format.R8_UNorm, 0, 1, 0, 1));
		var uvView = device.Device.CreateShaderResourceView(texture,
			new(texture, Texture2D, tenBit ? Format.R16G16_UNorm : Format.R8G8_UNorm, 0, 1, 0, 1));
		return new GpuFrame(device, tenBit ? GpuFrameKind.Yuv10 : GpuFrameKind.Yuv8,
			new[] { texture }, new[] { yView, uvView }, width, height, textureWidth, textureHeight);
	}

	/// <summary>true when this frame can take the next decode directly</summary>
	internal bool FitsVideo(GpuDevice device, bool tenBit, int width, int height)
		=> ReferenceEquals(Device, device) && Kind == (tenBit ? GpuFrameKind.Yuv10 : GpuFrameKind.Yuv8)
			&& Width == width && Height == height;

	/// <summary>copies one array slice of the decoder texture into this frame, the native
	/// texture is wrapped without keeping a reference so the decoder keeps sole ownership</summary>
	internal void CopyDecoded(nint decoderTexture, int arrayIndex)
	{
		var source = new ID3D11Texture2D(decoderTexture);
		try
		{
			// The copy box covers the even padded size, so the decoder texture must be at least
			// that large.
			Device.Context.CopySubresourceRegion(_textures[0], 0, 0, 0, 0, source, (uint)arrayIndex,
				new Box(0, 0, 0, TextureWidth, TextureHeight, 1));
		}
		finally
		{
			// Clearing the pointer before the wrapper is dropped keeps it from releasing the
			// decoder's texture.
			source.NativePointer = 0;
		}
	}

	/// <summary>wraps a target view as a drawable frame without owning it</summary>
	internal static GpuFrame ForTarget(GpuDevice device, ID3D11ShaderResourceView view, int width,
		int height)
		=> new(device, GpuFrameKind.Bgra, [], [view], width, height, width, height, ownsViews: false);

	/// <summary>a BGRA texture with its shader resource view</summary>
	internal static GpuFrame ForScreen(GpuDevice device, int width, int height)
	{
		var texture = device.Device.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)width, (uint)height, 1,
			1, null, BindFlags.ShaderResource, ResourceOptionFlags.None,
			ResourceUsage.Default);
		var view = device.Device.CreateShaderResourceView(texture);
		return new(device, GpuFrameKind.Bgra, [texture], [view], width, height, width, height);
	}

	/// <summary>copies the Width x Height region of the source at x, y into this texture</summary>
	internal void CopyRegion(ID3D11Texture2D source, int x, int y)
		=> Device.Context.CopySubresourceRegion(_textures[0], 0, 0, 0, 0, source, 0,
			new Box(x, y, 0, x + Width, y + Height, 1));

	/// <summary>the frame kind of a HAP picture by its texture formats, null for an unsupported
	/// layout</summary>
	public static GpuFrameKind? HapKind(IReadOnlyList<HapFormat>? formats)
		=> formats is [HapFormat.Bc1]
			? GpuFrameKind.HapRgb
			: formats is [HapFormat.Bc7] or [HapFormat.Bc3]
				? GpuFrameKind.HapRgba
				: formats is [HapFormat.YCoCg]
					? GpuFrameKind.HapQ
					: formats is [HapFormat.YCoCg, HapFormat.Bc4]
						? GpuFrameKind.HapQAlpha
						: null;

	/// <summary>block compressed textures per HAP plane so the shaders sample the blocks
	/// directly, null for an unsupported layout</summary>
	internal static GpuFrame? ForHap(GpuDevice device, IReadOnlyList<HapFormat>? formats, int width,
		int height)
	{
		if (HapKind(formats) is not { } kind)
			return null;
		// the block grid pads to whole 4x4 blocks
		var textureWidth = (width + 3) / 4 * 4;
		var textureHeight = (height + 3) / 4 * 4;
		// HapKind returned a value, so formats is non-null here.
		var textures = new ID3D11Texture2D[formats!.Count];
		var views = new ID3D11ShaderResourceView[formats.Count];
		for (int plane = 0; plane < formats.Count; plane++)
		{
			// Anything not listed, YCoCg and Bc3, lands on BC3.
			var format = formats[plane] switch
			{
				HapFormat.Bc1 => Format.BC1_UNorm,
				HapFormat.Bc4 => Format.BC4_UNorm,
				HapFormat.Bc7 => Format.BC7_UNorm,
				_ => Format.BC3_UNorm
			};
			textures[plane] = device.Device.CreateTexture2D(format, (uint)textureWidth,
				(uint)textureHeight, 1, 1, null, BindFlags.ShaderResource);
			views[plane] = device.Device.CreateShaderResourceView(textures[plane]);
		}
		return new(device, kind, textures, views, width, height, textureWidth, textureHeight);
	}

	/// <summary>true when this frame can take the next HAP picture directly</summary>
	internal bool Fits(GpuDevice device, GpuFrameKind kind, int width, int height)
		=> ReferenceEquals(Device, device) && Kind == kind && Width == width && Height == height;

	/// <summary>uploads the block data of one plane, the row pitch is one row of 4x4 blocks</summary>
	internal unsafe void Upload(int index, ReadOnlySpan<byte> blocks, HapFormat format)
	{
		fixed (byte* source = blocks)
			Device.Context.UpdateSubresource(_textures[index], 0, null, (nint)source,
				(uint)(Width + 3) / 4 * (uint)RalvaNo.Core.Models.HapFormats.BlockBytes(format), 0);
	}

	public void Dispose()
	{
		// Wrapped target views belong to the target and stay alive.
		if (!_ownsViews)
			return;
		// frames are released from several threads against the shared device
		lock (Device.Sync)
		{
			foreach (var view in Views)
				view.Dispose();
			foreach (var texture in _textures)
				texture.Dispose();
		}
	}
}
