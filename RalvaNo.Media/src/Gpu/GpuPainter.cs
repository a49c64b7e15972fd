using System.Numerics;
using RalvaNo.Core.Models;

namespace RalvaNo.Media.Gpu;

internal static class GpuPainter
{
/// <summary>sets shared pipeline state once per target and composites premultiplied</summary>
public static void Begin(GpuDevice gpu, int width, int height)
{
	var context = gpu.Context;
	// No input layout, the quad shader builds the four strip vertices itself.
	context.IASetInputLayout(null);
	context.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleStrip);
	context.VSSetShader(gpu.Shaders.Quad);
	context.VSSetConstantBuffer(0, gpu.Uniforms);
	context.PSSetConstantBuffer(0, gpu.Uniforms);
	context.RSSetState(gpu.NoCull);
	context.RSSetViewport(0, 0, width, height);
	context.OMSetBlendState(gpu.PremultipliedBlend);
}

/// <summary>element pixel rect to clip space</summary>
public static Vector4 PixelRect(double x0, double y0, double x1, double y1, int width, int height)
	=> new((float)(x0 / width * 2 - 1), (float)(1 - y0 / height * 2),
		(float)(x1 / width * 2 - 1), (float)(1 - y1 / height * 2));

/// <summary>draws the crop rect of a source texture onto the dest rect, sampling is clamped
/// to the crop</summary>
public static void DrawPicture(GpuDevice gpu, SlotTexture tex, int cropX, int cropY, int cropW,
	int cropH, int outX, int outY, int outW, int outH, int targetW, int targetH, float opacity,
	CompositeLayer? key, int orient = 0, bool lumaKey = false)
{
	var texW = tex.TextureWidth;
	var texH = tex.TextureHeight;
	var u = new LayerUniforms
	{
		Dst = PixelRect(outX, outY, outX + outW, outY + outH, targetW, targetH),
		Uv = new((float)cropX / texW, (float)cropY / texH, (float)(cropX + cropW) / texW,
			(float)(cropY + cropH) / texH),
		Clamp = new((cropX + 0.5f) / texW, (cropY + 0.5f) / texH,
			(cropX + cropW - 0.5f) / texW, (cropY + cropH - 0.5f) / texH),
		Opacity = opacity,
		HasAlpha = tex.HasAlpha ? 1 : 0,
		ColorMatrix = tex.Color.Matrix,
		FullRange = tex.Color.FullRange ? 1 : 0,
		Taps = Vector2.One,
		Orient = orient & 7,
		LumaKey = lumaKey ? 1 : 0
	};
	// quarter turned sources swap the output axes; the tap count grows with the undersample
	// ratio and is capped at 6
	var highOrient = (orient & 1) == 1;
	// For odd orientations the source width lands on the output height, so the ratio compares the
	// crop against the swapped axes.
	var axisW = highOrient ? outH : outW;
	var axisH = highOrient ? outW : outH;
	var undersampleX = (double)cropW / axisW;
	var undersampleY = (double)cropH / axisH;
	if (undersampleX > 1.25 || undersampleY > 1.25)
	{
		// Taps round the undersample ratio up so each tap covers at most one source texel, e.g. a
		// 1920 wide crop drawn 480 wide gives a ratio of 4, 4 taps and a step of one texel.
		var tapsX = undersampleX > 1.25 ? Math.Min(6, (int)Math.Ceiling(undersampleX)) : 1;
		var tapsY = undersampleY > 1.25 ? Math.Min(6, (int)Math.Ceiling(undersampleY)) : 1;
		u.Taps = new(tapsX, tapsY);
		// The step is in normalized texture units, the ratio split across the taps and divided by
		// the texture size.
		u.TapStep = new((float)(undersampleX / tapsX / texW), (float)(undersampleY / tapsY / texH));
	}
	if (key != null)
		ConfigureKey(ref u, key);
	var context = gpu.Context;
	switch (tex.Kind)
	{
		case SlotKind.I420:
		case SlotKind.Nv12:
		case SlotKind.Packed:
			u.Kind = tex.Kind == SlotKind.I420 ? 1 : tex.Kind == SlotKind.Nv12 ? 2 : 3;
			context.PSSetShader(gpu.Shaders.LayerYuv);
			break;
		case SlotKind.Gpu:
			u.Kind = (int)tex.GpuKind;
			context.PSSetShader(gpu.Shaders.LayerHap);
			break;
		default:
			context.PSSetShader(gpu.Shaders.LayerBgra);
			break;
	}
	for (uint i = 0; i < 3; i++)
		context.PSSetShaderResource(i, tex.Views[i]);
	context.PSSetSampler(0,
		cropW == axisW && cropH == axisH ? gpu.Point : gpu.Linear);
	gpu.SetUniforms(u);
	context.Draw(4, 0);
}

/// <summary>premultiplied rect fill, intersected with the target</summary>
public static void FillRect(GpuDevice gpu, int x0, int y0, int x1, int y1, int targetW,
	int targetH, Vector4 premultiplied)
{
	x0 = Math.Max(0, x0);
	y0 = Math.Max(0, y0);
	x1 = Math.Min(targetW, x1);
	y1 = Math.Min(targetH, y1);
	// A rect that is empty or lies fully outside the target draws nothing.
	if (x1 <= x0 || y1 <= y0) return;
	var context = gpu.Context;
	context.PSSetShader(gpu.Shaders.Solid);
	var u = new LayerUniforms
	{
		Dst = PixelRect(x0, y0, x1, y1, targetW, targetH),
		Color = premultiplied
	};
	gpu.SetUniforms(u);
	context.Draw(4, 0);
}

/// <summary>releases the bound source views</summary>
public static void End(GpuDevice gpu)
{
	var context = gpu.Context;
	for (uint i = 0; i < 3; i++)
		context.PSSetShaderResource(i, null);
}

// chroma key of a layer: BT.601 limited range chroma of the key color, similarity and
// smoothness set the squared distance thresholds of the alpha falloff
private static void ConfigureKey(ref LayerUniforms u, CompositeLayer d)
{
	if (!HexColor.TryParse(d.ChromaColor, out _, out byte r, out byte g, out byte b))
	{
		// An unparsable key colour falls back to pure green.
		r = 0;
		g = 255;
		b = 0;
	}
	u.Keyed = 1;
	// Integer BT.601 chroma of the key colour; pure green 0,255,0 gives Cb 128 + (-18870 >> 8) =
	// 54 and Cr 128 + (-23970 >> 8) = 34.
	u.KeyCb = 128 + ((-38 * r - 74 * g + 112 * b) >> 8);
	u.KeyCr = 128 + ((112 * r - 94 * g - 18 * b) >> 8);
	var similarity = Math.Clamp(d.ChromaSimilarity, 0, 1);
	var smoothness = Math.Clamp(d.ChromaSmoothness, 0, 1);
	// Thresholds are squared so the shader can compare squared chroma distances without a root.
	u.SimSq = (float)(similarity * similarity * 255 * 255);
	u.HiSq = (float)((similarity + smoothness) * (similarity + smoothness) * 255 * 255);
	u.Sim255 = (float)(similarity * 255);
	u.Blend255 = (float)(smoothness * 255);
	u.Spill = d.ChromaSpill ? 1 : 0;
	// 1 when green is the largest channel, 0 when blue is at least red, else 2; ties favour green.
	u.Dominant = g >= r && g >= b ? 1 : b >= r ? 0 : 2;
}
}
