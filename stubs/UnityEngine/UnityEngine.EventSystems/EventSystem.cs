// Stand-in for the Unity engine (UnityEngine.EventSystems): EventSystem (the selection, and the input module's per-frame tick) and BaseInputModule.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Keeps the selected GameObject (sending OnDeselect / OnSelect) and runs the input module of the
    /// current event system each frame.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        private GameObject selected;
        private bool alreadySelecting;

        /// <summary>The last enabled event system.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[systems.Count - 1] : null;

        public GameObject currentSelectedGameObject => (object)selected != null && selected ? selected : null;

        public bool sendNavigationEvents { get; set; } = true;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            alreadySelecting = true;
            try
            {
                var previous = currentSelectedGameObject;
                if (selected == previous)
                {
                    return;
                }
                ExecuteEvents.Execute(previous, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Remove(this);
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        /// <summary>The current event system lets its first active input module process the frame's input.</summary>
        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            foreach (var module in GetComponents<BaseInputModule>())
            {
                if (module.isActiveAndEnabled)
                {
                    module.Process();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The base of the input modules: a component beside the EventSystem that turns device input into UI
    /// events in Process, which the current event system calls each frame.
    /// </summary>
    public abstract class BaseInputModule : UIBehaviour
    {
        private AxisEventData axisEventData;
        private BaseEventData baseEventData;

        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public virtual void Process()
        {
        }

        /// <summary>The module's move event for a stick or d-pad vector: no direction inside the dead zone, else the larger axis.</summary>
        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            axisEventData ??= new AxisEventData(eventSystem);
            axisEventData.Reset();
            axisEventData.moveDir = new Vector2(x, y).sqrMagnitude < moveDeadZone * moveDeadZone ? MoveDirection.None
                : Mathf.Abs(x) > Mathf.Abs(y) ? (x > 0f ? MoveDirection.Right : MoveDirection.Left)
                : (y > 0f ? MoveDirection.Up : MoveDirection.Down);
            return axisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            baseEventData ??= new BaseEventData(eventSystem);
            baseEventData.Reset();
            return baseEventData;
        }
    }
}
