// Stand-in for the Unity engine (UnityEngine.EventSystems): the event data passed to the handlers, and MoveDirection.
namespace UnityEngine.EventSystems
{
    public enum MoveDirection
    {
        Left = 0,
        Up = 1,
        Right = 2,
        Down = 3,
        None = 4,
    }

    public class BaseEventData
    {
        private readonly EventSystem eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            this.eventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public void Use() => used = true;

        public void Reset() => used = false;

        /// <summary>The event system's selection; setting it selects through the event system.</summary>
        public GameObject selectedObject
        {
            get => (object)eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            set
            {
                if ((object)eventSystem != null)
                {
                    eventSystem.SetSelectedGameObject(value, this);
                }
            }
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
            moveDir = MoveDirection.None;
        }

        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public Vector2 position { get; set; }

        public Vector2 scrollDelta { get; set; }

        /// <summary>The camera of the canvas the press hit: none for screen-space overlay canvases.</summary>
        public Camera pressEventCamera { get; set; }
    }
}
