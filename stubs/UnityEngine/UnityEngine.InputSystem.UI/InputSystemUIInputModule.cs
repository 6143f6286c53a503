// Stand-in for the Unity Input System package (UnityEngine.InputSystem.UI): InputSystemUIInputModule, the EventSystem's input module driven by input actions.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Each frame the EventSystem calls Process. While the EventSystem sends navigation events, the
    /// move action (d-pad, left stick, arrow keys) sends a move event to the selected object when
    /// pushed past 0.6 or turned, repeating after moveRepeatDelay and then every moveRepeatRate seconds
    /// (unscaled time) while held; a cancel press (East, Escape) sends a cancel event and a submit
    /// press (South, Enter) a submit event. No pointer is simulated: there is no mouse here.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        private InputActionAsset m_ActionsAsset;
        private MoveDirection m_LastMoveDirection = MoveDirection.None;
        private float m_LastMoveTime;
        private int m_ConsecutiveMoves;

        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;

        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            // This stub only stores the asset, whereas the Input System's setter also points each
            // action reference at the action of the same name in the new asset.
            set => m_ActionsAsset = value;
        }

        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
        public InputActionReference rightClick { get; set; }
        public InputActionReference middleClick { get; set; }
        public InputActionReference scrollWheel { get; set; }
        public InputActionReference move { get; set; }
        public InputActionReference submit { get; set; }
        public InputActionReference cancel { get; set; }

        /// <summary>Builds the default "UI" actions, assigns them and enables them.</summary>
        public void AssignDefaultActions()
        {
            // This stub builds a smaller map than the Input System's DefaultInputActions, with no
            // WASD or joystick bindings for Navigate and no touch, pen or tracked-device actions.
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = "DefaultInputActions";
            var map = asset.AddActionMap("UI");
            var navigate = map.AddAction("Navigate", InputActionType.PassThrough, expectedControlType: "Vector2");
            navigate.AddBinding("<Gamepad>/leftStick");
            navigate.AddBinding("<Gamepad>/dpad");
            navigate.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            var submitAction = map.AddAction("Submit", InputActionType.Button);
            submitAction.AddBinding("<Keyboard>/enter");
            submitAction.AddBinding("<Keyboard>/numpadEnter");
            submitAction.AddBinding("<Gamepad>/buttonSouth");
            var cancelAction = map.AddAction("Cancel", InputActionType.Button);
            cancelAction.AddBinding("<Keyboard>/escape");
            cancelAction.AddBinding("<Gamepad>/buttonEast");
            var pointAction = map.AddAction("Point", InputActionType.PassThrough, "<Mouse>/position", expectedControlType: "Vector2");
            var clickAction = map.AddAction("Click", InputActionType.PassThrough, "<Mouse>/leftButton", expectedControlType: "Button");
            var rightClickAction = map.AddAction("RightClick", InputActionType.PassThrough, "<Mouse>/rightButton", expectedControlType: "Button");
            var middleClickAction = map.AddAction("MiddleClick", InputActionType.PassThrough, "<Mouse>/middleButton", expectedControlType: "Button");
            var scrollAction = map.AddAction("ScrollWheel", InputActionType.PassThrough, "<Mouse>/scroll", expectedControlType: "Vector2");

            m_ActionsAsset = asset;
            move = InputActionReference.Create(navigate);
            submit = InputActionReference.Create(submitAction);
            cancel = InputActionReference.Create(cancelAction);
            point = InputActionReference.Create(pointAction);
            leftClick = InputActionReference.Create(clickAction);
            rightClick = InputActionReference.Create(rightClickAction);
            middleClick = InputActionReference.Create(middleClickAction);
            scrollWheel = InputActionReference.Create(scrollAction);
            EnableActions();
        }

        public override void Process()
        {
            // This stub enables the assigned actions on every Process call, so an action disabled
            // elsewhere is on again by the next frame, whereas the Input System's module enables
            // them in OnEnable.
            EnableActions();
            var events = eventSystem;
            if (events == null || !events.sendNavigationEvents)
                return;

            var moveAction = move?.action;
            var vector = moveAction != null && moveAction.enabled ? moveAction.ReadValue<Vector2>() : Vector2.zero;
            var moveData = GetAxisEventData(vector.x, vector.y, 0.6f);
            var direction = moveData.moveDir;
            if (direction == MoveDirection.None)
            {
                m_LastMoveDirection = MoveDirection.None;
                m_ConsecutiveMoves = 0;
            }
            else
            {
                var now = Time.unscaledTime;
                if (direction != m_LastMoveDirection)
                    m_ConsecutiveMoves = 0;
                var wait = m_ConsecutiveMoves == 1 ? moveRepeatDelay : moveRepeatRate;
                if (m_ConsecutiveMoves == 0 || now - m_LastMoveTime >= wait)
                {
                    if (events.currentSelectedGameObject != null)
                        ExecuteEvents.Execute(events.currentSelectedGameObject, moveData, ExecuteEvents.moveHandler);
                    m_LastMoveDirection = direction;
                    m_LastMoveTime = now;
                    m_ConsecutiveMoves++;
                }
            }

            var data = GetBaseEventData();
            if (cancel?.action != null && cancel.action.WasPressedThisFrame() && events.currentSelectedGameObject != null)
                ExecuteEvents.Execute(events.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            if (!data.used && submit?.action != null && submit.action.WasPressedThisFrame() && events.currentSelectedGameObject != null)
                ExecuteEvents.Execute(events.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
        }

        private void EnableActions()
        {
            move?.action?.Enable();
            submit?.action?.Enable();
            cancel?.action?.Enable();
            point?.action?.Enable();
            leftClick?.action?.Enable();
            rightClick?.action?.Enable();
            middleClick?.action?.Enable();
            scrollWheel?.action?.Enable();
        }
    }
}
