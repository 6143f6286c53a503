// Stand-in for the Unity Input System package (UnityEngine.InputSystem): InputSettings, the settings asset read by InputSystem.settings.
namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Kept values. The update mode decides whether the engine's frame runs InputSystem.Update;
    /// the press point is what buttons and button actions compare with. There is no window focus
    /// here, so the background behaviour changes nothing.
    /// </summary>
    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices,
            ResetAndDisableAllDevices,
            IgnoreFocus
        }

        public enum UpdateMode
        {
            ProcessEventsInDynamicUpdate = 1,
            ProcessEventsInFixedUpdate = 2,
            ProcessEventsManually = 3
        }

        public BackgroundBehavior backgroundBehavior = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
        public UpdateMode updateMode = UpdateMode.ProcessEventsInDynamicUpdate;
        public float defaultButtonPressPoint = 0.5f;
    }
}
