/*
 * Draws a screen-space locator for the local hero and up to two party actors. Each slot has a pin
 * at the actor's projected center, a text badge moved into a free lane and column, and a leader
 * line from the pin to the badge. LateUpdate hides everything while play is blocked, binds actors
 * to slots, and sizes every eligible badge before it places any. This order lets each placement
 * avoid all pins and the badges already placed. Placement ends by stamping
 * completedPlacementFrame, and the route-reservation queries answer only in that same frame. The
 * rest are development checks and read-only diagnostics over the same slot state, plus
 * separating-axis overlap math for rotated line quads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace Bririno.Ascent
{
    /// <summary>
    /// Order 100 runs this LateUpdate after the LateUpdate of scripts at the default order 0, so
    /// anything they move is already in place when the pins are projected.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class ProtectedCharacterLocatorHud : MonoBehaviour
    {
        /// <summary>
        /// Time in unscaled seconds that an actor's locator stays shown after its last occlusion.
        /// </summary>
        public const float ClearSightHoldSeconds=0.14f;
        /// <summary>
        /// Supplies the player, its presentation target and all the pause and transition flags; a
        /// null game blocks every frame.
        /// </summary>
        private AscentGame game;
        /// <summary>
        /// Fetched from this GameObject on first use; while it is null, every overlap test against
        /// the other HUD elements is skipped and placement only avoids the locator's own pins and
        /// badges.
        /// </summary>
        private AscentWorldUi worldUi;
        /// <summary>
        /// Shared parent of all leader lines, kept as the first child of safeRoot so lines draw
        /// beneath the badges and the other HUD children.
        /// </summary>
        private RectTransform leaderLayer;
        /// <summary>
        /// Local space for pins, badge rects and bounds; LateUpdate returns right after clearing
        /// its counters while this is null.
        /// </summary>
        private RectTransform safeRoot;
        /// <summary>
        /// Its scaleFactor drives font and stroke sizes; a missing canvas counts as scale 1 and
        /// every use clamps the scale to at least 0.1.
        /// </summary>
        private Canvas parentCanvas;
        /// <summary>
        /// These five readouts are zeroed at the start of every LateUpdate and in OnDisable, so
        /// they describe only the latest completed frame.
        /// </summary>
        public int VisibleCount { get; private set; }
        /// <summary>
        /// One bit per shown actor's RoleId, e.g. a role whose value is 2 sets bit 4 (value 4).
        /// </summary>
        public int VisibleRoleMask { get; private set; }
        public bool LocalPlayerVisible { get; private set; }
        public int MergedTargetCount { get; private set; }
        public int MergedStatusCount { get; private set; }
        /// <summary>
        /// BindSlots puts the local player's visual in slot 0 every frame, and slots 1 and 2 hold
        /// party actors; entries stay null until Initialize or a development fixture fills them.
        /// </summary>
        private readonly Slot[] slots=new Slot[3];
        /// <summary>
        /// Scratch corners for ReadLineQuad when leader quads are reported to the world UI at the
        /// end of LateUpdate.
        /// </summary>
        private readonly Vector3[] lineContactCorners=new Vector3[4];
        /// <summary>
        /// Cleared to -1 at the start of each LateUpdate and set to Time.frameCount only when
        /// placement runs to the end; both reservation queries refuse to answer unless it equals
        /// the current frame.
        /// </summary>
        private int completedPlacementFrame=-1;
        /// <summary>
        /// Stamped as soon as LateUpdate passes the safeRoot check, even on blocked frames, so the
        /// development readers can run on frames where placement was skipped.
        /// </summary>
        public int DevelopmentPlacementFrame { get; private set; }=-1;
        /// <summary>
        /// Lane order for TryPlace. Lanes 0 to 3 sit above the pin and -1 to -3 below it, so the
        /// first three attempts prefer above.
        /// </summary>
        private static readonly int[] Lanes={0,1,2,-1,-2,3,-3};
        /// <summary>
        /// Horizontal steps in badge widths plus a 16-unit gap, tried from the center outward.
        /// </summary>
        private static readonly int[] Columns={0,-1,1,-2,2};
        private static readonly Vector2 BadgeSize=new Vector2(128,28),TargetBadgeSize=new Vector2(128,48);
        /// <summary>
        /// Computed once when the class loads; it is true only under ManualPlayReview with both
        /// command-line switches present, and it stops the targeted-badge height growth in phase 1.
        /// </summary>
        private static readonly bool DevelopmentTargetBadgeLegacyMergeFitControl=
            DevelopmentStorageScope.ManualPlayReview
            && System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-ascentTargetBadgeLocaleSmoke")>=0
            && System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-ascentTargetBadgeLegacyMergeFitControl")>=0;

        /// <summary>
        /// Per-actor state that survives across frames: the Cached fields decide whether label text
        /// must be rebuilt, and Lane and Column seed the next placement.
        /// </summary>
        private sealed class Slot
        {
            /// <summary>
            /// Badge and the pin live under Root, but Leader lives under leaderLayer, so every show
            /// or hide must toggle Root and Leader separately.
            /// </summary>
            public RectTransform Root,Badge,Leader;
            public Text Label;
            public Image Accent,Line,Background;
            public CharacterVisual Visual;
            /// <summary>
            /// Lane and column of the last successful placement; TryPlace tries them first, and
            /// Reset sets them back to 0.
            /// </summary>
            public int Lane,Column;
            public HeroRoleId CachedRole;
            public bool CachedLocal,LabelReady,Targeted,CachedTargeted,CachedCompactTarget;
            /// <summary>
            /// Badge rect without margin in safeRoot space. Later slots, DevelopmentValidateLayout
            /// and the world UI compare against it, but only while the badge is active.
            /// </summary>
            public Rect PlacedRect;
            /// <summary>
            /// Actor anchor projected into safeRoot local space this frame.
            /// </summary>
            public Vector2 PinPoint;
            /// <summary>
            /// Cleared for every slot at the start of phase 1 and set only after all visibility
            /// gates pass; phase 2 and the pin-cover test read it.
            /// </summary>
            public bool Eligible;
            /// <summary>
            /// Camera and anchor state taken when the pin was projected, which
            /// DevelopmentPinDriftDiagnostic compares with the live camera.
            /// </summary>
            public Vector3 SampledAnchor,SampledCameraPosition;
            public Quaternion SampledCameraRotation;
            public float SampledFieldOfView;
            /// <summary>
            /// Negative infinity makes the elapsed hold infinite, so an actor never seen occluded
            /// is not shown unless it is targeted.
            /// </summary>
            public float LastOccludedAt=float.NegativeInfinity;
            /// <summary>
            /// Empty means there is no merged companion status; several size, color and merge
            /// branches test Length &gt; 0.
            /// </summary>
            public string Status=string.Empty;
            public string CachedStatus=string.Empty;
        }
        /// <summary>
        /// Packs both quads and the padding so SeparatedOnAxis takes one ref argument;
        /// LayoutKind.Auto lets the runtime order the fields.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct QuadPair { public ProtectedCharacterLocatorHud.LineQuad First,Second; public float Padding; }
        /// <summary>
        /// Bundles the owner, the reference space and the candidate for ReservationHit.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ReservationQuery { public ProtectedCharacterLocatorHud Owner; public RectTransform Reference; public Rect Candidate; }
        /// <summary>
        /// Corners run A bottom-left, B top-left, C top-right, D bottom-right, in the order that
        /// RectTransform.GetWorldCorners returns and that RectQuad builds.
        /// </summary>
        public struct LineQuad
        {
            public Vector2 A,B,C,D;
            /// <summary>
            /// Requires finite corners, AB and AD longer than 0.001, edges that are not parallel,
            /// and C within 0.01 of B+D-A, which makes a parallelogram. RectQuad(0,0,10,2) passes
            /// with C=(0,2)+(10,0)-(0,0)=(10,2). The all-zero default fails.
            /// </summary>
            public bool Valid
            {
                get
                {
                    return Finite(A)&&Finite(B)&&Finite(C)&&Finite(D)&&
                        (B-A).sqrMagnitude>1e-6f&&(D-A).sqrMagnitude>1e-6f&&
                        Mathf.Abs(Cross(B-A,D-A))>1e-6f&&(C-(B+D-A)).sqrMagnitude<0.0001f;
                }
            }
            /// <summary>
            /// Rejects NaN and either infinity in both coordinates.
            /// </summary>
            private static bool Finite(Vector2 p)=>!float.IsNaN(p.x)&&!float.IsNaN(p.y)&&
                !float.IsInfinity(p.x)&&!float.IsInfinity(p.y);
            /// <summary>
            /// Z part of the 2D cross product; it is zero when the two edges are parallel.
            /// </summary>
            private static float Cross(Vector2 a,Vector2 b)=>a.x*b.y-a.y*b.x;
            public override string ToString()=>$"a:{A},b:{B},c:{C},d:{D}";
        }
        /// <summary>
        /// Projects the four corners with dot products and returns their interval along the axis.
        /// </summary>
        internal static void ProjectOnAxis(LineQuad q,Vector2 axis,out float min,out float max)
        {
            float a=Vector2.Dot(q.A,axis),b=Vector2.Dot(q.B,axis),c=Vector2.Dot(q.C,axis),d=Vector2.Dot(q.D,axis);
            min=Mathf.Min(Mathf.Min(a,b),Mathf.Min(c,d)); max=Mathf.Max(Mathf.Max(a,b),Mathf.Max(c,d));
        }
        /// <summary>
        /// Uses the edge's unit normal as the axis, so padding is measured in coordinate units. The
        /// strict less-than means touching intervals count as overlap: for [0,10] and [11,21] on x,
        /// padding 1 gives 11&lt;11 false (overlap), while 0.99 separates.
        /// </summary>
        static bool SeparatedOnAxis(Vector2 edge,ref QuadPair pair)
        {
            Vector2 axis=new Vector2(-edge.y,edge.x).normalized;
            float amin,amax,bmin,bmax;
            ProjectOnAxis(pair.First,axis,out amin,out amax); ProjectOnAxis(pair.Second,axis,out bmin,out bmax);
            return amax+pair.Padding<bmin||bmax+pair.Padding<amin;
        }
        /// <summary>
        /// Converts the world corners into reference's local space, which keeps rotation and
        /// non-uniform scale; the corners buffer must hold four entries for GetWorldCorners.
        /// </summary>
        public static LineQuad ReadLineQuad(RectTransform rect,RectTransform reference,Vector3[] corners)
        {
            rect.GetWorldCorners(corners);
            return new LineQuad{A=reference.InverseTransformPoint(corners[0]),B=reference.InverseTransformPoint(corners[1]),
                C=reference.InverseTransformPoint(corners[2]),D=reference.InverseTransformPoint(corners[3])};
        }
        /// <summary>
        /// Builds an axis-aligned quad in the A, B, C, D corner order.
        /// </summary>
        public static LineQuad RectQuad(Rect r)=>new LineQuad{A=r.min,B=new Vector2(r.xMin,r.yMax),
            C=r.max,D=new Vector2(r.xMax,r.yMin)};
        /// <summary>
        /// Separating-axis test for two parallelograms. Two normals per quad are enough because
        /// opposite edges are parallel, and the quads overlap only when no axis of the four
        /// separates them.
        /// </summary>
        public static bool LineQuadsOverlap(LineQuad a,LineQuad b,float padding=0)
        {
            QuadPair pair=new QuadPair{First=a,Second=b,Padding=padding};
            // An invalid quad or a negative, NaN or infinite padding reports no overlap instead of
            // throwing, so a default LineQuad never overlaps anything.
            if(!(pair.First.Valid&&pair.Second.Valid&&!float.IsNaN(pair.Padding)&&!float.IsInfinity(pair.Padding))||pair.Padding<0)return false;
            return !SeparatedOnAxis(pair.First.B-pair.First.A,ref pair)&&!SeparatedOnAxis(pair.First.D-pair.First.A,ref pair)&&
                !SeparatedOnAxis(pair.Second.B-pair.Second.A,ref pair)&&!SeparatedOnAxis(pair.Second.D-pair.Second.A,ref pair);
        }
        /// <summary>
        /// True when the candidate misses every visible badge grown by 8 and every visible leader
        /// grown by 4, taken as axis-aligned bounds in reference space. Rotated leaders therefore
        /// reserve their whole bounding box. It returns false when the component is off, when
        /// reference is null, or before this frame's placement has completed.
        /// </summary>
        public bool CompanionRouteReservationClear(Rect candidate,RectTransform reference)
        {
            ReservationQuery query=new ReservationQuery{Owner=this,Reference=reference,Candidate=candidate};
            if(!isActiveAndEnabled||completedPlacementFrame!=Time.frameCount||query.Reference==null)return false;
            foreach(Slot slot in slots)
            {
                // Skips null slots, slots without an actor and slots whose root is hidden.
                if(slot?.Visual==null||!slot.Root.gameObject.activeInHierarchy)continue;
                if(slot.Badge.gameObject.activeInHierarchy&&ReservationHit(slot.Badge,8,ref query))return false;
                if(slot.Leader.gameObject.activeInHierarchy&&ReservationHit(slot.Leader,4,ref query))return false;
            }
            return true;
        }
        /// <summary>
        /// Takes the min and max of the four corners in the reference space and pads them.
        /// Rect.Overlaps uses strict comparisons, so a candidate that only touches the padded box
        /// stays clear.
        /// </summary>
        private bool ReservationHit(RectTransform rect,float padding,ref ReservationQuery query)
        {
            rect.GetWorldCorners(routeReservationCorners);
            Vector2 low=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            Vector2 high=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            foreach(Vector3 c in routeReservationCorners)
            {
                Vector2 p=query.Reference.InverseTransformPoint(c);
                low=Vector2.Min(low,p); high=Vector2.Max(high,p);
            }
            return query.Candidate.Overlaps(UnityEngine.Rect.MinMaxRect(low.x-padding,low.y-padding,high.x+padding,high.y+padding));
        }
        /// <summary>
        /// Gives the same answer as CompanionRouteReservationClear, but caches each cue's padded
        /// bounds in the caller's snapshot. A search that queries many candidates in one frame then
        /// reads each transform once. Bounds are read at first use and reused for later queries
        /// with the same snapshot.
        /// </summary>
        public bool CompanionRouteReservationClearWithSnapshot(Rect candidate,
            RectTransform reference,ref RouteReservationSnapshot snapshot)
        {
            if(!isActiveAndEnabled||completedPlacementFrame!=Time.frameCount||reference==null)return false;
            // A default snapshot has no owner, so the first query always starts fresh, as does any
            // query from another frame, hud or reference space.
            if(snapshot.Owner!=this||snapshot.Reference!=reference||snapshot.Frame!=Time.frameCount)
                snapshot=new RouteReservationSnapshot{Owner=this,Reference=reference,Frame=Time.frameCount};
            // Counts only queries that pass the guards; early returns leave the snapshot
            // untouched.
            snapshot.Queries++;
            for(int i=0;i<slots.Length;i++)
            {
                Slot slot=slots[i];
                if(slot?.Visual==null||!slot.Root.gameObject.activeInHierarchy)continue;
                // RouteReservationAt returns a ref into the snapshot field for this slot and kind,
                // so the first capture is written back to the caller.
                if(slot.Badge.gameObject.activeInHierarchy&&RouteReservationHit(candidate,
                    slot.Badge,reference,8,ref RouteReservationAt(ref snapshot,i,true),ref snapshot))return false;
                if(slot.Leader.gameObject.activeInHierarchy&&RouteReservationHit(candidate,
                    slot.Leader,reference,4,ref RouteReservationAt(ref snapshot,i,false),ref snapshot))return false;
            }
            return true;
        }
        /// <summary>
        /// Captured stays false until the cue is visible during a query, so a hidden badge or line
        /// is never read.
        /// </summary>
        internal struct RouteReservationBounds
        {
            public bool Captured;
            public Rect Bounds;
        }
        /// <summary>
        /// Holds one badge and one line entry for each of the three slots; RouteReservationAt maps
        /// slot indexes to them.
        /// </summary>
        public struct RouteReservationSnapshot
        {
            internal ProtectedCharacterLocatorHud Owner;
            internal RectTransform Reference;
            internal int Frame;
            internal RouteReservationBounds Badge0,Line0,Badge1,Line1,Badge2,Line2;
            /// <summary>
            /// Queries counts accepted calls since the last restart, BoundsQueries counts per-cue
            /// tests, and BoundsReads counts transform reads.
            /// </summary>
            public int Queries,BoundsQueries,BoundsReads;
        }
        /// <summary>
        /// Frame, actor and component instance ids plus the label text as set and as rendered, for
        /// one actor's merged status.
        /// </summary>
        public struct DevelopmentStatusMergeWitness
        {
            public int Frame,Actor,Slot,Badge,Label,MeshFrame;
            public bool Visible,MeshMatches;
            public string Status,Copy,RenderedCopy;
        }
        /// <summary>
        /// Counter passed by ref through CheckSnapshot.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct SnapshotCheckCount { public int checks; }
        /// <summary>
        /// Counts first, then throws on a failed check, so a returned count means every check
        /// passed.
        /// </summary>
        private static void CheckSnapshot(bool valid,ref SnapshotCheckCount a)
        { a.checks++; if(!valid)throw new System.InvalidOperationException("Locator reservation snapshot mismatch"); }
        // Development-only route fixture seam.
        public void DevelopmentCompleteRouteFixtureFrame()
        { if(!Application.isPlaying||Bririno.Ascent.DevelopmentStorageScope.ManualPlayReview)completedPlacementFrame=Time.frameCount; }
        /// <summary>
        /// Runs only in edit mode or under ManualPlayReview. It replaces slot 0 with the given
        /// transforms and leaves slots 1 and 2 alone. Passing completed=false stamps -1, so
        /// reservation queries return false.
        /// </summary>
        public void DevelopmentBindRouteFixtureCue(RectTransform root,RectTransform badge,
            RectTransform line,CharacterVisual visual,bool completed=true)
        {
            if(Application.isPlaying&&!Bririno.Ascent.DevelopmentStorageScope.ManualPlayReview)return;
            slots[0]=new Slot{Root=root,Badge=badge,Leader=line,Visual=visual};
            worldUi=GetComponent<AscentWorldUi>();
            completedPlacementFrame=completed?Time.frameCount:-1;
        }
        /// <summary>
        /// Outside play mode it also calls OnDisable directly, so the same clean-up runs in edit
        /// mode.
        /// </summary>
        public void DevelopmentDisableRouteFixture()
        {
            if(Application.isPlaying&&!Bririno.Ascent.DevelopmentStorageScope.ManualPlayReview)return;
            enabled=false; if(!Application.isPlaying)OnDisable();
        }
        /// <summary>
        /// Finds the slot whose actor transform has the given instance id. It returns false when
        /// the component is off, when LateUpdate has not run this frame, or when no slot matches.
        /// MeshMatches requires the label's recorded mesh strings to equal the current text and the
        /// visible character count to equal the rendered length.
        /// </summary>
        public bool DevelopmentReadStatusMergeWitness(int actor,
            out DevelopmentStatusMergeWitness witness)
        {
            witness=default;
            if(!isActiveAndEnabled||DevelopmentPlacementFrame!=Time.frameCount)return false;
            foreach(Slot value in slots)
            {
                if(value?.Visual==null||((Object)value.Visual.transform).GetInstanceID()!=actor)continue;
                var localized=value.Label as LocalizedUiText;
                // A plain Text label falls back to its own text as the rendered copy.
                string rendered=localized?.RenderedText??value.Label.text;
                witness=new DevelopmentStatusMergeWitness{Frame=DevelopmentPlacementFrame,Actor=actor,
                    Slot=((Object)value.Root).GetInstanceID(),Badge=((Object)value.Badge).GetInstanceID(),
                    Label=((Object)value.Label).GetInstanceID(),Visible=value.Root.gameObject.activeInHierarchy&&
                        value.Badge.gameObject.activeInHierarchy&&value.Label.gameObject.activeInHierarchy,
                    Status=value.Status,Copy=value.Label.text,RenderedCopy=rendered,
                    MeshFrame=localized!=null?localized.DevelopmentMeshFrame:-1,
                    MeshMatches=localized!=null&&localized.DevelopmentMeshCanonical==value.Label.text&&
                        localized.DevelopmentMeshRendered==rendered&&
                        value.Label.cachedTextGenerator.characterCountVisible==rendered.Length};
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scratch corners shared by ReservationHit and RouteReservationHit; each call fills and
        /// reads them before returning.
        /// </summary>
        private readonly Vector3[] routeReservationCorners=new Vector3[4];
        /// <summary>
        /// Reads and pads a cue's bounds only on the first test with this snapshot. For example,
        /// three slots with badge and line visible cost six reads on the first query and none on
        /// later ones.
        /// </summary>
        private bool RouteReservationHit(Rect candidate,RectTransform rect,RectTransform reference,
            float padding,ref RouteReservationBounds item,ref RouteReservationSnapshot snapshot)
        {
            snapshot.BoundsQueries++;
            if(!item.Captured)
            {
                rect.GetWorldCorners(routeReservationCorners);
                Vector2 low=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
                Vector2 high=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
                foreach(Vector3 c in routeReservationCorners)
                {
                    Vector2 p=reference.InverseTransformPoint(c);
                    low=Vector2.Min(low,p); high=Vector2.Max(high,p);
                }
                item.Bounds=UnityEngine.Rect.MinMaxRect(low.x-padding,low.y-padding,high.x+padding,high.y+padding);
                item.Captured=true;
                snapshot.BoundsReads++;
            }
            return candidate.Overlaps(item.Bounds);
        }
        // Development-only. Compares the snapshot query with the plain query
        // on synthetic cues across scales, rotations and visibility states.
        public static int DevelopmentCompanionRouteReservationSnapshotChecks()
        {
            // Each CheckSnapshot call increments this, and it is the method's return value.
            SnapshotCheckCount counter=default;
            // One RectTransform object serves as both the 1920×1080 viewport and the HUD host, and
            // the finally block destroys it with every child.
            GameObject go=new GameObject("Locator reservation snapshot",typeof(RectTransform));
            int cases=0;
            try
            {
                RectTransform viewport=go.GetComponent<RectTransform>();
                viewport.sizeDelta=new Vector2(1920,1080);
                // Initialize is not called, so slots stay null until the loop below fills them
                // with bare transforms.
                ProtectedCharacterLocatorHud hud=go.AddComponent<ProtectedCharacterLocatorHud>();
                for(int cue=0;cue<3;++cue)
                {
                    GameObject patrol=new GameObject("Frozen locator actor",typeof(CharacterVisual));
                    patrol.transform.SetParent(go.transform);
                    // The reservation queries only test whether Visual is null, so the component
                    // can stay disabled.
                    patrol.GetComponent<CharacterVisual>().enabled=false;
                    RectTransform root=new GameObject("Cue",typeof(RectTransform)).GetComponent<RectTransform>();
                    root.SetParent(viewport,false);
                    root.anchoredPosition=new Vector2(-180+cue*180,0);
                    RectTransform badge=new GameObject("Badge",typeof(RectTransform)).GetComponent<RectTransform>();
                    badge.SetParent(root,false);
                    badge.anchoredPosition=new Vector2(0,40);
                    badge.sizeDelta=new Vector2(60,24);
                    RectTransform line=new GameObject("Outer line",typeof(RectTransform)).GetComponent<RectTransform>();
                    line.SetParent(root,false);
                    line.anchoredPosition=new Vector2(0,-40);
                    line.sizeDelta=new Vector2(100,8);
                    hud.slots[cue]=new Slot{Root=root,Badge=badge,Leader=line,
                        Visual=patrol.GetComponent<CharacterVisual>()};
                }
                // A 1×1 rect far to the right of every cue at any tested scale and angle, expected
                // clear in all cases.
                Rect proj=new Rect(800,400,1,1);
                // 3 scales × 3 angles × badge on/off × line on/off gives 36 cases.
                foreach(float scale in new[]{0.5f,1,1.5f})foreach(float angle in new[]{0f,17f,60f})
                foreach(bool badge in new[]{false,true})foreach(bool line in new[]{false,true})
                {
                    foreach(Slot slot in hud.slots)
                    {
                        slot.Root.localScale=Vector3.one*scale;
                        slot.Root.localRotation=Quaternion.Euler(0,0,angle);
                        slot.Badge.gameObject.SetActive(badge);
                        slot.Leader.gameObject.SetActive(line);
                    }
                    // Stamps completion by hand, because LateUpdate never ran for this object.
                    hud.completedPlacementFrame=Time.frameCount;
                    var snap=new ProtectedCharacterLocatorHud.RouteReservationSnapshot();
                    CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref snap)==
                        hud.CompanionRouteReservationClear(proj,viewport),ref counter);
                    // Each of the three slots adds one read per visible kind, e.g. badge and line
                    // both on give 6.
                    int reads=3*((badge?1:0)+(line?1:0));
                    CheckSnapshot(snap.BoundsReads==reads,ref counter);
                    // 2×2 probes at each badge center (y 40) and line center (y -40), tall boxes
                    // over each cue, an empty rect, a rect covering everything, and the far probe.
                    Rect[] candidates={new Rect(-181,39,2,2),new Rect(-181,-41,2,2),
                        new Rect(-1,39,2,2),new Rect(-1,-41,2,2),new Rect(179,39,2,2),
                        new Rect(179,-41,2,2),new Rect(-240,-100,120,200),
                        new Rect(-60,-100,120,200),new Rect(120,-100,120,200),
                        new Rect(Vector2.zero,Vector2.zero),new Rect(-1000,-1000,2000,2000),proj};
                    foreach(Rect candidate in candidates)
                    {
                        // Each candidate is asked twice so the second answer comes from cached
                        // bounds.
                        CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(candidate,viewport,ref snap)==
                            hud.CompanionRouteReservationClear(candidate,viewport),ref counter);
                        CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(candidate,viewport,ref snap)==
                            hud.CompanionRouteReservationClear(candidate,viewport),ref counter);
                    }
                    CheckSnapshot(snap.BoundsReads==reads,ref counter); // snapshot reused across clear queries
                    // Every query tests each visible cue, so per-cue tests are at least twice the
                    // reads by now.
                    CheckSnapshot(snap.BoundsQueries>=snap.BoundsReads*2,ref counter);
                    // Probes each captured box at its right edge, where strict overlap reports
                    // clear, then 0.001 inside it, where it hits; both answers must match the
                    // plain query.
                    for(int i=0;i<3;i++)foreach(bool isBadge in new[]{true,false})
                    {
                        ref ProtectedCharacterLocatorHud.RouteReservationBounds item=ref
                            RouteReservationAt(ref snap,i,isBadge); if(!item.Captured)continue;
                        Rect tangent=new Rect(item.Bounds.xMax,item.Bounds.center.y,1,1);
                        CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(tangent,viewport,ref snap)==
                            hud.CompanionRouteReservationClear(tangent,viewport),ref counter);
                        tangent.x-=0.001f;
                        CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(tangent,viewport,ref snap)==
                            hud.CompanionRouteReservationClear(tangent,viewport),ref counter);
                    }
                    cases++;
                }
                // Restores unrotated, unscaled cues with every part visible for the fixed
                // scenarios that follow.
                foreach(Slot slot in hud.slots){slot.Root.localScale=Vector3.one;
                    slot.Root.localRotation=Quaternion.identity;slot.Badge.gameObject.SetActive(true);
                    slot.Leader.gameObject.SetActive(true);}
                var before=new ProtectedCharacterLocatorHud.RouteReservationSnapshot();
                CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref before),ref counter);
                // A 1×1 rect at slot 0's badge center, so it must be blocked.
                Rect contact=new Rect(-180,40,1,1);
                CheckSnapshot(!hud.CompanionRouteReservationClearWithSnapshot(contact,viewport,ref before),ref counter);
                // Moves the badge from x -210..-150 to -110..-50, padded -118..-42, so the contact
                // rect at -180 is clear in a fresh snapshot.
                hud.slots[0].Badge.anchoredPosition+=Vector2.right*100;
                var after=new ProtectedCharacterLocatorHud.RouteReservationSnapshot();
                CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(contact,viewport,ref after),ref counter);
                // A moved badge yields new bounds in a fresh snapshot.
                CheckSnapshot(!after.Badge0.Bounds.Equals(before.Badge0.Bounds),ref counter);
                // A hidden badge is not captured.
                hud.slots[0].Badge.gameObject.SetActive(false);
                // Hiding the badge leaves Badge0 uncaptured and the contact rect clear.
                var hidden=new ProtectedCharacterLocatorHud.RouteReservationSnapshot();
                CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(contact,viewport,ref hidden)&&
                    !hidden.Badge0.Captured,ref counter);
                hud.completedPlacementFrame=Time.frameCount-1; // placement not completed this frame
                var missing=new ProtectedCharacterLocatorHud.RouteReservationSnapshot();
                CheckSnapshot(!hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing) &&
                    missing.BoundsReads==0,ref counter);
                // Null reference and disabled component return before any bounds work.
                hud.completedPlacementFrame=Time.frameCount;
                CheckSnapshot(!hud.CompanionRouteReservationClearWithSnapshot(proj,null,ref missing)&&
                    missing.BoundsReads==0,ref counter);
                // A disabled component fails isActiveAndEnabled before touching the snapshot.
                hud.enabled=false;
                CheckSnapshot(!hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing)&&
                    missing.BoundsReads==0,ref counter);
                hud.enabled=true;
                hud.completedPlacementFrame=Time.frameCount;
                // The guarded calls above left missing at its default, so this call starts it
                // fresh with Queries at 1.
                CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing),ref counter);
                // A stale frame, owner or reference restarts the snapshot.
                missing.Frame--;
                CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing)&&
                    missing.Queries==1,ref counter);
                missing.Owner=null; CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing)&&
                    missing.Queries==1,ref counter);
                missing.Reference=null; CheckSnapshot(hud.CompanionRouteReservationClearWithSnapshot(proj,viewport,ref missing)&&
                    missing.Queries==1,ref counter);
                // Only cases and checks are computed; the other key=value fields are fixed text,
                // and reaching this line means no check threw.
                Debug.Log($"[CompanionRouteLocatorSnapshotControls] cases={cases} "+
                    $"checks={counter.checks} passed=True originalPredicateCompared=True movedAndHiddenRefreshed=True "+
                    $"liveCompletionAndActivation=True originalGuardOrder=True paddingBadge=8 paddingLine=4 "+
                    $"conservativeAabb=True slots=3 perSearch=True syntheticUi=True actualCombat=False performanceBenchmark=False");
                return counter.checks;
            }
            finally{UnityEngine.Object.DestroyImmediate(go);}
        }
        /// <summary>
        /// Returns a ref into the caller's snapshot so captured bounds persist; any index other
        /// than 0 or 1 maps to slot 2.
        /// </summary>
        private static ref ProtectedCharacterLocatorHud.RouteReservationBounds RouteReservationAt(
            ref RouteReservationSnapshot snapshot,int index,bool badge)
        {
            if(index==0)return ref badge?ref snapshot.Badge0:ref snapshot.Line0;
            if(index==1)return ref badge?ref snapshot.Badge1:ref snapshot.Line1;
            return ref badge?ref snapshot.Badge2:ref snapshot.Line2;
        }
        /// <summary>
        /// True in the phase-2 case where the occlusion locator owns the local hero: slot 0's root
        /// is shown while its badge and leader are hidden.
        /// </summary>
        public bool DevelopmentLocalBadgeSuppressed { get { return LocalPlayerVisible&&slots[0].Root.gameObject.activeInHierarchy&&!slots[0].Badge.gameObject.activeInHierarchy&&!slots[0].Leader.gameObject.activeInHierarchy; } }
        /// <summary>
        /// Requires slot 0 to be targeted with a visible badge, an on-screen font size of at least
        /// 13.9, and text that fits its rect within 1 unit. At canvas scale 0.7, a font of 17 gives
        /// 11.9 and fails, while the compact size ceil(14/0.7)=20 gives 14 and passes.
        /// </summary>
        public bool DevelopmentLocalTargetReadable
        { get { return slots[0].Targeted&&slots[0].Badge.gameObject.activeInHierarchy&&
            slots[0].Label.fontSize*Mathf.Max(.1f,parentCanvas!=null?parentCanvas.scaleFactor:1)>=13.9f&&
            slots[0].Label.preferredWidth<=slots[0].Label.rectTransform.rect.width+1&&
            slots[0].Label.preferredHeight<=slots[0].Label.rectTransform.rect.height+1; } }
        /// <summary>
        /// Always true on mobile, where phase 1 skips status sizing. Every visible badge with a
        /// status must meet the font and fit tests, keep the status colors set in phase 1
        /// (background alpha 0.98, label red 0.96), show its leader, draw a stroke at least 1.9
        /// screen units thick, and sit inside a taller outline.
        /// </summary>
        public bool DevelopmentMergedStatusReadable
        {
            get
            {
                if(Application.isMobilePlatform)return true;
                foreach(Slot candidate in slots)
                {
                    if(candidate==null||!candidate.Root.gameObject.activeInHierarchy||
                        !candidate.Badge.gameObject.activeInHierarchy||candidate.Status.Length==0)continue;
                    if(candidate.Label.fontSize*Mathf.Max(.1f,
                        parentCanvas!=null?parentCanvas.scaleFactor:1)>=13.9f&&
                        candidate.Label.preferredWidth<=candidate.Label.rectTransform.rect.width+1&&
                        candidate.Label.preferredHeight<=candidate.Label.rectTransform.rect.height+1&&
                        candidate.Background.color.a>=.97f&&candidate.Label.color.r>=.95f&&
                        candidate.Leader.gameObject.activeInHierarchy&&
                        candidate.Line.rectTransform.rect.height*
                            Mathf.Max(.1f,parentCanvas!=null?parentCanvas.scaleFactor:1)>=1.9f&&
                        candidate.Leader.rect.height>candidate.Line.rectTransform.rect.height) continue;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Scratch corners for the development bounds readers.
        /// </summary>
        private readonly Vector3[] developmentCorners=new Vector3[4];
        /// <summary>
        /// Unpadded axis-aligned bounds of a rect's corners in reference space, the same box
        /// ReservationHit builds before padding.
        /// </summary>
        private static Rect DevelopmentCueBounds(RectTransform rect,RectTransform reference,Vector3[] corners)
        {
            rect.GetWorldCorners(corners);
            Vector2 low=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            Vector2 high=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            foreach(Vector3 c in corners)
            { Vector2 p=reference.InverseTransformPoint(c); low=Vector2.Min(low,p); high=Vector2.Max(high,p); }
            return UnityEngine.Rect.MinMaxRect(low.x,low.y,high.x,high.y);
        }
        /// <summary>
        /// Snapshot of one slot's cue geometry, with bounds and quads left at default for hidden
        /// parts.
        /// </summary>
        public struct DevelopmentCueReservation
        { public int Actor,Slot,Badge,Leader,Stroke; public bool BadgeVisible,LeaderVisible;
            public Rect BadgeBounds,LeaderBounds; public LineQuad LeaderQuad,StrokeQuad; public string Copy,RenderedCopy; }
        /// <summary>
        /// Clears the list even when it returns false. It keys on DevelopmentPlacementFrame, so on
        /// a blocked frame it returns true with an empty list. Hidden badges or leaders get default
        /// bounds and quads.
        /// </summary>
        public bool DevelopmentReadCueReservations(List<DevelopmentCueReservation> samples,RectTransform reference)
        {
            samples.Clear();
            if(!isActiveAndEnabled||DevelopmentPlacementFrame!=Time.frameCount||reference==null)return false;
            foreach(Slot slot in slots)
            {
                if(slot==null||slot.Visual==null||!slot.Root.gameObject.activeInHierarchy)continue;
                bool badge=slot.Badge.gameObject.activeInHierarchy;
                bool leader=slot.Leader.gameObject.activeInHierarchy;
                samples.Add(new DevelopmentCueReservation
                {
                    Actor=slot.Visual.transform.GetInstanceID(),Slot=slot.Root.GetInstanceID(),
                    Badge=slot.Badge.GetInstanceID(),
                    Leader=slot.Leader.GetInstanceID(),Stroke=slot.Line.rectTransform.GetInstanceID(),
                    BadgeVisible=badge,LeaderVisible=leader,
                    BadgeBounds=badge?DevelopmentCueBounds(slot.Badge,reference,developmentCorners):default,
                    LeaderBounds=leader?DevelopmentCueBounds(slot.Leader,reference,developmentCorners):default,
                    LeaderQuad=leader?ReadLineQuad(slot.Leader,reference,developmentCorners):default,
                    StrokeQuad=leader?ReadLineQuad(slot.Line.rectTransform,reference,developmentCorners):default,
                    Copy=slot.Label.text,
                    RenderedCopy=(slot.Label as LocalizedUiText)?.RenderedText ?? slot.Label.text
                });
            }
            return true;
        }
        /// <summary>
        /// The reference is scaled 0.5 at (100,50), but bounds are measured in its own local space,
        /// so the scale cancels. The 100×20 cue at (10,30) reads back as exactly that size, swaps
        /// to 20×100 at 90°, and becomes a square 120/√2 ≈ 84.85 wide at 45°.
        /// </summary>
        public static int DevelopmentCueReservationChecks()
        {
            GeometryCheckCount counter;
            var reference=new GameObject("Locator reservation reference",typeof(RectTransform)).GetComponent<RectTransform>();
            var cue=new GameObject("Locator reservation cue",typeof(RectTransform)).GetComponent<RectTransform>();
            counter.checks=0; Vector3[] corners=new Vector3[4];
            try
            {
                reference.position=new Vector3(100,50,0);reference.localScale=Vector3.one*0.5f;
                cue.SetParent(reference,false);
                cue.anchorMin=cue.anchorMax=cue.pivot=Vector2.one*0.5f;
                cue.sizeDelta=new Vector2(100,20);cue.anchoredPosition=new Vector2(10,30);
                Rect bounds=DevelopmentCueBounds(cue,reference,corners);
                CheckGeometry(Vector2.Distance(bounds.center,new Vector2(10,30))<0.001f,ref counter);
                CheckGeometry(Vector2.Distance(bounds.size,new Vector2(100,20))<0.001f,ref counter);
                cue.localRotation=Quaternion.Euler(0,0,90);
                bounds=DevelopmentCueBounds(cue,reference,corners);
                CheckGeometry(Vector2.Distance(bounds.center,new Vector2(10,30))<0.001f,ref counter);
                CheckGeometry(Vector2.Distance(bounds.size,new Vector2(20,100))<0.001f,ref counter);
                cue.localRotation=Quaternion.Euler(0,0,45);
                bounds=DevelopmentCueBounds(cue,reference,corners);
                CheckGeometry(Mathf.Abs(bounds.width-120/Mathf.Sqrt(2))<0.001f,ref counter);
                CheckGeometry(Mathf.Abs(bounds.height-bounds.width)<0.001f,ref counter);
                // A HUD without Initialize has only null slots. The first read fails because
                // DevelopmentPlacementFrame is still -1, yet it empties the list. After stamping,
                // it succeeds with no entries, and a null reference fails.
                var hud=reference.gameObject.AddComponent<ProtectedCharacterLocatorHud>();
                List<DevelopmentCueReservation> empty=new List<DevelopmentCueReservation>{new DevelopmentCueReservation()};
                CheckGeometry(!hud.DevelopmentReadCueReservations(empty,reference),ref counter);
                CheckGeometry(empty.Count==0,ref counter);
                hud.DevelopmentPlacementFrame=Time.frameCount;
                CheckGeometry(hud.DevelopmentReadCueReservations(empty,reference),ref counter);
                CheckGeometry(empty.Count==0,ref counter);
                CheckGeometry(!hud.DevelopmentReadCueReservations(empty,null),ref counter);
            }
            finally{UnityEngine.Object.DestroyImmediate(cue.gameObject);UnityEngine.Object.DestroyImmediate(reference.gameObject);}
            Debug.Log($"[LocatorReservationControls] checks={counter.checks} passed=True syntheticGeometry=True actualCombat=False");
            return counter.checks;
        }
        /// <summary>
        /// Counts, then throws on the first failure, like CheckSnapshot.
        /// </summary>
        static void CheckGeometry(bool valid,ref GeometryCheckCount a){a.checks++; if(!valid)throw new System.InvalidOperationException("Locator reservation geometry mismatch");}
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct GeometryCheckCount { public int checks; }
        /// <summary>
        /// Counts, then throws on the first failure, for the line quad checks.
        /// </summary>
        static void CheckLine(bool valid,ref LineCheckCount a){a.checks++; if(!valid)throw new System.InvalidOperationException("Line quad geometry mismatch");}
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)] private struct LineCheckCount { public int checks; }
        /// <summary>
        /// Checks the quad math. Padding is exact, touching quads overlap (unlike Rect.Overlaps), a
        /// probe inside a tilted quad's bounding box can still miss the quad, and invalid input
        /// reports no overlap.
        /// </summary>
        public static int DevelopmentLineGeometryChecks()
        {
            LineCheckCount counter;
            counter.checks=0;
            LineQuad horizontal=RectQuad(new Rect(0,0,10,2));
            CheckLine(horizontal.Valid,ref counter); CheckLine(LineQuadsOverlap(horizontal,horizontal),ref counter);
            LineQuad separated=RectQuad(new Rect(11,0,10,2));
            CheckLine(!LineQuadsOverlap(horizontal,separated),ref counter);
            CheckLine(LineQuadsOverlap(horizontal,separated,1f),ref counter); // padding is exact
            CheckLine(!LineQuadsOverlap(horizontal,separated,.99f),ref counter);
            CheckLine(LineQuadsOverlap(horizontal,RectQuad(new Rect(10,0,10,2))),ref counter); // tangent
            // A 45° strip with A(0,0), B(-1,1) and D(10,10), so C=B+D-A=(9,11) keeps it valid.
            LineQuad tilted=new LineQuad{A=new Vector2(0,0),B=new Vector2(-1,1),
                C=new Vector2(9,11),D=new Vector2(10,10)};
            // The probe lies inside the tilted quad's bounding box but outside the quad itself.
            LineQuad probe=RectQuad(new Rect(0,8,1,1));
            CheckLine(new Rect(-1,0,11,11).Overlaps(new Rect(0,8,1,1)),ref counter);
            CheckLine(!LineQuadsOverlap(tilted,probe),ref counter);
            CheckLine(!LineQuadsOverlap(probe,tilted),ref counter);
            CheckLine(LineQuadsOverlap(tilted,RectQuad(new Rect(4,4,2,2))),ref counter);
            CheckLine(!LineQuadsOverlap(new LineQuad(),horizontal),ref counter);
            // Negative, NaN and infinite padding each report no overlap even for quads 1 unit
            // apart.
            foreach(float bad in new[]{-1,float.NaN,float.PositiveInfinity})
                CheckLine(!LineQuadsOverlap(horizontal,separated,bad),ref counter);
            // Narrow strips whose x ranges -15.48..-7.48 and -15.09..-7.09 overlap while one spans
            // the other's height; shifting the second to x 0..8 must separate them.
            LineQuad discAngled=RectQuad(new Rect(-15.48f,-42.16f,8,26));
            LineQuad rayAxis=RectQuad(new Rect(-15.09f,-96.79f,8,127));
            CheckLine(LineQuadsOverlap(discAngled,rayAxis),ref counter);
            CheckLine(LineQuadsOverlap(RectQuad(new Rect(-13.48f,-42.16f,4,26)),RectQuad(new Rect(-13.09f,-96.79f,4,127))),ref counter);
            CheckLine(!LineQuadsOverlap(discAngled,RectQuad(new Rect(0,-96.79f,8,127))),ref counter);
            // The reference is rotated 17° and scaled 0.5 by 0.75, and ReadLineQuad must remove
            // both. The stroke reads back centered at (90,-10), 160 long along AD and 8 thick
            // along AB.
            var root=new GameObject("Line geometry reference",typeof(RectTransform)).GetComponent<RectTransform>();
            var stroke=new GameObject("Line geometry cue",typeof(RectTransform)).GetComponent<RectTransform>();
            try
            {
                root.position=new Vector3(100,50,0);root.localRotation=Quaternion.Euler(0,0,17);
                root.localScale=new Vector3(0.5f,0.75f,1);
                stroke.SetParent(root,false);stroke.anchorMin=stroke.anchorMax=stroke.pivot=Vector2.one*0.5f;
                stroke.sizeDelta=new Vector2(160,8);stroke.anchoredPosition=new Vector2(90,-10);
                stroke.localRotation=Quaternion.Euler(0,0,5.4f);
                var corners=new Vector3[4];
                LineQuad reservation=ReadLineQuad(stroke,root,corners);
                CheckLine(reservation.Valid,ref counter);
                CheckLine(Vector2.Distance((reservation.A+reservation.C)*.5f,stroke.anchoredPosition)<.001f,ref counter);
                CheckLine(Mathf.Abs(Vector2.Distance(reservation.A,reservation.D)-160)<.001f,ref counter);
                CheckLine(Mathf.Abs(Vector2.Distance(reservation.A,reservation.B)-8)<.001f,ref counter);
                CheckLine(LineQuadsOverlap(reservation,RectQuad(new Rect(88,-12,4,4))),ref counter);
                // A probe about 15 units above the stroke's left end, which is rotated 5.4°, must
                // not overlap it.
                CheckLine(!LineQuadsOverlap(reservation,RectQuad(new Rect(10,-2,4,4))),ref counter);
            }
            finally{UnityEngine.Object.DestroyImmediate(stroke.gameObject);UnityEngine.Object.DestroyImmediate(root.gameObject);}
            Debug.Log($"[LineGeometryControls] checks={counter.checks} passed=True syntheticGeometry=True actualCombat=False "+
                "reservationRulesUnchanged=True optionalContactGuardSeparate=True");
            return counter.checks;
        }

        /// <summary>
        /// Restores the boss overhead badges, hides every built slot and the companion routes, and
        /// zeroes the readouts. Reservation queries already fail here because isActiveAndEnabled is
        /// false.
        /// </summary>
        void OnDisable()
        {
            BossFissureTargetIndicator.RestoreOverheadBadges();
            foreach(Slot slot in slots)if(slot!=null&&slot.Root!=null&&slot.Leader!=null)Reset(slot);
            worldUi?.HideCompanionRoutes();
            VisibleCount=0;VisibleRoleMask=0;LocalPlayerVisible=false;MergedTargetCount=0;MergedStatusCount=0;
        }
        /// <summary>
        /// Builds the HUD under parent: a leader layer as its first child, then three hidden slots.
        /// Each slot has a root with a non-raycasting CanvasGroup, a dark outline with a colored
        /// stroke under the leader layer, a badge with background and label, and a 9×9 pin turned
        /// 45°. It must run before the first LateUpdate that finds safeRoot set.
        /// </summary>
        public void Initialize(Bririno.Ascent.AscentGame targetGame,RectTransform parent,Font font)
        {
            game=targetGame; safeRoot=parent; parentCanvas=parent.GetComponentInParent<Canvas>(true);
            leaderLayer=Rect("Locator Leaders",parent,Vector2.zero); leaderLayer.SetAsFirstSibling();
            for(int i=0;i<slots.Length;i++)
            {
                var root=Rect("Protected Character Locator "+i,parent,Vector2.zero);
                // Locator graphics never block clicks, which DevelopmentValidateLayout also
                // checks.
                var group=root.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts=false;group.interactable=false;
                var outline=Rect("Identity Leader",leaderLayer,Vector2.zero);
                var depth=outline.gameObject.AddComponent<Image>();depth.color=new Color(.008f,.012f,.025f,.92f);depth.raycastTarget=false;
                var stroke=Rect("Role Leader",outline,Vector2.zero);
                var brush=stroke.gameObject.AddComponent<Image>();brush.raycastTarget=false;
                var badge=Rect("Identity",root,BadgeSize);
                var background=badge.gameObject.AddComponent<Image>();background.color=new Color(.012f,.02f,.055f,.94f);background.raycastTarget=false;
                var text=Rect("Role",badge,BadgeSize);var label=text.gameObject.AddComponent<LocalizedUiText>();label.font=AscentUiFonts.Emphasis;label.fontSize=17;
                label.fontStyle=FontStyle.Normal;label.supportRichText=false;label.lineSpacing=1.05f;label.alignment=TextAnchor.MiddleCenter;
                label.raycastTarget=false;
                var pin=Rect("Position Pin",root,new Vector2(9,9));pin.localRotation=Quaternion.Euler(0,0,45);
                var pinImage=pin.gameObject.AddComponent<Image>();pinImage.raycastTarget=false;
                slots[i]=new Slot{Root=root,Badge=badge,Leader=outline,Label=label,Accent=pinImage,Line=brush,Background=background};
                // Everything starts hidden; LateUpdate turns a slot on only after it is projected
                // and placed.
                root.gameObject.SetActive(false);outline.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Centered anchors and pivot make anchoredPosition the rect's center in parent space,
        /// which all the placement and bounds math relies on.
        /// </summary>
        static RectTransform Rect(string name,Transform parent,Vector2 size)
        {var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false);r.anchorMin=r.anchorMax=r.pivot=new Vector2(.5f,.5f);r.sizeDelta=size;return r;}

        /// <summary>
        /// Hides the slot, ends any occlusion hold and makes the next placement start at lane 0,
        /// column 0; the bound actor is kept.
        /// </summary>
        static void Reset(Slot slot)
        { slot.Root.gameObject.SetActive(false); slot.Leader.gameObject.SetActive(false); slot.LastOccludedAt=float.NegativeInfinity; slot.Lane=0; slot.Column=0; }
        /// <summary>
        /// Slot 0 follows the local player, and a change resets it and marks its label stale. Slots
        /// 1 and 2 are released when they hold the local player, a non-party actor or an actor no
        /// longer active. Unbound party actors then fill free slots in ActiveVisuals order, kept
        /// actors keep their slot, and party actors beyond two get none.
        /// </summary>
        void BindSlots()
        {
            var local=game.Player.GetComponent<CharacterVisual>();
            if(slots[0].Visual!=local){Reset(slots[0]);slots[0].Visual=local;slots[0].LabelReady=false;}
            for(int i=1;i<slots.Length;i++) if(slots[i].Visual==local||!IsPartyActor(slots[i].Visual)||!CharacterVisual.ActiveVisuals.Contains(slots[i].Visual)) { Reset(slots[i]);slots[i].Visual=null;slots[i].LabelReady=false; }
            foreach(var visual in CharacterVisual.ActiveVisuals)
            {
                if(!IsPartyActor(visual)||visual==local||visual==slots[1].Visual||visual==slots[2].Visual)continue;
                for(int i=1;i<slots.Length;i++)if(slots[i].Visual==null){slots[i].Visual=visual;slots[i].LabelReady=false;break;}
            }
        }
        /// <summary>
        /// An actor counts as party when it carries either a CoopCompanion or a CoopNetworkPlayer.
        /// </summary>
        static bool IsPartyActor(CharacterVisual visual)=>visual!=null&&
            (visual.GetComponent<CoopCompanion>()!=null||visual.GetComponent<CoopNetworkPlayer>()!=null);
        /// <summary>
        /// Runs once per frame and produces the whole layout.
        /// </summary>
        void LateUpdate()
        {
            // Clearing completion first means any early return leaves the reservation queries
            // answering false for this frame.
            completedPlacementFrame=-1;VisibleCount=0;VisibleRoleMask=0;LocalPlayerVisible=false;MergedTargetCount=0;MergedStatusCount=0;
            // Overhead target badges are restored every frame and merged again in phase 2 only for
            // slots that are still shown and targeted.
            BossFissureTargetIndicator.RestoreOverheadBadges();
            if(safeRoot==null)return;
            DevelopmentPlacementFrame=Time.frameCount;
            if(leaderLayer!=null&&leaderLayer.GetSiblingIndex()!=0)leaderLayer.SetAsFirstSibling();
            var camera=Camera.main;
            // Suppress the per-actor identity cues while a menu, transition or presentation is showing.
            bool blocked=game==null||game.Player==null||camera==null||game.IsPaused||game.ChoosingHero||game.ChoosingRoute||
                game.IsHeroIntroPlaying||game.IsRoomTransitioning||game.IsBossPresentationPlaying||
                game.IsRunOver||game.IsRunComplete||game.Player.ShowUpgradeChoices||game.IsSharedDecisionPending||
                (NetworkSessionLauncher.Active?.IsRecoveryTransitionVisible??false);
            // A blocked frame hides every slot and the routes; DevelopmentPlacementFrame is
            // already stamped, but completion stays -1.
            if(blocked){foreach(Slot slot in slots)Reset(slot);worldUi?.HideCompanionRoutes();return;}
            BindSlots();
            if(worldUi==null)worldUi=GetComponent<AscentWorldUi>();
            var boss=game.Player.PresentationTarget;
            EnemyVisual bossVisual=boss!=null?boss.GetComponent<EnemyVisual>():null;
            // Viewport in safeRoot local space, shared by the edge tests and TryPlace.
            Rect viewport=safeRoot.rect;
            // All badges are sized here before phase 2 places any, because TryPlace checks the
            // pins of every eligible slot.
            for(int i=0;i<slots.Length;i++) // phase 1: projected anchors, stabilized target identity
            {
                Slot slot=slots[i];var visual=slot.Visual;slot.Eligible=false;
                if(visual==null||!visual.isActiveAndEnabled||!visual.VisibilityMarkerAllowed) {Reset(slot);continue;}
                Vector3 anchor=visual.CenterVfxPosition;Vector3 screen=camera.WorldToScreenPoint(anchor);
                // The actor must be farther from the camera than the near plane, inside
                // Screen.safeArea, and at least 7 units inside the viewport, which is half the
                // 14-unit pin box.
                if(screen.z<=camera.nearClipPlane||!Screen.safeArea.Contains(screen)||!RectTransformUtility.ScreenPointToLocalPointInRectangle(safeRoot,screen,null,out Vector2 point)||point.x<viewport.xMin+7||point.x>viewport.xMax-7||point.y<viewport.yMin+7||point.y>viewport.yMax-7) {Reset(slot);continue;}
                slot.Targeted=BossFissureTargetIndicator.IsTargeting(visual.transform);
                if(EnemyVisual.ProtectedEnemyOccludes(camera.transform.position,visual.CenterVfxPosition,bossVisual))
                    slot.LastOccludedAt=Time.unscaledTime;
                // A targeted actor is always shown. Otherwise the actor is shown while occluded and
                // until ClearSightHoldSeconds have passed since the last occlusion, which keeps the
                // badge from flickering along occluder edges.
                bool shown=slot.Targeted||Time.unscaledTime-slot.LastOccludedAt<=ClearSightHoldSeconds;
                if(!shown) {Reset(slot);continue;}
                // The camera samples taken here let DevelopmentPinDriftDiagnostic separate actor
                // motion from camera motion.
                slot.PinPoint=point; slot.Eligible=true;
                slot.SampledAnchor=anchor;
                slot.SampledCameraPosition=camera.transform.position;
                slot.SampledCameraRotation=camera.transform.rotation;
                slot.SampledFieldOfView=camera.fieldOfView;
                var companion=visual.GetComponent<CoopCompanion>();
                // Empty for actors without a CoopCompanion, so those badges show identity only.
                slot.Status=CompanionStatus(companion);
                // Only the local slot, when targeted without a status on desktop at canvas scale
                // below 0.85, uses the one-line compact label.
                bool compactTarget=i==0&&slot.Targeted&&slot.Status.Length==0&&!Application.isMobilePlatform&&parentCanvas!=null&&parentCanvas.scaleFactor<.85f;
                // Merged-status styling applies only on non-mobile platforms.
                bool results=slot.Status.Length>0&&!Application.isMobilePlatform;
                // Aims for about 14 units on screen: scale 0.5 gives ceil(28)=28, scale 1 gives 14
                // raised to 17, and scale 0.25 gives 56 capped at 32.
                slot.Label.fontSize=results||compactTarget?Mathf.Clamp(Mathf.CeilToInt(
                    14f/Mathf.Max(.1f,parentCanvas!=null?parentCanvas.scaleFactor:1)),17,32):17;
                // The text is rebuilt only when role, local flag, target state, status or compact
                // mode changed, or the label was never built.
                bool stale=!slot.LabelReady||slot.CachedRole!=visual.RoleId||slot.CachedLocal!=(i==0)||
                    slot.CachedTargeted!=slot.Targeted||slot.CachedStatus!=slot.Status||slot.CachedCompactTarget!=compactTarget;
                if(stale)
                {   // identity text and accent are cached; rebuilt only when their inputs change
                    HeroRoleDefinition role=HeroRoleCatalog.Get(visual.RoleId);
                    slot.Label.text=IdentityText(visual.RoleId,i==0,slot.Targeted,slot.Status,compactTarget);
                    ((Graphic)slot.Accent).color=role.AccentColor;
                    ((Graphic)slot.Line).color=new Color(role.AccentColor.r,role.AccentColor.g,role.AccentColor.b,.8f);
                    slot.CachedRole=visual.RoleId;
                    slot.CachedLocal=i==0;
                    slot.CachedTargeted=slot.Targeted; slot.LabelReady=true;
                    slot.CachedStatus=slot.Status;slot.CachedCompactTarget=compactTarget;
                }
                ((Graphic)slot.Label).color=results?new Color(.96f,.98f,1):Color.Lerp(HeroRoleCatalog.Get(visual.RoleId).AccentColor,Color.white,.55f);
                ((Graphic)slot.Background).color=results?new Color(.012f,.018f,.035f,.98f):new Color(.012f,.02f,.055f,.94f);
                // Overflow is on so preferredWidth measures the unwrapped line; wrapping is turned
                // back on before the final height is read.
                slot.Label.horizontalOverflow=HorizontalWrapMode.Overflow;
                // Compact badges fit the text plus 24 wide and at least 36 high. Status badges
                // clamp text width plus 24 to 144..min(320, viewport-16) with height 68 when
                // targeted, else 48; e.g. a 100-wide status becomes 144. Other badges use the
                // fixed sizes.
                Vector2 size=compactTarget?new Vector2(Mathf.Ceil(slot.Label.preferredWidth)+24,Mathf.Max(36,Mathf.Ceil(slot.Label.preferredHeight)+12)):slot.Status.Length>0
                        ?new Vector2(Mathf.Clamp(Mathf.Ceil(slot.Label.preferredWidth)+24,144,Mathf.Min(320,viewport.width-16)),slot.Targeted?68:48)
                    :slot.Targeted?TargetBadgeSize:BadgeSize;
                slot.Label.horizontalOverflow=HorizontalWrapMode.Wrap;
                ((Graphic)slot.Label).rectTransform.sizeDelta=size;
                // Preferred height is measured with wrapping at the width just set, so a targeted
                // label whose wrapped text exceeds the box grows below, unless the debug switch is
                // on.
                bool legacyFit=slot.Targeted&&slot.Label.preferredHeight>size.y;
                if(DevelopmentTargetBadgeLegacyMergeFitControl)legacyFit=false;
                // Status badges always grow to fit their wrapped text plus 12.
                if(slot.Status.Length>0||legacyFit)size.y=Mathf.Max(size.y,Mathf.Ceil(slot.Label.preferredHeight)+12);
                slot.Badge.sizeDelta=size;
                ((Graphic)slot.Label).rectTransform.sizeDelta=size;
            }
            // Slots are placed in index order, so slot 0 chooses first and later slots avoid the
            // badges already placed.
            for(int i=0;i<slots.Length;i++) // phase 2: overlap-aware badge placement and leader lines
            {
                Slot slot=slots[i]; if(!slot.Eligible)continue;
                var visual=slot.Visual;Vector2 point=slot.PinPoint;
                if(i==0&&!slot.Targeted&&worldUi!=null&&worldUi.LocalHeroOcclusionLocatorActive)
                {   // the occlusion locator owns the local hero's UI; pin only, no badge or leader
                    slot.Root.anchoredPosition=point;slot.Badge.gameObject.SetActive(false);
                    slot.Leader.gameObject.SetActive(false);
                    // The pin stays hidden when its 14-unit box would cover a rescue label.
                    slot.Accent.enabled=!worldUi.OverlapsRescueLabel(new Rect(point-Vector2.one*7,Vector2.one*14),safeRoot);
                    slot.Root.gameObject.SetActive(true);VisibleCount++;VisibleRoleMask|=1<<(int)visual.RoleId;LocalPlayerVisible=true;
                    continue;
                }
                slot.Badge.gameObject.SetActive(true);
                // With no free position, the whole slot hides for this frame, pin included.
                if(!TryPlace(i,point,viewport,out Vector2 center)) {slot.Root.gameObject.SetActive(false);slot.Leader.gameObject.SetActive(false);continue;}
                // The badge is a child of the root, so its position is the offset from the pin.
                slot.Root.anchoredPosition=point;slot.Badge.anchoredPosition=center-point;
                Rect pin=new Rect(point-Vector2.one*7,Vector2.one*14);
                slot.Accent.enabled=worldUi==null||!worldUi.OverlapsRescueLabel(pin,safeRoot);
                // The leader starts at the pin and stops at the badge edge.
                float spacing=slot.Badge.sizeDelta.y*.5f;
                Vector2 delta=center-point+new Vector2(0,center.y>=point.y?-spacing:spacing);
                float scaleFactor=Mathf.Max(.1f,parentCanvas!=null?parentCanvas.scaleFactor:1);
                // At scale 1 the colored line is 2 thick inside a 4-thick dark outline. At scale
                // 0.5 they double to 4 and 8, keeping about 2 screen units of line and 1 of border
                // per side.
                float leaderWidth=Mathf.Clamp(Mathf.Ceil(2/scaleFactor),2,5);
                float strokeWidth=Mathf.Clamp(Mathf.Ceil(1/scaleFactor),1,3);
                slot.Leader.anchoredPosition=point+delta*.5f;
                slot.Leader.sizeDelta=new Vector2(delta.magnitude,leaderWidth+strokeWidth*2);
                ((Graphic)slot.Line).rectTransform.sizeDelta=new Vector2(delta.magnitude,leaderWidth);
                slot.Leader.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg);
                slot.Root.gameObject.SetActive(true);slot.Leader.gameObject.SetActive(true);
                if(slot.Targeted)
                {
                    BossFissureTargetIndicator.MergeOverheadIntoLocator(visual.transform);MergedTargetCount++;
                }
                if(slot.Status.Length>0&&worldUi!=null)
                {
                    worldUi.SuppressMergedCompanionStatus(visual.transform);MergedStatusCount++;
                }
                VisibleCount++;VisibleRoleMask|=1<<(int)visual.RoleId;LocalPlayerVisible|=i==0;
            }
            // With every badge and leader final, the world UI drops companion leaders that would
            // cross them.
            if(worldUi!=null)worldUi.SuppressCompanionLeadersForOtherStatuses();
            if(worldUi!=null)foreach(Slot slot in slots)
                if(slot.Root.gameObject.activeInHierarchy&&slot.Badge.gameObject.activeInHierarchy)
                    worldUi.SuppressCompanionLeadersForLocatorBadge(slot.PlacedRect);
            if(worldUi!=null)foreach(Slot slot in slots)
                if(slot.Root.gameObject.activeInHierarchy&&slot.Leader.gameObject.activeInHierarchy)
                    worldUi.SuppressCompanionLeadersForLocatorLine(ReadLineQuad(slot.Leader,safeRoot,lineContactCorners));
            // Stamped only now, so CompleteCompanionRoutes and any later reservation query this
            // frame see the finished layout.
            completedPlacementFrame=Time.frameCount;
            worldUi?.CompleteCompanionRoutes(this);
        }
        /// <summary>
        /// Compact mode gives one line with the local prefix, role and target marker. Otherwise an
        /// optional local prefix and the role come first, with the target marker and then the
        /// status each on a new line.
        /// </summary>
        static string IdentityText(HeroRoleId role,bool local,bool targeted,string status,bool compact)
        {
            if(compact)return "나 · "+CombatHudText.RoleName(role)+" · 보스 표적";
            string identity=(local?"나 · ":string.Empty)+CombatHudText.RoleName(role)+(targeted?"\n보스 표적":string.Empty);
            return status.Length>0?identity+"\n"+status:identity;
        }
        /// <summary>
        /// Actors without a companion component get an empty status; the rest format their
        /// companion state through PartyHudText.
        /// </summary>
        static string CompanionStatus(CoopCompanion companion)
        {
            return companion==null?string.Empty:PartyHudText.CompanionStatus(
                companion.IsDowned,companion.IsGuarding,companion.IsPartyShielded,
                companion.PartyShieldRemaining,companion.HealthFraction);
        }
        // Tries the previous lane/column first, then every lane and column in order.
        bool TryPlace(int index,Vector2 point,Rect bounds,out Vector2 center)
        {
            Slot slot=slots[index];center=default;
            Vector2 size=slot.Badge.sizeDelta;float spacing=size.y*.5f;
            for(int attempt=-1;attempt<Lanes.Length*Columns.Length;attempt++)
            {
                int lane=attempt<0?slot.Lane:Lanes[attempt%Lanes.Length];
                int column=attempt<0?slot.Column:Columns[attempt/Lanes.Length];
                // Keeps at least 15 units between badge edge and pin. For a 28-high badge (spacing
                // 14), lane 0 centers at +29, lane 1 at +85, lane -1 at -29 and lane -3 at -141.
                float offset=lane>=0?spacing+15+lane*56:-spacing-15+(lane+1)*56;
                // A 128-wide badge moves 144 per column, and the center clamps inside the bounds,
                // so columns near an edge can repeat the same position.
                center=new Vector2(Mathf.Clamp(point.x+column*(size.x+16),bounds.xMin+size.x*.5f+4,bounds.xMax-size.x*.5f-4),point.y+offset);
                Rect rect=new Rect(center-size*.5f,size);
                if(rect.xMin<bounds.xMin+4||rect.xMax>bounds.xMax-4||rect.yMin<bounds.yMin+4||rect.yMax>bounds.yMax-4)continue;
                Rect reserved=new Rect(rect.x-4,rect.y-4,rect.width+8,rect.height+8);
                if(worldUi!=null&&worldUi.OverlapsRescueLabel(reserved,safeRoot))continue;
                if(worldUi!=null&&worldUi.OverlapsCompanionStatus(reserved,safeRoot,slot.Visual.transform))continue;
                if(worldUi!=null&&worldUi.OverlapsEncounterPanel(reserved))continue;
                if(worldUi!=null&&worldUi.OverlapsTargetLabel(reserved))continue;
                if(worldUi!=null&&worldUi.EnemyHealthBarAvoidanceEnabled&&worldUi.OverlapsEnemyHealthBars(reserved,safeRoot,8f))continue;
                if(worldUi!=null&&worldUi.OverlapsUrgentEncounterGuidance(reserved))continue;
                if(worldUi!=null&&worldUi.OverlapsLocalHeroOcclusionLocator(reserved))continue;
                if(worldUi!=null&&worldUi.OverlapsEdgeGuidance(reserved,null))continue;
                bool projected=false;Rect pinReserve=new Rect(rect.x-9,rect.y-9,rect.width+18,rect.height+18);
                // Each eligible slot's pin counts, its own included.
                foreach(Slot other in slots)if(other.Eligible&&pinReserve.Contains(other.PinPoint))projected=true;
                // Only earlier slots have a position this frame; an earlier slot that failed has a
                // hidden badge and is ignored.
                for(int previous=0;previous<index;previous++)if(slots[previous].Badge.gameObject.activeInHierarchy&&reserved.Overlaps(slots[previous].PlacedRect))projected=true;
                if(projected)continue;
                slot.Lane=lane;slot.Column=column;slot.PlacedRect=rect;return true;
            }
            return false;
        }
        /// <summary>
        /// Three roles × (4 statuses × local on/off × targeted on/off + 1 compact) gives 17 strings
        /// each, 51 in all.
        /// </summary>
        public static string[] DevelopmentIdentityCopy()
        {
            List<string> copy=new List<string>();
            foreach(HeroRoleId role in new[] {HeroRoleId.Lumi,HeroRoleId.Bram,HeroRoleId.Nox})
            {
                string[] statuses=
                {
                    string.Empty,
                    PartyHudText.CompanionStatus(false,true,false,0,1),
                    PartyHudText.CompanionStatus(false,false,true,2.7f,1),
                    PartyHudText.CompanionStatus(false,false,false,0,.5f)
                };
                foreach(string status in statuses)
                    foreach(bool local in new[]{false,true})
                        foreach(bool targeted in new[]{false,true})
                            copy.Add(IdentityText(role,local,targeted,status,false));
                copy.Add(IdentityText(role,true,true,string.Empty,true));
            }
            return copy.ToArray();
        }
        /// <summary>
        /// For each visible badge it counts one fixed status literal, leftover Hangul outside
        /// Korean, labels whose visible character count differs from the rendered text, and fonts
        /// other than the one the current language expects.
        /// </summary>
        public void DevelopmentLocalizationSample(out int visible,out int guarding,out int untranslated,out int incomplete,out int wrongFont)
        {
            visible=guarding=untranslated=incomplete=wrongFont=0;
            foreach(Slot slot in slots)
            {
                if(slot==null||!slot.Badge.gameObject.activeInHierarchy)continue;
                visible++;
                if(slot.Status=="방어 중")guarding++;
                string sample=slot.Label is LocalizedUiText localized?localized.RenderedText:slot.Label.text;
                if(GameLocalization.Current!=GameLanguage.Korean&&GameLocalization.HasHangul(sample))untranslated++;
                if(!(slot.Label is LocalizedUiText) || slot.Label.cachedTextGenerator.characterCountVisible!=sample.Length)incomplete++;
                Font expected=GameLocalization.Current==GameLanguage.Japanese?AscentUiFonts.Japanese:AscentUiFonts.Emphasis;
                if(slot.Label.font!=expected)wrongFont++;
            }
        }
        /// <summary>
        /// Rebuilds each visible badge rect from root plus badge offset and tests it with zero
        /// padding, while placement reserved 8.
        /// </summary>
        public void DevelopmentEnemyBarBadgeSample(out int visible,out int overlaps)
        {
            visible=overlaps=0;
            foreach(Slot slot in slots)
            {
                if(slot==null||!slot.Badge.gameObject.activeInHierarchy)continue;
                visible++;
                Vector2 center=slot.Root.anchoredPosition+slot.Badge.anchoredPosition;
                Rect bounds=new Rect(center-slot.Badge.rect.size*.5f,slot.Badge.rect.size);
                if(worldUi!=null&&worldUi.OverlapsEnemyHealthBars(bounds,safeRoot,0))overlaps++;
            }
        }
        /// <summary>
        /// Reports the shown slot whose pin is farthest from the actor's live projection.
        /// anchorScreenDelta is the actor's motion seen through the current camera, and
        /// cameraScreenDelta is the sampled anchor's shift from the old camera to the current one.
        /// </summary>
        public string DevelopmentPinDriftDiagnostic()
        {
            var camera=Camera.main;if(camera==null||safeRoot==null)return "camera-or-root-missing";
            string diagnostic=string.Empty;float greatest=0;
            foreach(Slot slot in slots)
            {
                if(!slot.Root.gameObject.activeInHierarchy||slot.Visual==null)continue;
                Vector3 current=slot.Visual.CenterVfxPosition;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safeRoot,camera.WorldToScreenPoint(current),null,out Vector2 currentLocal);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safeRoot,camera.WorldToScreenPoint(slot.SampledAnchor),null,out Vector2 sampledLocal);
                float error=Vector2.Distance(slot.Root.anchoredPosition,currentLocal);
                if(error<=greatest)continue;
                greatest=error;
                diagnostic=string.Format("role={0},error={1:0.00}px,anchorDelta={2:0.0000}m,anchorScreenDelta={3:0.00}px,cameraScreenDelta={4:0.00}px,cameraMove={5:0.0000}m,cameraRotate={6:0.000}deg,fovDelta={7:0.000}deg",
                    slot.Visual.RoleId,error,Vector3.Distance(slot.SampledAnchor,current),
                    Vector2.Distance(sampledLocal,currentLocal),Vector2.Distance(slot.PinPoint,sampledLocal),
                    Vector3.Distance(slot.SampledCameraPosition,camera.transform.position),
                    Quaternion.Angle(slot.SampledCameraRotation,camera.transform.rotation),
                    camera.fieldOfView-slot.SampledFieldOfView);
            }
            return diagnostic.Length>0?diagnostic:"no-visible-pin-drift";
        }
        /// <summary>
        /// Counts visible badges that touch urgent guidance, using the unpadded badge rect.
        /// </summary>
        public int DevelopmentUrgentGuidanceOverlaps()
        {
            if(worldUi==null)return 0;
            int overlaps=0;
            foreach(Slot slot in slots)
            {
                if(!slot.Badge.gameObject.activeInHierarchy)continue;
                Vector2 center=slot.Root.anchoredPosition+slot.Badge.anchoredPosition;
                Rect bounds=new Rect(center-slot.Badge.rect.size*.5f,slot.Badge.rect.size);
                if(worldUi.OverlapsUrgentEncounterGuidance(bounds))overlaps++;
            }
            return overlaps;
        }
        /// <summary>
        /// Counts visible badges that touch the encounter panel, using the unpadded badge rect.
        /// </summary>
        public int DevelopmentEncounterPanelOverlaps()
        {
            if(worldUi==null)return 0;
            int overlaps=0;
            foreach(Slot slot in slots)
            {
                if(!slot.Badge.gameObject.activeInHierarchy)continue;
                Vector2 center=slot.Root.anchoredPosition+slot.Badge.anchoredPosition;
                Rect bounds=new Rect(center-slot.Badge.rect.size*.5f,slot.Badge.rect.size);
                if(worldUi.OverlapsEncounterPanel(bounds))overlaps++;
            }
            return overlaps;
        }
        /// <summary>
        /// Counts visible badges that touch the target label, using the unpadded badge rect.
        /// </summary>
        public int DevelopmentTargetLabelOverlaps()
        {
            int overlaps=0;
            if(worldUi==null)return overlaps;
            foreach(Slot slot in slots)
            {
                if(!slot.Badge.gameObject.activeInHierarchy)continue;
                Vector2 center=slot.Root.anchoredPosition+slot.Badge.anchoredPosition;
                Rect bounds=new Rect(center-slot.Badge.rect.size*.5f,slot.Badge.rect.size);
                if(worldUi.OverlapsTargetLabel(bounds))overlaps++;
            }
            return overlaps;
        }
        /// <summary>
        /// Each shown slot can add two: one for its badge and one for an enabled pin box over a
        /// rescue label.
        /// </summary>
        public int DevelopmentRescueOverlaps()
        {
            int overlaps=0;
            if(worldUi==null)return overlaps;
            foreach(Slot slot in slots)if(slot.Root.gameObject.activeInHierarchy)
            {
                if(slot.Badge.gameObject.activeInHierarchy&&worldUi.OverlapsRescueLabel(
                    new Rect(slot.Root.anchoredPosition+slot.Badge.anchoredPosition-slot.Badge.rect.size*.5f,slot.Badge.rect.size),safeRoot))overlaps++;
                if(slot.Accent.enabled&&worldUi.OverlapsRescueLabel(new Rect(slot.PinPoint-Vector2.one*7,Vector2.one*14),safeRoot))overlaps++;
            }
            return overlaps;
        }
        /// <summary>
        /// Matches by substring within the label text of a shown slot bound to that actor.
        /// </summary>
        public bool DevelopmentHasMergedStatus(Transform actor,string status)
        {
            foreach(Slot slot in slots)
                if(slot.Root.gameObject.activeInHierarchy&&slot.Visual!=null&&slot.Visual.transform==actor&&slot.Label.text.Contains(status))return true;
            return false;
        }
        /// <summary>
        /// Logs the layout, localization and per-slot font and size readings without changing
        /// state, and passes only when the status is merged, the layout is valid and every label is
        /// complete.
        /// </summary>
        public bool DevelopmentTargetBadgeMergedReadout(Transform actor,string status)
        {
            bool visibleIdentityOwner=DevelopmentHasMergedStatus(actor,status);
            bool valid=DevelopmentValidateLayout(out float pinError,out int overlaps,out int covered);
            DevelopmentLocalizationSample(out int sampledVisible,out _,
                out int untranslated,out int incomplete,out int wrongFont);
            bool complete=sampledVisible>0&&untranslated==0&&incomplete==0&&wrongFont==0;
            Debug.Log($"[TargetBadgeMergedReadout] frame={Time.frameCount} language={GameLocalization.Code(GameLocalization.Current)} actor={actor.GetInstanceID()} status={visibleIdentityOwner} layout={valid} pinError={pinError:R} overlaps={overlaps} coveredPins={covered} visible={sampledVisible} untranslated={untranslated} incomplete={incomplete} wrongFont={wrongFont} meshReady={complete} readOnly=True");
            foreach(Slot slot in slots)
            {
                if(!slot.Root.gameObject.activeInHierarchy||slot.Visual==null)continue;
                var localized=slot.Label as LocalizedUiText;
                string rendered=localized?.RenderedText??slot.Label.text;
                Font expected=GameLocalization.Current==GameLanguage.Japanese?
                    AscentUiFonts.Japanese:AscentUiFonts.Emphasis;
                Debug.Log($"[TargetBadgeMergedSlot] frame={Time.frameCount} actor={slot.Visual.transform.GetInstanceID()} role={slot.Visual.RoleId} badgeVisible={slot.Badge.gameObject.activeInHierarchy} correctFont={slot.Label.font==expected} preferredWidth={slot.Label.preferredWidth:R} width={slot.Label.rectTransform.rect.width:R} preferredHeight={slot.Label.preferredHeight:R} height={slot.Label.rectTransform.rect.height:R} rendered=[{rendered.Replace("\n"," / ")}] readOnly=True");
            }
            return visibleIdentityOwner&&valid&&complete;
        }
        /// <summary>
        /// Re-runs the placement rules on the live layout. It checks bounds, HUD overlaps, text
        /// fit, font and glyphs, pin drift, pin visibility, raycast settings and leader layering.
        /// It passes only when all hold, no badges overlap, no pins are covered and drift is under
        /// 0.1.
        /// </summary>
        public bool DevelopmentValidateLayout(out float maxPinError,out int overlaps,out int coveredPins)
        {
            maxPinError=0;overlaps=0;coveredPins=0;bool valid=true;var camera=Camera.main;
            for(int index=0;index<slots.Length;index++)
            {
                Slot slot=slots[index];if(!slot.Root.gameObject.activeInHierarchy)continue;
                bool badgeVisible=slot.Badge.gameObject.activeInHierarchy;
                Vector2 center=slot.Root.anchoredPosition+slot.Badge.anchoredPosition;
                Rect current=new Rect(center-slot.Badge.rect.size*.5f,slot.Badge.rect.size);
                if(badgeVisible)
                {
                    valid&=safeRoot.rect.Contains(current.min)&&safeRoot.rect.Contains(current.max);
                    valid&=worldUi==null||!worldUi.OverlapsRescueLabel(current,safeRoot)&&
                        !worldUi.OverlapsCompanionStatus(current,safeRoot,slot.Visual.transform)&&
                        !worldUi.OverlapsEncounterPanel(current)&&
                        !worldUi.OverlapsTargetLabel(current)&&
                        (!worldUi.EnemyHealthBarAvoidanceEnabled||!worldUi.OverlapsEnemyHealthBars(current,safeRoot,0))&&
                        !worldUi.OverlapsUrgentEncounterGuidance(current)&&
                        !worldUi.OverlapsEdgeGuidance(current,null);
                    valid&=slot.Label.preferredWidth<=slot.Label.rectTransform.rect.width+1&&
                        slot.Label.preferredHeight<=slot.Label.rectTransform.rect.height+1&&
                        slot.Label.font==(GameLocalization.Current==GameLanguage.Japanese?AscentUiFonts.Japanese:AscentUiFonts.Emphasis);
                    string sample=(slot.Label as LocalizedUiText)?.RenderedText??slot.Label.text;
                    // Loads the glyphs into the font texture first so HasCharacter reflects
                    // dynamic fonts.
                    slot.Label.font.RequestCharactersInTexture(sample,slot.Label.fontSize,slot.Label.fontStyle);
                    foreach(char c in sample)if(!char.IsControl(c)&&!char.IsWhiteSpace(c)&&!slot.Label.font.HasCharacter(c))valid=false;
                }
                Vector3 live=camera.WorldToScreenPoint(slot.Visual.CenterVfxPosition);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(safeRoot,live,null,out Vector2 measuredPoint);
                maxPinError=Mathf.Max(maxPinError,Vector2.Distance(slot.Root.anchoredPosition,measuredPoint));
                bool expectedAccent=worldUi==null||!worldUi.OverlapsRescueLabel(
                    new Rect(measuredPoint-Vector2.one*7,Vector2.one*14),safeRoot);
                valid&=slot.Accent.enabled==expectedAccent;
                if(badgeVisible)
                {
                    // Uses the same earlier-slot rule as TryPlace, but without the 4-unit margin.
                    for(int previous=0;previous<index;previous++)if(slots[previous].Badge.gameObject.activeInHierarchy&&current.Overlaps(slots[previous].PlacedRect))overlaps++;
                    Rect requiredPin=new Rect(current.x-9,current.y-9,current.width+18,current.height+18);
                    foreach(Slot owner in slots)if(owner.Root.gameObject.activeInHierarchy&&requiredPin.Contains(owner.Root.anchoredPosition))coveredPins++;
                }
                else
                {
                    // A shown slot without a badge is valid only as the local hero under the
                    // occlusion locator, with its leader hidden.
                    valid&=index==0&&worldUi!=null&&worldUi.LocalHeroOcclusionLocatorActive&&!slot.Leader.gameObject.activeInHierarchy;
                }
                // Locator graphics never receive raycasts, and leaders sit beneath the world overlay.
                valid&=!slot.Root.GetComponent<CanvasGroup>().blocksRaycasts&&
                    !slot.Line.raycastTarget&&badgeVisible==slot.Leader.gameObject.activeInHierarchy;
                Transform overlay=safeRoot.Find("World Overlay");
                // Leaders must sit below a "World Overlay" child of safeRoot whenever one exists.
                valid&=overlay==null||slot.Leader.parent.GetSiblingIndex()<overlay.GetSiblingIndex();
                foreach(Graphic graphic in slot.Root.GetComponentsInChildren<Graphic>())valid&=!graphic.raycastTarget;
            }
            return valid&&overlaps==0&&coveredPins==0&&maxPinError<.1f;
        }
    }
}
