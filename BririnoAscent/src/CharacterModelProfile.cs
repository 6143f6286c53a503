/*
 * Records where a character model's animator and attachment points live, and falls back to the
 * model root when some anchors are unassigned. It also reports whether the required anchors are
 * all assigned and whether they sit under this object. Setup code fills the fields through the
 * Assign methods. ApplyPlacement applies the serialized local offsets to the model's transform.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public class CharacterModelProfile : MonoBehaviour
    {
        [SerializeField] private Vector3 localPositionOffset;
        [SerializeField] private Vector3 localEulerOffset;
        /// <summary>
        /// Defaults to one on every axis so ApplyPlacement leaves scale unchanged unless a
        /// multiplier is set.
        /// </summary>
        [SerializeField] private Vector3 scaleMultiplier = Vector3.one;
        [SerializeField] private Animator characterAnimator;
        [Header("Production attachment anchors")]
        [SerializeField] private Transform groundAnchor;
        [SerializeField] private Transform centerVfxAnchor;
        [SerializeField] private Transform hitVfxAnchor;
        [SerializeField] private Transform headAnchor;
        [SerializeField] private Transform leftHandSocket;
        [SerializeField] private Transform rightHandSocket;
        [SerializeField] private Transform leftFootSocket;
        [SerializeField] private Transform rightFootSocket;
        [SerializeField] private Transform leftWeaponTip;
        [SerializeField] private Transform rightWeaponTip;
        [SerializeField, HideInInspector] private bool usePrototypeTint;
        [SerializeField, HideInInspector] private Color prototypeTint = Color.white;

        /// <summary>
        /// Without an assigned animator, every read searches this object and its children again;
        /// the result is not cached.
        /// </summary>
        public Animator Animator => characterAnimator != null ? characterAnimator : GetComponentInChildren<Animator>();
        public Transform GroundAnchor => groundAnchor != null ? groundAnchor : transform;
        public Transform CenterVfxAnchor => centerVfxAnchor != null ? centerVfxAnchor : transform;
        /// <summary>
        /// Falls back through CenterVfxAnchor, so with neither anchor assigned, hit effects attach
        /// at the model root.
        /// </summary>
        public Transform HitVfxAnchor => hitVfxAnchor != null ? hitVfxAnchor : CenterVfxAnchor;
        public Transform HeadAnchor => headAnchor != null ? headAnchor : transform;
        /// <summary>
        /// Hand, foot and weapon-tip getters have no fallback and return null when unassigned.
        /// </summary>
        public Transform LeftHandSocket => leftHandSocket;
        public Transform RightHandSocket => rightHandSocket;
        public Transform LeftFootSocket => leftFootSocket;
        public Transform RightFootSocket => rightFootSocket;
        public Transform LeftWeaponTip => leftWeaponTip;
        public Transform RightWeaponTip => rightWeaponTip;
        /// <summary>
        /// Reads the raw fields rather than the fallback getters, so the root standing in for an
        /// anchor does not count; one weapon tip of the two is enough.
        /// </summary>
        public bool ProductionAttachmentContractReady => groundAnchor != null
            && centerVfxAnchor != null
            && hitVfxAnchor != null
            && headAnchor != null
            && leftHandSocket != null
            && rightHandSocket != null
            && leftFootSocket != null
            && rightFootSocket != null
            && (leftWeaponTip != null || rightWeaponTip != null);
        /// <summary>
        /// Goes through the Animator property, so an animator found by the child search passes even
        /// if none was assigned.
        /// </summary>
        public bool BindingOwnershipContractReady => Animator != null
            && IsOwned(Animator.transform)
            && IsOwned(groundAnchor)
            && IsOwned(centerVfxAnchor)
            && IsOwned(hitVfxAnchor)
            && IsOwned(headAnchor)
            && IsOwned(leftHandSocket)
            && IsOwned(rightHandSocket)
            && IsOwned(leftFootSocket)
            && IsOwned(rightFootSocket)
            && (IsOwned(leftWeaponTip) || IsOwned(rightWeaponTip));
        public bool UsePrototypeTint => usePrototypeTint;
        public Color PrototypeTint => prototypeTint;

        public void AssignAnimator(Animator animator) => characterAnimator = animator;
        /// <summary>
        /// Leaves the hit anchor, feet and weapon tips as they were; each has its own Assign
        /// method.
        /// </summary>
        public void AssignAnchors(Transform ground, Transform center, Transform head, Transform leftHand, Transform rightHand)
        {
            groundAnchor = ground;
            centerVfxAnchor = center;
            headAnchor = head;
            leftHandSocket = leftHand;
            rightHandSocket = rightHand;
        }
        public void AssignHitVfxAnchor(Transform hit) => hitVfxAnchor = hit;
        public void AssignFootSockets(Transform leftFoot, Transform rightFoot)
        {
            leftFootSocket = leftFoot;
            rightFootSocket = rightFoot;
        }
        public void AssignWeaponTips(Transform leftTip, Transform rightTip)
        {
            leftWeaponTip = leftTip;
            rightWeaponTip = rightTip;
        }
        /// <summary>
        /// Only turns the tint on; nothing here turns it off again.
        /// </summary>
        public void ConfigurePrototype(Color tint)
        {
            usePrototypeTint = true;
            prototypeTint = tint;
        }

        public void ApplyPlacement()
        {
            transform.localPosition = localPositionOffset;
            transform.localRotation = Quaternion.Euler(localEulerOffset);
            // Scale is multiplied, not replaced: two calls with a multiplier of 2 take a scale of
            // 1 to 4, while position and rotation are simply overwritten.
            transform.localScale = Vector3.Scale(transform.localScale, scaleMultiplier);
        }

        /// <summary>
        /// A null candidate is never owned; the object's own transform counts as owned.
        /// </summary>
        private bool IsOwned(Transform candidate) => candidate != null
            && (candidate == transform || candidate.IsChildOf(transform));
    }
}
