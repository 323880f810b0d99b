// Stand-in for the Godot engine API: resources, images, textures, style boxes, materials and the resource loader. Not the engine.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public partial class Resource : GodotObject
    {
        public string ResourcePath { get; set; } = "";
    }

    /// <summary>An image held as a grid of colours. Loading a PNG reads only its size: the pixels stay blank.</summary>
    public partial class Image : Resource
    {
        public enum Format { Rgba8 }
        Color[] _pixels = Array.Empty<Color>();

        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("image size must be positive");
            return new Image { _pixels = new Color[width * height] };

        }

        /// <summary>Reads the size from a PNG header; null when the file is missing or not a PNG.</summary>
        public static Image LoadFromFile(string path)
        {
            try
            {
                var head = new byte[24];
                using (var f = File.OpenRead(path)) if (f.Read(head, 0, 24) < 24) return null;
                if (head[0] != 0x89 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G') return null;
                int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                int h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                var img = CreateEmpty(w, h, false, Format.Rgba8);
                img.ResourcePath = path;
                return img;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public void Fill(Color color) => Array.Fill(_pixels, color);
    }

    public partial class Texture2D : Resource { }

    public partial class ImageTexture : Texture2D
    {
        public static ImageTexture CreateFromImage(Image image) =>
            image == null ? null : new ImageTexture { ResourcePath = image.ResourcePath };
    }

    /// <summary>Resources by path. A texture path gives a blank placeholder texture (the game's files are not here).</summary>
    public static partial class ResourceLoader
    {
        public enum CacheMode { Ignore, Reuse, IgnoreDeep }
        static readonly Dictionary<string, Resource> Cache = new();

        public static T Load<T>(string path, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var hit)) return hit as T;
            Resource made = typeof(Texture2D).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Resource)
                ? ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8)) : null;
            if (made == null) return null;
            made.ResourcePath = path;
            if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep) Cache[path] = made;
            return made as T;
        }
    }

    public partial class StyleBox : Resource { }
    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    }

    public partial class BaseMaterial3D : Resource
    {
        public enum TextureFilterEnum { Nearest, LinearWithMipmaps }

    }
}
