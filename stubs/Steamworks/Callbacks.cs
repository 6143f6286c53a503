// Stand-in for Steamworks.NET (Callback<T>, CallResult<T>, SteamAPICall_t): results queued by calls, delivered by SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object other) => other is SteamAPICall_t call && Equals(call);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    }

    // Receives every broadcast callback of type T while registered.
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();
        private DispatchDelegate handler;

        private Callback(DispatchDelegate func)
        {
            handler = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            registered.Remove(this);
            handler = null;
        }

        internal static void Dispatch(T value)
        {
            foreach (var callback in registered.ToArray())
            {
                if (registered.Contains(callback))
                {
                    // An exception from a handler here escapes Dispatch and ends the current
                    // CallbackQueue.Run, whereas Steamworks.NET catches it and hands it to its
                    // exception handler so later callbacks still run; the same holds for
                    // CallResult handlers below.
                    callback.handler?.Invoke(value);
                }
            }
        }
    }

    // Receives the one result of the SteamAPICall_t it was last Set to.
    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> registered = new List<CallResult<T>>();
        private APIDispatchDelegate handler;
        private SteamAPICall_t call = SteamAPICall_t.Invalid;

        private CallResult(APIDispatchDelegate func)
        {
            handler = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            var result = new CallResult<T>(func);
            registered.Add(result);
            return result;
        }

        /// <summary>
        /// Takes only the call handle, whereas Steamworks.NET's Set also accepts an optional
        /// handler and throws when the CallResult has none; here a CallResult created without a
        /// handler can be Set, and its result is then silently dropped.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall)
        {
            call = hAPICall;
        }

        public bool IsActive() => call != SteamAPICall_t.Invalid;

        public void Cancel()
        {
            call = SteamAPICall_t.Invalid;
        }

        public void Dispose()
        {
            Cancel();
            registered.Remove(this);
            handler = null;
        }

        internal static void Dispatch(SteamAPICall_t hAPICall, T value, bool ioFailure)
        {
            foreach (var result in registered.ToArray())
            {
                if (result.call == hAPICall && hAPICall != SteamAPICall_t.Invalid)
                {
                    // Inactive before the handler runs, so the handler may start the next call.
                    result.call = SteamAPICall_t.Invalid;
                    result.handler?.Invoke(value, ioFailure);
                }
            }
        }
    }

    internal static class CallbackQueue
    {
        private static readonly Queue<Action> pending = new Queue<Action>();
        private static ulong lastCall;

        internal static void Broadcast<T>(T value) where T : struct
        {
            pending.Enqueue(() => Callback<T>.Dispatch(value));
        }

        // Issues a new call handle whose result arrives on a later RunCallbacks.
        internal static SteamAPICall_t Result<T>(T value, bool ioFailure = false, Action beforeDelivery = null) where T : struct
        {
            var call = new SteamAPICall_t(++lastCall);
            pending.Enqueue(() =>
            {
                beforeDelivery?.Invoke();
                CallResult<T>.Dispatch(call, value, ioFailure);
            });
            return call;
        }

        // Runs what was queued before this call; what the handlers queue waits for the next run.
        internal static void Run()
        {
            var count = pending.Count;
            for (var index = 0; index < count && pending.Count > 0; index++)
            {
                pending.Dequeue()();
            }
        }

        internal static void Clear()
        {
            pending.Clear();
        }
    }
}
