// Stand-in for the game engine's UnityEngine assembly: cameras (with real projection math), materials,
// shaders, meshes, renderers, lights and textures. They hold the values set on them and draw nothing;
// Texture2D keeps its pixels, read from and written to PNG files (own small PNG codec), since the game reads textures as data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	/// <summary>A camera: projects between world, screen (pixels, origin bottom left) and viewport (0..1) space.</summary>
	public class Camera : Behaviour
	{
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public RenderTexture targetTexture { get; set; }
		public int pixelWidth { get { return Screen.width; } }
		public int pixelHeight { get { return Screen.height; } }
		public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

		/// <summary>The first enabled camera tagged "MainCamera" on an active object, or null.</summary>
		public static Camera main
		{
			get
			{
				foreach (GameObject go in GameObject.s_live)
					if (go.tag == "MainCamera" && go.activeInHierarchy)
					{
						Camera c = go.GetComponent<Camera>();
						if (c != null && c.enabled)
							return c;
					}
				return null;
			}
		}

		/// <summary>Half the view's height and width at distance <paramref name="z"/>.</summary>
		Vector2 HalfExtents(float z)
		{
			float h = orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
			return new Vector2(h * aspect, h);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			Vector2 half = HalfExtents(local.z);
			return new Vector3((local.x / half.x + 1f) * 0.5f * pixelWidth, (local.y / half.y + 1f) * 0.5f * pixelHeight, local.z);
		}
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 s = WorldToScreenPoint(position);
			return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z);
		}
		/// <summary>The world point at the screen point, <c>z</c> world units in front of the camera.</summary>
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Vector2 half = HalfExtents(position.z);
			Vector3 local = new Vector3((position.x / pixelWidth * 2f - 1f) * half.x, (position.y / pixelHeight * 2f - 1f) * half.y, position.z);
			return transform.position + transform.rotation * local;
		}
		public Vector3 ViewportToWorldPoint(Vector3 position) { return ScreenToWorldPoint(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z)); }
		/// <summary>The ray from the near plane through the screen point.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane + 1f));
			return new Ray(near, far - near);
		}
		public Ray ViewportPointToRay(Vector3 position) { return ScreenPointToRay(new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z)); }
	}

	/// <summary>Planes of a camera's view and box tests against them.</summary>
	public static class GeometryUtility
	{
		/// <summary>The six planes (left, right, bottom, top, near, far) of the camera's view, normals pointing inwards.</summary>
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Vector3[] n = Corners(camera, camera.nearClipPlane), f = Corners(camera, camera.farClipPlane);
			return new Plane[]
			{
				Through(n[0], f[0], n[3]), Through(n[1], n[2], f[1]), Through(n[0], n[1], f[0]),
				Through(n[3], f[3], n[2]), Through(n[0], n[3], n[1]), Through(f[0], f[1], f[3])
			};
		}

		static Vector3[] Corners(Camera camera, float z)
		{
			return new Vector3[]
			{
				camera.ViewportToWorldPoint(new Vector3(0f, 0f, z)), camera.ViewportToWorldPoint(new Vector3(1f, 0f, z)),
				camera.ViewportToWorldPoint(new Vector3(1f, 1f, z)), camera.ViewportToWorldPoint(new Vector3(0f, 1f, z))
			};
		}

		static Plane Through(Vector3 a, Vector3 b, Vector3 c) { return new Plane(Vector3.Cross(c - a, b - a), a); }

		/// <summary>True unless the box lies wholly behind one of the planes.</summary>
		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			foreach (Plane p in planes)
			{
				Vector3 n = p.normal, c = bounds.center, e = bounds.extents;
				float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
				if (p.GetDistanceToPoint(c) + r < 0f)
					return false;
			}
			return true;
		}
	}

	/// <summary>A shader by name; global values are kept.</summary>
	public class Shader : Object
	{
		static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();

		public static Shader Find(string name) { return new Shader { name = name }; }
		public static void SetGlobalFloat(string propertyName, float value) { s_globals[propertyName] = value; }
		public static void SetGlobalVector(string propertyName, Vector4 vec) { s_globals[propertyName] = vec; }
		public static void SetGlobalColor(string propertyName, Color color) { s_globals[propertyName] = color; }
	}

	/// <summary>A material: a shader and named colour, float, vector and texture values.</summary>
	public class Material : Object
	{
		Dictionary<string, object> m_values = new Dictionary<string, object>();

		/// <summary>For a material written inline in a view (no shader).</summary>
		Material() : this((Shader)null) { }
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
		public Material(Material source) { shader = source.shader; name = source.name; m_values = new Dictionary<string, object>(source.m_values); renderQueue = source.renderQueue; }
		internal override Object CloneObject() { return new Material(this); }

		public Shader shader { get; set; }
		public int renderQueue { get; set; }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return Get("_MainTex_ST_Offset", Vector2.zero); } set { m_values["_MainTex_ST_Offset"] = value; } }
		public Vector2 mainTextureScale { get { return Get("_MainTex_ST_Scale", Vector2.one); } set { m_values["_MainTex_ST_Scale"] = value; } }

		T Get<T>(string name, T fallback) { object v; return m_values.TryGetValue(name, out v) && v is T t ? t : fallback; }

		public void SetColor(string propertyName, Color color) { m_values[propertyName] = color; }
		public Color GetColor(string propertyName) { return Get(propertyName, Color.white); }
		public void SetFloat(string propertyName, float value) { m_values[propertyName] = value; }
		public void SetTexture(string propertyName, Texture texture) { m_values[propertyName] = texture; }
		public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName, null); }
	}

	/// <summary>Vertex data of a mesh.</summary>
	public class Mesh : Object
	{
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public int[] triangles { get; set; } = new int[0];
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];
		public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
		public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
		public Bounds bounds { get; set; }

		/// <summary>Sets bounds to the box around the vertices.</summary>
		public void RecalculateBounds()
		{
			if (vertices.Length == 0)
			{
				bounds = new Bounds();
				return;
			}
			Bounds b = new Bounds(vertices[0], Vector3.zero);
			foreach (Vector3 v in vertices)
				b.Encapsulate(v);
			bounds = b;
		}
	}

	/// <summary>Up to four bones that move a vertex, with their weights.</summary>
	public struct BoneWeight
	{
		public int boneIndex0 { get; set; }
		public int boneIndex1 { get; set; }
		public int boneIndex2 { get; set; }
		public int boneIndex3 { get; set; }
	}

	/// <summary>Holds the mesh of an object.</summary>
	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	/// <summary>Draws an object (here: holds its materials).</summary>
	public class Renderer : Component
	{
		[SerializeField]
		Material[] m_materials = new Material[0];
		bool m_instanced;

		public bool enabled { get; set; } = true;
		public bool castShadows { get; set; } = true;
		public bool receiveShadows { get; set; } = true;
		public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
		public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value ?? new Material[0]; m_instanced = false; } }
		public Material sharedMaterial { get { return m_materials.Length > 0 ? m_materials[0] : null; } set { sharedMaterials = new Material[] { value }; } }
		/// <summary>This renderer's own copy of its materials, made on first access.</summary>
		public Material[] materials
		{
			get
			{
				if (!m_instanced)
				{
					for (int i = 0; i < m_materials.Length; i++)
						if (m_materials[i] != null)
							m_materials[i] = new Material(m_materials[i]);
					m_instanced = true;
				}
				return m_materials;
			}
			set { m_materials = value; m_instanced = true; }
		}
		public Material material { get { Material[] m = materials; return m.Length > 0 ? m[0] : null; } set { materials = new Material[] { value }; } }
	}

	public class MeshRenderer : Renderer { }

	/// <summary>Draws a mesh bent by bones.</summary>
	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
	}

	/// <summary>Switches detail levels by distance; nothing here.</summary>
	public class LODGroup : Component { }

	/// <summary>3D text.</summary>
	public class TextMesh : Component
	{
		public string text { get; set; }
	}

	/// <summary>A light.</summary>
	public class Light : Behaviour
	{
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
	}

	/// <summary>Plays animation clips; nothing moves here.</summary>
	public class Animation : Behaviour { }

	public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4, BGRA32 = 14, DXT1 = 10, DXT5 = 12, ATF_RGB_DXT1 = 38 }
	public enum TextureWrapMode { Repeat, Clamp }

	/// <summary>Base of textures: a size.</summary>
	public class Texture : Object
	{
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
		public TextureWrapMode wrapMode { get; set; }
	}

	/// <summary>A texture that keeps its pixels, row 0 at the bottom.</summary>
	public class Texture2D : Texture
	{
		Color[] m_pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
			this.format = format;
			m_pixels = new Color[width * height];
		}

		public TextureFormat format { get; private set; }

		internal override Object CloneObject()
		{
			Texture2D copy = (Texture2D)base.CloneObject();
			copy.m_pixels = (Color[])m_pixels.Clone();
			return copy;
		}

		/// <summary>The pixel at (x, y); outside the texture it wraps (Repeat) or clamps to the edge.</summary>
		public Color GetPixel(int x, int y) { return m_pixels[Index(x, y)]; }
		public void SetPixel(int x, int y, Color color) { m_pixels[Index(x, y)] = Stored(color); }
		public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
		public void Apply() { }
		public void Resize(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }

		int Index(int x, int y)
		{
			if (wrapMode == TextureWrapMode.Clamp)
			{
				x = Mathf.Clamp(x, 0, width - 1);
				y = Mathf.Clamp(y, 0, height - 1);
			}
			else
			{
				x = ((x % width) + width) % width;
				y = ((y % height) + height) % height;
			}
			return y * width + x;
		}

		/// <summary>A colour as the texture's format keeps it: 8 bits a channel, alpha 1 without an alpha channel.</summary>
		Color Stored(Color c)
		{
			Color stored = (Color32)c;
			if (format == TextureFormat.RGB24 || format == TextureFormat.DXT1 || format == TextureFormat.ATF_RGB_DXT1)
				stored.a = 1f;
			return stored;
		}

		/// <summary>Replaces size and pixels with a PNG image (8 bits a channel, any colour type, not interlaced); false if it can't be read.</summary>
		public bool LoadImage(byte[] data)
		{
			int w, h;
			byte[] rgba = Png.Decode(data, out w, out h);
			if (rgba == null)
				return false;
			Resize(w, h);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int i = ((h - 1 - y) * w + x) * 4;
					m_pixels[y * w + x] = Stored(new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]));
				}
			return true;
		}

		/// <summary>The pixels as a PNG file.</summary>
		public byte[] EncodeToPNG()
		{
			byte[] rgba = new byte[width * height * 4];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					Color32 c = m_pixels[y * width + x];
					int i = ((height - 1 - y) * width + x) * 4;
					rgba[i] = c.r;
					rgba[i + 1] = c.g;
					rgba[i + 2] = c.b;
					rgba[i + 3] = c.a;
				}
			return Png.Encode(rgba, width, height);
		}
	}

	/// <summary>Reads and writes PNG files (RGBA rows, top row first).</summary>
	static class Png
	{
		static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
		static uint[] s_crcTable;

		internal static byte[] Encode(byte[] rgba, int width, int height)
		{
			MemoryStream raw = new MemoryStream();
			using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
				for (int y = 0; y < height; y++)
				{
					z.WriteByte(0);
					z.Write(rgba, y * width * 4, width * 4);
				}
			MemoryStream png = new MemoryStream();
			png.Write(s_signature, 0, 8);
			byte[] header = new byte[13];
			BigEndian(header, 0, (uint)width);
			BigEndian(header, 4, (uint)height);
			header[8] = 8;
			header[9] = 6;
			Chunk(png, "IHDR", header);
			Chunk(png, "IDAT", raw.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		internal static byte[] Decode(byte[] data, out int width, out int height)
		{
			width = height = 0;
			if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(s_signature))
				return null;
			int colourType = 0, depth = 0;
			byte[] palette = new byte[0], alpha = new byte[0];
			MemoryStream idat = new MemoryStream();
			for (int pos = 8; pos + 8 <= data.Length;)
			{
				int length = (int)ReadBigEndian(data, pos);
				string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
				int start = pos + 8;
				if (type == "IHDR")
				{
					width = (int)ReadBigEndian(data, start);
					height = (int)ReadBigEndian(data, start + 4);
					depth = data[start + 8];
					colourType = data[start + 9];
					if (depth != 8 || data[start + 12] != 0)
						return null;
				}
				else if (type == "PLTE")
					palette = data.AsSpan(start, length).ToArray();
				else if (type == "tRNS")
					alpha = data.AsSpan(start, length).ToArray();
				else if (type == "IDAT")
					idat.Write(data, start, length);
				else if (type == "IEND")
					break;
				pos = start + length + 4;
			}
			int channels = colourType == 0 ? 1 : colourType == 2 ? 3 : colourType == 3 ? 1 : colourType == 4 ? 2 : 4;
			int stride = width * channels;
			byte[] pixels = new byte[stride * height];
			idat.Position = 0;
			using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
			{
				byte[] previous = new byte[stride], row = new byte[stride];
				for (int y = 0; y < height; y++)
				{
					int filter = z.ReadByte();
					z.ReadExactly(row, 0, stride);
					for (int i = 0; i < stride; i++)
					{
						int a = i >= channels ? row[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
						int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
						int predictor = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
						row[i] = (byte)(row[i] + predictor);
					}
					Buffer.BlockCopy(row, 0, pixels, y * stride, stride);
					byte[] t = previous;
					previous = row;
					row = t;
				}
			}
			byte[] rgba = new byte[width * height * 4];
			for (int i = 0; i < width * height; i++)
			{
				int s = i * channels;
				byte r, g, b, a = 255;
				if (colourType == 3)
				{
					int index = pixels[s];
					r = palette[index * 3];
					g = palette[index * 3 + 1];
					b = palette[index * 3 + 2];
					if (index < alpha.Length)
						a = alpha[index];
				}
				else if (channels <= 2)
				{
					r = g = b = pixels[s];
					if (channels == 2)
						a = pixels[s + 1];
				}
				else
				{
					r = pixels[s];
					g = pixels[s + 1];
					b = pixels[s + 2];
					if (channels == 4)
						a = pixels[s + 3];
				}
				rgba[i * 4] = r;
				rgba[i * 4 + 1] = g;
				rgba[i * 4 + 2] = b;
				rgba[i * 4 + 3] = a;
			}
			return rgba;
		}

		static void Chunk(Stream png, string type, byte[] body)
		{
			byte[] head = new byte[8];
			BigEndian(head, 0, (uint)body.Length);
			System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
			png.Write(head, 0, 8);
			png.Write(body, 0, body.Length);
			byte[] crc = new byte[4];
			BigEndian(crc, 0, Crc(head, body));
			png.Write(crc, 0, 4);
		}

		static uint Crc(byte[] head, byte[] body)
		{
			if (s_crcTable == null)
			{
				s_crcTable = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					s_crcTable[n] = c;
				}
			}
			uint crc = 0xFFFFFFFFu;
			for (int i = 4; i < 8; i++)
				crc = s_crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
			foreach (byte x in body)
				crc = s_crcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFFu;
		}

		static void BigEndian(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		static uint ReadBigEndian(byte[] b, int offset) { return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]); }
	}

	public enum RenderTextureFormat { ARGB32 }

	/// <summary>A texture a camera renders into; holds nothing here.</summary>
	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
	}

	/// <summary>A movie with no frames: ready at once, and over as soon as it is played.</summary>
	public class MovieTexture : Texture
	{
		public AudioClip audioClip { get; set; }
		public bool isPlaying { get { return false; } }
		public bool isReadyToPlay { get { return true; } }
		public void Play() { }
		public void Stop() { }
	}

	/// <summary>Drawing commands; nothing is drawn.</summary>
	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
	}

	public enum PrimitiveType { Cylinder, Cube }
}
