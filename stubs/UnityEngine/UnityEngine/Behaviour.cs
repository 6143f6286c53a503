// Stand-in for the Unity engine (UnityEngine.CoreModule): Behaviour, a component that can be switched on and off (OnEnable/OnDisable on MonoBehaviours).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value)
                {
                    return;
                }
                enabledFlag = value;
                if (this is MonoBehaviour behaviour && !isDestroyed)
                {
                    behaviour.RefreshLifecycle();
                }
            }
        }

        internal void SetEnabledSilently(bool value) => enabledFlag = value;

        public bool isActiveAndEnabled => enabledFlag && !isDestroyed && (object)owner != null && owner.activeInHierarchy;
    }
}
