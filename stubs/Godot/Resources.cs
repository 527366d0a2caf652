// Stand-in for the Godot engine (stubs/Godot): resources and their loading. No scene file is shipped, so a
// PackedScene of res://Scenes/X.tscn instantiates the requested node type; textures and audio come from real files.
namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    internal Vector2I m_Size;

    public Vector2 GetSize() => m_Size;
}

public partial class ViewportTexture : Texture2D { }

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    /// <summary>Creates a T standing in for the scene's root, named after the scene file; its nodes appear on GetNode.</summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        T instance = Activator.CreateInstance<T>();
        if (instance is Node node)
            node.Name = System.IO.Path.GetFileNameWithoutExtension(ResourcePath);
        return instance;
    }
}

public static partial class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    static readonly Dictionary<string, Resource> s_Cache = new();

    /// <summary>
    /// Any .tscn or .scn path counts as existing without a file being checked, unlike Godot.
    /// </summary>
    public static bool Exists(string path, string typeHint = "") => IsScene(path) || File.Exists(StubHost.Globalize(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        (T)(object)Load(path, typeHint, cacheMode);

    static Resource Load(string path, string typeHint, CacheMode cacheMode)
    {
        if (cacheMode == CacheMode.Reuse && s_Cache.TryGetValue(path, out var cached))
            return cached;
        Resource resource = Create(path);
        if (resource != null)
        {
            resource.ResourcePath = path;
            // Only Ignore skips the cache; IgnoreDeep is stored too, whereas Godot caches neither
            // ignore mode.
            if (cacheMode != CacheMode.Ignore)
                s_Cache[path] = resource;
        }
        return resource;
    }

    internal static void Reset() => s_Cache.Clear();

    static bool IsScene(string path) => path.EndsWith(".tscn") || path.EndsWith(".scn");

    static Resource Create(string path)
    {
        if (IsScene(path))
            return new PackedScene();
        string file = StubHost.Globalize(path);
        if (!File.Exists(file))
            return null;
        return Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".webp" or ".svg" => new Texture2D { m_Size = PngSize(file) },
            ".ogg" => new AudioStreamOggVorbis { m_Length = AudioStream.OggLength(File.ReadAllBytes(file)) },
            ".mp3" => new AudioStreamMP3 { m_Length = AudioStream.Mp3Length(File.ReadAllBytes(file)) },
            _ => null,
        };
    }

    /// <summary>Width and height from a PNG's IHDR chunk (0 x 0 for other images).</summary>
    static Vector2I PngSize(string file)
    {
        byte[] header = new byte[24];
        using (var stream = File.OpenRead(file))
            stream.ReadExactly(header, 0, Math.Min(24, (int)stream.Length));
        if (header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
            return default;
        return new Vector2I(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }
}

public static partial class GD
{
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}
