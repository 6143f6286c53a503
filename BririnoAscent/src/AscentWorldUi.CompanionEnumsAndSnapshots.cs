/*
 * Declares the nested flag sets, reason enums and value-type records for companion label
 * placement, routing and leader lines. The only member with a signature is the clearance
 * interface; everything else holds plain data. Several enums put a failure or "unavailable" member
 * first, so a zero-initialised record reads as that state.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Each member is its own bit, so blockers combine with bitwise OR, for example FixedHud |
        /// Target == 18. None is zero, so an empty set equals None.
        /// </summary>
        [Flags] public enum CompanionCandidateBlocks { None = 0, Companion = 1, FixedHud = 2, Subtitle = 4, Guide = 8, Target = 16, HealthBar = 32 }
        /// <summary>
        /// Being a struct, a default sample has zero counters, false flags and null Label and
        /// Leader references.
        /// </summary>
        private struct CompanionFirstSafeRenderSample {
            public int Checks;public int Frame;public string File;public string Row;public Text Label;public CompanionStatusLeader Leader;public bool Active;public bool Passed;public bool Routed;
        }
        /// <summary>
        /// Matched is member zero, so a default CompanionHistoryBreak or CompanionLaneHistory reads
        /// as Matched. Most other members share a name with a CompanionLaneHistory field, such as
        /// Frame, Room, Bounds or Copy.
        /// </summary>
        public enum CompanionHistoryBreak { Matched, Disabled, Unavailable, MissingHistory, Actor, Frame, Room, Camera, Screen, Bounds, Safe, PixelRect, Scale, Language, Copy, Size, FontSize, Lane, Horizontal, Vertical, Origin, UnknownGuard }private struct CompanionLaneHistory {public Transform Actor;public int Frame,Room,Camera,FontSize,Lane;public Vector2 Origin,Size;public Vector2Int Screen;public Rect Bounds,Safe,PixelRect;public float Scale,Horizontal,Vertical;public GameLanguage Language;public string Copy;public bool Reused,Merged;public bool OriginFineSelected;}
        /// <summary>
        /// Uses different bit values from CompanionCandidateBlocks: Target is 8 here and 16 there,
        /// and HealthBar is 16 here and 32 there. A plain cast between the two enums therefore
        /// changes meaning; only FixedHud (2) lines up.
        /// </summary>
        [Flags] public enum CompanionLeaderBlocks { None = 0, Bounds = 1, FixedHud = 2, Rescue = 4, Target = 8, HealthBar = 16, Subtitle = 32, Guide = 64, LocalHero = 128 }
        /// <summary>
        /// Unavailable is zero, so an unset state reads as Unavailable.
        /// </summary>
        public enum CompanionLeaderState { Unavailable, Visible, NearPanel, Reserved, StatusHidden, Merged, Disabled, Mobile, LateLocatorReserved, LateLocatorLineContact, LateStatusReserved }
        /// <summary>
        /// Holds much of the same data as DevelopmentCompanionPlacement under shorter names, for
        /// example Horizontal here and LayoutHorizontal there. Changing one layout usually means
        /// updating both.
        /// </summary>
        private struct CompanionPlacementDecision { public int Frame,Actor,Camera,Column,Lane,PreviousFrame,PreviousLane;public bool Retained,Merged,Overflow,PreferredChecked,ClassifierMatched,Nearest;public float NearestDistance,LegacyDistance,Horizontal,PreviousHorizontal,VerticalDistance;public Vector2 VerticalPosition;public bool SideChecked,SideSelected;public CompanionCandidateBlocks SideBlocks;public bool FineChecked,FineCloser,FineApplied;public float Vertical,PreviousVertical,FineDistance,FineBaselineDistance;public Vector2 FinePosition;public CompanionCandidateBlocks FineBlocks;public Vector2 Projected,Position,Size,NominalPosition,LanePosition;public Rect Bounds,Safe,PixelRect;public float Scale;public CompanionHistoryBreak HistoryBreak;public CompanionCandidateBlocks OriginBlocks,PreferredBlocks;public bool OriginReleasedLaneChecked,OriginReleasedLaneClear,OriginHandoff,OriginFineSelected,OriginFineFollow;public float OriginTravel;public Vector2 OriginReleasedLanePosition;public CompanionCandidateBlocks OriginReleasedLaneBlocks;}
        /// <summary>
        /// Captured is false by default, so an unset snapshot is marked as not taken.
        /// </summary>
        private struct CompanionRoutePanelSnapshot {public bool Captured;public Rect Bounds;public ProtectedCharacterLocatorHud.RouteReservationSnapshot Locator;public int Queries,StatusQueries,StatusReads,StatusOriginalReads;}
        /// <summary>
        /// Invalid is zero and is the default result.
        /// </summary>
        private enum CompanionRouteResult { Invalid, OriginBlocked, EndBlocked, NoCandidate, Candidate }
        /// <summary>
        /// Stores a route as four points, Origin, First, Second and End, plus a Padding value.
        /// </summary>
        private struct CompanionRouteSnapshot {public Transform Actor;public Text Label;public CompanionStatusLeader Leader;public CompanionRouteResult Result;public Vector2 Origin,First,Second,End;public float Padding;}
        /// <summary>
        /// Each screen region has a Captured flag, an Active flag, a Rect and a query counter.
        /// </summary>
        private struct CompanionRouteTextSnapshot {
            public bool ViewportCaptured;public Rect Viewport;
            public bool BossCaptured,BossActive,ObjectiveCaptured,ObjectiveActive,TargetCaptured,TargetActive;
            public bool SubtitleCaptured,SubtitleActive,GuideCaptured,GuideActive,LocalHeroCaptured,LocalHeroActive;
            public Rect Boss,Objective,Target,Subtitle,Guide,LocalHero;
            public int ViewportQueries,BossQueries,ObjectiveQueries,TargetQueries,SubtitleQueries,GuideQueries,LocalHeroQueries;
            public CompanionRouteRejection Rejection;
        }
        /// <summary>
        /// Holds boolean flags and one count describing an origin pair for development use.
        /// </summary>
        public struct DevelopmentCompanionOriginPairContext {
            public bool StatusVisible,StraightVisible,TargetActive,SubtitleActive,RoutedFresh,RoutedOwnerMatched,RoutedEligible;public int RoutedVisibleSegments;
        }
        /// <summary>
        /// The public counterpart of CompanionPlacementDecision. It adds slot, visibility, copy and
        /// leader-line fields, and its Decision- or Layout-prefixed names correspond to the private
        /// decision fields.
        /// </summary>
        public struct DevelopmentCompanionPlacement {public int Actor,Slot,Camera,DecisionColumn,DecisionLane,PreviousFrame,PreviousLane;public bool Visible,Retained,DecisionFresh,DecisionRetained,DecisionMerged,DecisionOverflow,PreferredChecked,ClassifierMatched,DecisionNearest;public float NearestDistance,LegacyDistance,LayoutHorizontal,PreviousHorizontal,VerticalDistance;public Vector2 VerticalPosition;public bool SideChecked,SideSelected;public CompanionCandidateBlocks SideBlocks;public bool FineChecked,FineCloser,FineApplied;public float LayoutVertical,PreviousVertical,FineDistance,FineBaselineDistance;public Vector2 FinePosition;public CompanionCandidateBlocks FineBlocks;public Vector2 Position,Projected,Size,LayoutProjected,LayoutPosition,LayoutSize,LayoutNominalPosition,LayoutLanePosition;public Rect LayoutBounds,LayoutSafe,LayoutPixelRect;public float LayoutScale;public int RetainedLane;public string Copy;public CompanionHistoryBreak HistoryBreak;public CompanionCandidateBlocks OriginBlocks,PreferredBlocks;public bool OriginReleasedLaneChecked,OriginReleasedLaneClear,OriginHandoff,OriginFineSelected,OriginFineFollow;public float OriginTravel;public Vector2 OriginReleasedLanePosition;public CompanionCandidateBlocks OriginReleasedLaneBlocks;public bool LeaderFresh,LeaderVisible,LeaderClearanceChecked,LeaderClassifierMatched;public CompanionLeaderState LeaderState;public CompanionLeaderBlocks LeaderBlocks;public Vector2 LeaderOrigin,LeaderEnd;public Rect LeaderBounds;public CompanionLeaderReservation LeaderTargetReservation,LeaderHealthBarReservation;
        }
        /// <summary>
        /// A single test of whether a rectangle is clear, which lets any implementer be used for
        /// the check.
        /// </summary>
        private interface ICompanionRouteClearance { bool Clear(Rect bounds); }
    }
}
