// Stand-in for the game's VRage assemblies: plain types that the plug-in uses, set by the host. See README.md.
namespace VRage.Plugins
{
    public interface IPlugin : IDisposable
    {
        void Init(object gameInstance);
        void Update();
    }
}

namespace VRage
{
    public enum MyLanguagesEnum
    {
        English, Czech, German, Russian, Spanish_Spain, French, Italian, Danish, Dutch, Polish, Finnish, Hungarian,
        Portuguese_Brazil, Norwegian, Spanish_HispanicAmerica, Swedish, Romanian, Ukrainian, Turkish, ChineseChina, Japanese
    }

    public static class MyLanguage
    {
        public static MyLanguagesEnum CurrentLanguage { get; set; }
    }
}

namespace VRage.FileSystem
{
    public static class MyFileSystem
    {
        public static string WorkshopBrowserPath { get; set; } = "";
    }
}

namespace VRage.GameServices
{
    public enum MyGameServiceCallResult { OK = 1, Fail = 2 }

    /// <summary>A downloaded workshop item.</summary>
    public class MyWorkshopItem
    {
        public List<ulong> Dependencies = [];
    }
}

namespace VRage.Game
{
    using VRage.GameServices;

    public class MyObjectBuilder_Checkpoint
    {
        public struct ModItem(ulong publishedFileId, string publishedServiceName)
        {
            public ulong PublishedFileId = publishedFileId;
            public string PublishedServiceName = publishedServiceName;
            public string Name = publishedFileId.ToString();
            public string FriendlyName = "";
            MyWorkshopItem? _data;

            public MyWorkshopItem GetModData() => _data!;
            public bool IsModData() => _data != null;
            public void SetModData(MyWorkshopItem data) => _data = data;
        }
    }
}
