// Stand-in for the Unity engine (UnityEngine.AnimationModule): animation assets keep what they hold; no curve is sampled.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = string.Empty;
        public float time { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip()
        {
            name = string.Empty;
        }

        public float length { get; internal set; }
        public bool isHumanMotion { get; internal set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];

        /// <summary>The clip holds no curves here, so sampling leaves the object's pose as it is.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    /// <summary>A controller asset: its clips, layers and states.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];

        internal string[] Layers { get; set; } = { "Base Layer" };

        /// <summary>The state hashes (short name and full path) of each layer.</summary>
        internal HashSet<int>[] States { get; set; } = { new HashSet<int>() };

        internal bool HasState(int layer, int hash) => layer >= 0 && layer < States.Length && States[layer].Contains(hash);
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; internal set; }

        /// <summary>For a humanoid: the name of the transform that plays each bone.</summary>
        internal Dictionary<HumanBodyBones, string> BoneNames { get; } = new Dictionary<HumanBodyBones, string>();
    }
}
