// Stand-in for the launcher's CringePlugins assemblies: the render loop, config files, services and a
// plain image service that reads a PNG's size from its header. See README.md.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using CringePlugins.Abstractions;
using ImGuiNET;
using NLog;

namespace CringePlugins.Abstractions
{
    public interface IRenderComponent
    {
        void OnFrame();
    }
}

namespace CringePlugins.Render
{
    public class RenderHandler
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        readonly List<IRenderComponent> _components = [];

        public static RenderHandler Current { get; private set; } = null!;

        public RenderHandler()
        {
            ImGui.CreateContext();
            Current = this;
        }

        public void RegisterComponent(IRenderComponent component) => _components.Add(component);

        /// <summary>One frame: every component draws, and one that throws is logged.</summary>
        public void OnFrame()
        {
            ImGui.NewFrame();
            foreach (var component in _components)
            {
                try
                {
                    component.OnFrame();
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Component {component.GetType()} failed");
                }
            }
            ImGui.Render();
        }
    }
}

namespace CringePlugins.Config
{
    public class ConfigHandler(string directory)
    {
        /// <summary>Reads &lt;name&gt;.json, or starts from defaultValue.</summary>
        public ConfigReference<T> RegisterConfig<T>(string name, T defaultValue)
        {
            var path = Path.Join(directory, name + ".json");
            return new ConfigReference<T>(path, File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path))! : defaultValue);
        }
    }

    public class ConfigReference<T>(string path, T initial)
    {
        T _value = initial;

        /// <summary>Setting the value writes the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(value));
            }
        }
    }
}

namespace CringePlugins.Services
{
    public static class GameServicesExtension
    {
        public static IServiceProvider Services { get; set; } = null!;
    }

    public record ImGuiImage(nint TextureId, Vector2 Size)
    {
        public static implicit operator nint(ImGuiImage image) => image.TextureId;
        public static implicit operator Vector2(ImGuiImage image) => image.Size;
    }

    public interface IImGuiImageService
    {
        ImGuiImage GetFromPath(string path);
        ImGuiImage GetFromUrl(Uri url);
    }

    public class ImGuiImageService : IImGuiImageService
    {
        readonly ConcurrentDictionary<string, nint> _textures = new();

        /// <summary>The size comes from the PNG header; each path keeps one texture id.</summary>
        public ImGuiImage GetFromPath(string path)
        {
            Span<byte> header = stackalloc byte[24];
            using (var file = File.OpenRead(path))
                file.ReadExactly(header);
            return new ImGuiImage(_textures.GetOrAdd(path, _textures.Count + 1),
                new Vector2(BinaryPrimitives.ReadUInt32BigEndian(header[16..]), BinaryPrimitives.ReadUInt32BigEndian(header[20..])));
        }

        /// <summary>Web images are not fetched: a 1x1 placeholder.</summary>
        public ImGuiImage GetFromUrl(Uri url) => new(0, Vector2.One);
    }
}
