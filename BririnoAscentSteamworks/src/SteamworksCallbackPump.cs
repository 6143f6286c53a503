/*
 * Calls SteamAPI.RunCallbacks every frame from one persistent object and runs a stored shutdown
 * action once, when the app quits or that object is destroyed. Calling Install again only swaps
 * the stored action.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent.Steamworks
{
    internal sealed class SteamworksCallbackPump : MonoBehaviour
    {
        private static SteamworksCallbackPump instance;
        private Action shutdown;

        internal static void Install(Action onShutdown)
        {
            if (instance != null)
            {
                instance.shutdown = onShutdown;
                return;
            }

            var owner = new GameObject("ASCENT Steamworks Callback Pump");
            // Survives scene loads so callbacks keep running across them.
            DontDestroyOnLoad(owner);
            instance = owner.AddComponent<SteamworksCallbackPump>();
            instance.shutdown = onShutdown;
        }

        private void Update()
        {
            try
            {
                global::Steamworks.SteamAPI.RunCallbacks();
            }
            catch (Exception exception)
            {
                // Failures are logged and the pump tries again next frame.
                Debug.LogWarning("Steam callback pump failed: " + exception.Message);
            }
        }

        private void OnApplicationQuit() => ShutdownOnce();

        private void OnDestroy() => ShutdownOnce();

        private void ShutdownOnce()
        {
            // Clearing instance and the action before invoking means quit followed by destroy runs
            // it only once.
            if (instance != this) return;
            instance = null;
            var action = shutdown;
            shutdown = null;
            action?.Invoke();
        }
    }
}
