/*
 * Turns a Steamworks API call into an awaitable Task. A CallResult is bound to the call, and its
 * callback completes a TaskCompletionSource with the result struct. On failure, the callback
 * faults the task with an exception that carries the reported EResult.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Steamworks;

namespace Plugin.ClientModLoader.Utils;

public static class CallResultAsync<T>
    where T : struct
{
    public static async Task<T> Create(SteamAPICall_t call)
    {
        TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        using var cr = CallResult<T>.Create(Callback);
        cr.Set(call);
        return await tcs.Task;

        void Callback(T args, bool failed)
        {
            if (failed)
            {
                // To read the result code on failure, args is viewed as a handle followed by an
                // EResult.
                ref var result = ref Unsafe.As<T, GenericCallResult>(ref args);
                tcs.TrySetException(new Exception($"CallResult failed: {result.m_eResult}"));
            }
            else tcs.TrySetResult(args);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    struct GenericCallResult
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
    }
}
