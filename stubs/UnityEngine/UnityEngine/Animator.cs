// Stand-in for the Unity engine (UnityEngine.AnimationModule): the animator keeps its parameters and the state it was told to play; no clip is sampled.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }

    public enum HumanBodyBones
    {
        LeftFoot = 5, RightFoot = 6, Chest = 8, Neck = 9, Head = 10, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, UpperChest = 54,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int fullPath, shortName;
        internal float time;

        public int fullPathHash => fullPath;
        public int shortNameHash => shortName;
        /// <summary>Loops played so far: 1.5 is halfway through the second loop.</summary>
        public float normalizedTime => time;

        /// <summary>True for the state's name or its "Layer.State" path.</summary>
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == fullPath || hash == shortName;
        }
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip playing;

        public AnimationClip clip => playing;
    }

    /// <summary>
    /// Parameters keep what is set; Play and CrossFade choose the state, and each frame (or
    /// Update) moves its normalized time on by time * speed / clip length (1 s without a clip).
    /// A cross-fade is in transition for its duration, then the next state becomes current.
    /// Only the controller knows which states and layers exist.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private struct Parameter
        {
            public string Name;
            public int Hash;
            public AnimatorControllerParameterType Type;
            public float Value;
        }

        private struct State
        {
            public string Name;
            public int FullPath, Short;
            public float Time;
        }

        private static readonly List<Animator> animators = new List<Animator>();
        private Parameter[] parameterArray = new Parameter[0];
        private State current, next;
        private bool transitioning;
        private float transitionElapsed, transitionDuration;
        private float[] layerWeights = new float[0];
        private Vector3[] ikPositions = new Vector3[4];
        private Quaternion[] ikRotations = new Quaternion[4];
        private float[] ikPositionWeights = new float[4];
        private float[] ikRotationWeights = new float[4];

        static Animator()
        {
            EngineLoop.AfterUpdate += UpdateAll;
        }

        public Animator()
        {
            animators.Add(this);
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;

        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.Layers.Length : 0;

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var result = new AnimatorControllerParameter[parameterArray.Length];
                for (int i = 0; i < result.Length; i++)
                    result[i] = new AnimatorControllerParameter { name = parameterArray[i].Name, type = parameterArray[i].Type };
                return result;
            }
        }

        /// <summary>A stable name hash: the CRC-32 of the UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }

        // ---- parameters ----

        public void SetFloat(string name, float value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(null, id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);

        public void SetBool(string name, bool value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => Set(null, id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;

        public void SetInteger(string name, int value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(null, id, AnimatorControllerParameterType.Int, value);

        public void SetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, 1f);
        public void SetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, 0f);
        public void ResetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, 0f);

        private void Set(string name, int hash, AnimatorControllerParameterType type, float value)
        {
            for (int i = 0; i < parameterArray.Length; i++)
            {
                if (parameterArray[i].Hash != hash) continue;
                var changed = (Parameter[])parameterArray.Clone();
                changed[i].Value = value;
                parameterArray = changed;
                return;
            }
            // A name that is not yet known adds a new parameter of the given type, where Unity
            // warns that the parameter does not exist and changes nothing. A hash alone never adds
            // a parameter, so a setter given an unknown id does nothing.
            if (name == null) return;
            var grown = new Parameter[parameterArray.Length + 1];
            parameterArray.CopyTo(grown, 0);
            grown[parameterArray.Length] = new Parameter { Name = name, Hash = hash, Type = type, Value = value };
            parameterArray = grown;
        }

        private float Get(int hash)
        {
            foreach (Parameter parameter in parameterArray)
                if (parameter.Hash == hash) return parameter.Value;
            return 0f;
        }

        // ---- states ----

        public bool HasState(int layerIndex, int stateID) =>
            runtimeAnimatorController != null && runtimeAnimatorController.HasState(layerIndex, stateID);

        /// <summary>
        /// The layer is ignored, and any name is entered, even one the controller lacks. Unity
        /// looks the state up on the layer, or on the first layer that has it for -1, and warns
        /// when it is not found.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Enter(Named(stateName), normalizedTime, 0f);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            Enter(Hashed(stateNameHash), normalizedTime, 0f);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            State target = Named(stateName);
            Enter(target, normalizedTimeOffset, normalizedTransitionDuration * StateLength(current));
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            CrossFadeFixed(Named(stateName), fixedTransitionDuration, fixedTimeOffset);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            CrossFadeFixed(Hashed(stateHashName), fixedTransitionDuration, fixedTimeOffset);

        private void CrossFadeFixed(State target, float duration, float offsetSeconds) =>
            Enter(target, offsetSeconds / StateLength(target), duration);

        private void Enter(State target, float normalizedTime, float fadeSeconds)
        {
            target.Time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            if (fadeSeconds > 0f && current.FullPath != 0)
            {
                next = target;
                transitioning = true;
                transitionElapsed = 0f;
                transitionDuration = fadeSeconds;
            }
            else
            {
                current = target;
                transitioning = false;
            }
        }

        /// <summary>
        /// One current state and one transition serve every layer, so layerIndex is ignored here
        /// and in the state queries below. In Unity each layer plays its own state.
        /// </summary>
        public bool IsInTransition(int layerIndex) => transitioning;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(current);

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => transitioning ? Info(next) : default(AnimatorStateInfo);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            // The clip is the controller clip whose name matches the state's short name, not the
            // state's motion as in Unity. A state entered by hash has no name, so it has no clip,
            // and StateLength gives it a length of 1 s.
            AnimationClip clip = ClipOf(current);
            return clip != null ? new[] { new AnimatorClipInfo { playing = clip } } : new AnimatorClipInfo[0];
        }

        /// <summary>Moves the state on by deltaTime of play.</summary>
        public void Update(float deltaTime)
        {
            float step = deltaTime * speed;
            current.Time += step / StateLength(current);
            if (!transitioning) return;
            next.Time += step / StateLength(next);
            transitionElapsed += step;
            if (transitionElapsed < transitionDuration) return;
            current = next;
            transitioning = false;
        }

        /// <summary>Back to the start: parameters at their defaults, no state playing.</summary>
        public void Rebind()
        {
            // Parameters go to 0 rather than to the controller's defaults, and no state plays
            // afterwards. Unity's Rebind returns the animator to its default state.
            var reset = (Parameter[])parameterArray.Clone();
            for (int i = 0; i < reset.Length; i++) reset[i].Value = 0f;
            parameterArray = reset;
            current = default(State);
            next = default(State);
            transitioning = false;
        }

        // ---- layers ----

        public int GetLayerIndex(string layerName)
        {
            if (runtimeAnimatorController == null) return -1;
            return Array.IndexOf(runtimeAnimatorController.Layers, layerName);
        }

        public float GetLayerWeight(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= layerCount) return 0f;
            return layerIndex < layerWeights.Length ? layerWeights[layerIndex] : layerIndex == 0 ? 1f : 0f;
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex < 0 || layerIndex >= layerCount) return;
            var weights = new float[layerCount];
            for (int i = 0; i < weights.Length; i++) weights[i] = GetLayerWeight(i);
            weights[layerIndex] = weight;
            layerWeights = weights;
        }

        // ---- humanoid ----

        /// <summary>Null unless the avatar is a humanoid that maps the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.BoneNames.TryGetValue(humanBoneId, out string boneName)) return null;
            foreach (Transform child in gameObject.GetComponentsInChildren<Transform>(true))
                if (child.name == boneName) return child;
            return null;
        }

        /// <summary>
        /// The goals are only stored and no bone moves, unlike Unity, which applies them in the IK
        /// pass.
        /// </summary>
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => ikPositions = Replace(ikPositions, (int)goal, goalPosition);
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => ikRotations = Replace(ikRotations, (int)goal, goalRotation);
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ikPositionWeights = Replace(ikPositionWeights, (int)goal, value);
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => ikRotationWeights = Replace(ikRotationWeights, (int)goal, value);

        private static T[] Replace<T>(T[] source, int index, T value)
        {
            var copy = (T[])source.Clone();
            copy[index] = value;
            return copy;
        }

        // ---- helpers ----

        private static State Named(string stateName)
        {
            string shortName = stateName.Substring(stateName.LastIndexOf('.') + 1);
            string fullPath = stateName.Contains(".") ? stateName : "Base Layer." + stateName;
            return new State { Name = shortName, FullPath = StringToHash(fullPath), Short = StringToHash(shortName) };
        }

        private static State Hashed(int hash) => new State { FullPath = hash, Short = hash };

        private AnimationClip ClipOf(State state)
        {
            if (runtimeAnimatorController == null || state.Name == null) return null;
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
                if (clip != null && clip.name == state.Name) return clip;
            return null;
        }

        private float StateLength(State state)
        {
            AnimationClip clip = ClipOf(state);
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        private AnimatorStateInfo Info(State state)
        {
            return new AnimatorStateInfo { fullPath = state.FullPath, shortName = state.Short, time = state.Time };
        }

        /// <summary>The engine's animation step: after Update, every playing animator moves on.</summary>
        private static void UpdateAll()
        {
            animators.RemoveAll(animator => animator == null);
            foreach (Animator animator in animators.ToArray())
            {
                if (!animator.isInitialized) continue;
                // Every initialized animator steps once per frame after Update. AnimatePhysics is
                // treated like Normal and cullingMode is not consulted, whereas Unity steps
                // AnimatePhysics animators with the physics update.
                animator.Update(animator.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }
    }
}
