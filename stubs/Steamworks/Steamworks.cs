// Stand-in for Steamworks.NET (not served) and the Steam workshop, which can't be had here. Workshop
// items come from the folder that the host names in SteamUGC.WorkshopFolder: <id>.json and <id>.png.
// See README.md.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Steamworks;

public readonly record struct PublishedFileId_t(ulong m_PublishedFileId);
public readonly record struct UGCHandle_t(ulong m_UGCHandle);
public readonly record struct UGCQueryHandle_t(ulong m_UGCQueryHandle);
public readonly record struct SteamAPICall_t(ulong m_SteamAPICall);

public enum EResult { k_EResultOK = 1, k_EResultFail = 2, k_EResultFileNotFound = 9 }

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct SteamUGCQueryCompleted_t
{
    public UGCQueryHandle_t m_handle;
    public EResult m_eResult;
    public uint m_unNumResultsReturned;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct RemoteStorageDownloadUGCResult_t
{
    public EResult m_eResult;
    public UGCHandle_t m_hFile;
}

public struct SteamUGCDetails_t
{
    public PublishedFileId_t m_nPublishedFileId;
    public EResult m_eResult;
    public string m_rgchTitle;
    public string m_rgchDescription;
    public uint m_rtimeCreated;
    public uint m_rtimeUpdated;
    public UGCHandle_t m_hPreviewFile;
}

/// <summary>A workshop item as its &lt;id&gt;.json holds it; Descriptions are keyed by Steam language name.</summary>
public record WorkshopItem(string Title, string Description, Dictionary<string, string>? Descriptions, uint Created, uint Updated, ulong[]? Dependencies)
{
    public static WorkshopItem? Read(ulong id)
    {
        var path = Path.Join(SteamUGC.WorkshopFolder, $"{id}.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<WorkshopItem>(File.ReadAllText(path), JsonSerializerOptions.Web) : null;
    }
}

/// <summary>Results of API calls, kept until a CallResult is set on them.</summary>
static class ApiCalls
{
    static readonly ConcurrentDictionary<ulong, object> Results = new();
    static ulong _next;

    public static SteamAPICall_t Add(object result)
    {
        var call = Interlocked.Increment(ref _next);
        Results[call] = result;
        return new SteamAPICall_t(call);
    }

    public static bool Take(SteamAPICall_t call, out object? result) => Results.TryRemove(call.m_SteamAPICall, out result);
}

public sealed class CallResult<T> : IDisposable where T : struct
{
    public delegate void APIDispatchDelegate(T param, bool bIOFailure);

    readonly APIDispatchDelegate _func;

    CallResult(APIDispatchDelegate func) => _func = func;

    public static CallResult<T> Create(APIDispatchDelegate func) => new(func);

    /// <summary>Delivers the call's result; an unknown call is an IO failure.</summary>
    public void Set(SteamAPICall_t call)
    {
        var found = ApiCalls.Take(call, out var result);
        // The callback runs at once inside Set, unlike Steamworks.NET, where it runs later from
        // SteamAPI.RunCallbacks.
        _func(found ? (T)result! : default, !found);
    }

    /// <summary>
    /// Does nothing, unlike Steamworks.NET, which unregisters the pending call result.
    /// </summary>
    public void Dispose() { }
}

public static class SteamUGC
{
    public static string WorkshopFolder = "";

    static readonly ConcurrentDictionary<ulong, Query> Queries = new();
    static ulong _nextHandle;

    sealed class Query(PublishedFileId_t[] ids)
    {
        public readonly PublishedFileId_t[] Ids = ids;
        public string Search = "", Language = "english";
        public bool LongDescription;
        public SteamUGCDetails_t[] Results = [];
    }

    public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] ids, uint count)
    {
        var handle = Interlocked.Increment(ref _nextHandle);
        Queries[handle] = new Query(ids[..(int)count]);
        return new UGCQueryHandle_t(handle);
    }

    static bool Set(UGCQueryHandle_t handle, Action<Query> set)
    {
        if (!Queries.TryGetValue(handle.m_UGCQueryHandle, out var query))
            return false;
        set(query);
        return true;
    }

    public static bool SetSearchText(UGCQueryHandle_t handle, string text) => Set(handle, q => q.Search = text);

    public static bool SetReturnLongDescription(UGCQueryHandle_t handle, bool value) => Set(handle, q => q.LongDescription = value);

    public static bool SetLanguage(UGCQueryHandle_t handle, string language) => Set(handle, q => q.Language = language);

    public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
    {
        var query = Queries[handle.m_UGCQueryHandle];
        // Results are read from the workshop folder at once when the request is sent, so the
        // completed call is stored before any CallResult is set on it.
        query.Results = query.Ids.Select(id => Details(id, query)).OfType<SteamUGCDetails_t>().ToArray();
        return ApiCalls.Add(new SteamUGCQueryCompleted_t
        {
            m_handle = handle, m_eResult = EResult.k_EResultOK, m_unNumResultsReturned = (uint)query.Results.Length
        });
    }

    /// <summary>Null when the search text is in neither the title nor the description.</summary>
    static SteamUGCDetails_t? Details(PublishedFileId_t id, Query query)
    {
        if (WorkshopItem.Read(id.m_PublishedFileId) is not { } item)
            return new SteamUGCDetails_t
            {
                m_nPublishedFileId = id, m_eResult = EResult.k_EResultFileNotFound, m_rgchTitle = "", m_rgchDescription = ""
            };
        var description = item.Descriptions?.GetValueOrDefault(query.Language) ?? item.Description;
        if (!string.IsNullOrWhiteSpace(query.Search)
            && !item.Title.Contains(query.Search, StringComparison.OrdinalIgnoreCase)
            && !description.Contains(query.Search, StringComparison.OrdinalIgnoreCase))
            return null;
        return new SteamUGCDetails_t
        {
            m_nPublishedFileId = id,
            m_eResult = EResult.k_EResultOK,
            m_rgchTitle = item.Title,
            m_rgchDescription = query.LongDescription ? description : description[..Math.Min(description.Length, 255)],
            m_rtimeCreated = item.Created,
            m_rtimeUpdated = item.Updated,
            m_hPreviewFile = new UGCHandle_t(id.m_PublishedFileId)
        };
    }

    public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t details)
    {
        details = default;
        if (!Queries.TryGetValue(handle.m_UGCQueryHandle, out var query) || index >= query.Results.Length)
            return false;
        details = query.Results[index];
        return true;
    }

    public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => Queries.TryRemove(handle.m_UGCQueryHandle, out _);
}

public static class SteamRemoteStorage
{
    /// <summary>The preview handle of an item is its id; its &lt;id&gt;.png is copied to location.</summary>
    public static SteamAPICall_t UGCDownloadToLocation(UGCHandle_t content, string location, uint priority)
    {
        var source = Path.Join(SteamUGC.WorkshopFolder, $"{content.m_UGCHandle}.png");
        var found = File.Exists(source);
        // The file is copied at once, while Steamworks.NET downloads in the background and reports
        // through a call result later.
        if (found)
            File.Copy(source, location, true);
        return ApiCalls.Add(new RemoteStorageDownloadUGCResult_t
        {
            m_eResult = found ? EResult.k_EResultOK : EResult.k_EResultFileNotFound, m_hFile = content
        });
    }
}
