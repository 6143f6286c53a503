// Stand-in for the Unity engine (UnityEngine.UI / EventSystems): UIBehaviour, the base of the UI components, with overridable lifecycle methods.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        /// <summary>Enabled and its GameObject active in the hierarchy.</summary>
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
