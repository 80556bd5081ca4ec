// Stand-in for Unity's textures (UnityEngine Texture, Texture2D, Texture2DArray, RenderTexture), written for MunGlow's host; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, DXT1 = 10, RHalf = 15, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20 }
	public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RFloat = 14, RHalf = 15, R8 = 16 }
	public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
	public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

	public class UnityException : Exception { public UnityException(string message) : base(message) { } }

	/// <summary>A texture holds its top mip level as colours, row 0 at the bottom as in Unity. Until a pixel is written
	/// every texel is <see cref="fill"/>, so big render targets cost nothing until something draws into them.</summary>
	public class Texture : Object
	{
		internal Color[] data;
		internal Color fill = Color.clear;
		internal int w, h;
		internal int precision = 8; // 8-bit, 16 (half) or 32 (float) channels: written colours are rounded to it
		public int width { get { return w; } }
		public int height { get { return h; } }
		public TextureWrapMode wrapMode { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public int anisoLevel { get; set; } = 1;

		internal Color Texel(int x, int y)
		{
			x = Wrap(x, w); y = Wrap(y, h);
			return data == null ? fill : data[y * w + x];
		}
		private int Wrap(int i, int n)
		{
			if (wrapMode == TextureWrapMode.Repeat) return ((i % n) + n) % n;
			return i < 0 ? 0 : i >= n ? n - 1 : i;
		}
		/// <summary>Bilinear sample at (u, v) in 0..1, texel centres at (i + 0.5) / size, wrapped by wrapMode.</summary>
		internal Color Sample(float u, float v)
		{
			if (w <= 0 || h <= 0) return fill;
			if (data == null) return fill;
			float x = u * w - 0.5f, y = v * h - 0.5f;
			int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
			float fx = x - x0, fy = y - y0;
			Color bottom = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), fx);
			Color top = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
			return Color.LerpUnclamped(bottom, top, fy);
		}
		internal Color Round(Color c)
		{
			if (precision == 8) return (Color)(Color32)c;
			if (precision == 16) return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
			return c;
		}
		internal void Write(int x, int y, Color c)
		{
			if (data == null) { data = new Color[w * h]; if (fill != default(Color)) Array.Fill(data, fill); }
			data[y * w + x] = Round(c);
		}
		internal void Clear(Color c) { data = null; fill = Round(c); }
		/// <summary>Resamples the source's pixels bilinearly over the whole of this texture (Graphics.Blit without a shader).</summary>
		internal void ResampleFrom(Texture source)
		{
			if (source == null || source.data == null) { Clear(source == null ? Color.clear : source.fill); return; }
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++) Write(x, y, source.Sample((x + 0.5f) / w, (y + 0.5f) / h));
		}
		protected internal override void OnObjectDestroyed() { data = null; }
		public override string ToString() { return (name.Length > 0 ? name : "unnamed") + " (" + GetType().Name + " " + w + "x" + h + ")"; }
	}

	public class Texture2D : Texture
	{
		private static Texture2D white, black;
		private readonly bool mipChain;
		public bool isReadable { get; private set; } = true;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			w = width; h = height; this.mipChain = mipChain;
			precision = BytesPerChannel(textureFormat) * 8;
		}

		/// <summary>Unity's 4x4 white and black textures.</summary>
		public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.Clear(Color.white); } return white; } }
		public static Texture2D blackTexture { get { if (black == null) { black = new Texture2D(4, 4) { name = "UnityBlack" }; black.Clear(new Color(0, 0, 0, 0)); } return black; } }

		private static int BytesPerChannel(TextureFormat f)
		{
			return f == TextureFormat.RGBAHalf || f == TextureFormat.RHalf ? 2 : f == TextureFormat.RGBAFloat || f == TextureFormat.RFloat ? 4 : 1;
		}
		private void Readable()
		{
			if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
		}

		public void SetPixels(Color[] colors)
		{
			if (colors == null || colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
			for (int i = 0; i < w * h; i++) Write(i % w, i / w, colors[i]);
		}
		public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }
		public Color[] GetPixels()
		{
			Readable();
			Color[] result = new Color[w * h];
			for (int i = 0; i < result.Length; i++) result[i] = data == null ? fill : data[i];
			return result;
		}
		public Color32[] GetPixels32()
		{
			Color[] c = GetPixels();
			Color32[] result = new Color32[c.Length];
			for (int i = 0; i < c.Length; i++) result[i] = c[i];
			return result;
		}
		public void Apply() { Apply(true, false); }
		/// <summary>
		/// Apply uploads nothing and builds no mip levels in this stub, where written pixels are
		/// read back at once; Unity's Apply copies the pixels to the GPU and, with updateMipmaps,
		/// recomputes the mip chain.
		/// </summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

		/// <summary>Fills the texture from raw DXT1 bytes (the only format MunGlow loads raw: 4x4 blocks of 8 bytes, top mip
		/// first, rows bottom to top); the data must cover every mip level the texture has, as Unity requires.</summary>
		public void LoadRawTextureData(byte[] data)
		{
			long needed = 0;
			for (int mw = w, mh = h; ; mw = Math.Max(1, mw / 2), mh = Math.Max(1, mh / 2)) {
				needed += (long)((mw + 3) / 4) * ((mh + 3) / 4) * 8;
				if (!mipChain || (mw == 1 && mh == 1)) break;
			}
			if (data == null || data.Length < needed) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
			// The bytes are decoded as DXT1 whatever format the texture was made with, and only
			// the top mip level is read; Unity reads them in the texture's own format.
			LoadBlocks(data);
		}
		private void LoadBlocks(byte[] data)
		{
			int across = (w + 3) / 4;
			Color[] palette = new Color[4];
			for (int by = 0; by < (h + 3) / 4; by++)
				for (int bx = 0; bx < across; bx++) {
					int at = (by * across + bx) * 8;
					ushort c0 = BitConverter.ToUInt16(data, at), c1 = BitConverter.ToUInt16(data, at + 2);
					palette[0] = Rgb565(c0); palette[1] = Rgb565(c1);
					palette[2] = c0 > c1 ? Color.Lerp(palette[0], palette[1], 1f / 3f) : Color.Lerp(palette[0], palette[1], 0.5f);
					palette[3] = c0 > c1 ? Color.Lerp(palette[0], palette[1], 2f / 3f) : Color.clear;
					uint bits = BitConverter.ToUInt32(data, at + 4);
					for (int i = 0; i < 16; i++) {
						int x = bx * 4 + i % 4, y = by * 4 + i / 4;
						if (x < w && y < h) Write(x, y, palette[(bits >> (2 * i)) & 3]);
					}
				}
		}
		private static Color Rgb565(ushort c) { return new Color((c >> 11) / 31f, ((c >> 5) & 63) / 63f, (c & 31) / 31f, 1f); }

		/// <summary>No image decoding in the stand-in: the texture is left as it is and false is returned.</summary>
		public bool LoadImage(byte[] data) { return false; }

		/// <summary>Copies a rectangle of the active RenderTexture (origin bottom left) to (destX, destY).</summary>
		public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture from = RenderTexture.active;
			// With no active RenderTexture this stub copies nothing, unlike Unity, which then
			// reads from the screen.
			if (from == null) return;
			int sx = (int)source.x, sy = (int)source.y;
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++) {
					int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
					if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
					Write(tx, ty, from.data == null ? from.fill : from.data[fy * from.w + fx]);
				}
		}
	}

	public class Texture2DArray : Texture
	{
		private readonly Color[][] slices;

		public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			w = width; h = height;
			precision = textureFormat == TextureFormat.RGBAHalf ? 16 : textureFormat == TextureFormat.RGBAFloat ? 32 : 8;
			slices = new Color[depth][];
		}
		public void SetPixels(Color[] colors, int arrayElement, int miplevel)
		{
			if (colors == null || colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
			// Mip levels above 0 are dropped here; Unity writes the given level.
			if (miplevel != 0) return;
			Color[] slice = slices[arrayElement] = new Color[w * h];
			for (int i = 0; i < slice.Length; i++) slice[i] = Round(colors[i]);
		}
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
	}

	public class RenderTexture : Texture
	{
		private bool created;
		public static RenderTexture active { get; set; }

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			w = width; h = height;
			precision = format == RenderTextureFormat.ARGB32 || format == RenderTextureFormat.Default || format == RenderTextureFormat.R8 ? 8
				: format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.RHalf || format == RenderTextureFormat.DefaultHDR ? 16 : 32;
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
		{
			// Each call makes a new texture; Unity hands back a pooled one when a matching one was
			// released before.
			RenderTexture t = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
			t.Create();
			return t;
		}
		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp == null) return;
			if (active == temp) active = null;
			// Destroyed here, where Unity returns the texture to its pool for reuse.
			Destroy(temp);
		}
		/// <summary>
		/// Creation always succeeds here and allocates nothing.
		/// </summary>
		public bool Create() { created = true; return true; }
		public bool IsCreated() { return created && !destroyed; }
		protected internal override void OnObjectDestroyed() { created = false; base.OnObjectDestroyed(); }
	}
}
