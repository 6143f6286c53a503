/*
 * A nested enumerator state class of BossOcclusionVisualProbe. It stores an integer progress
 * position, a value of type object for the current item, three public inputs (game, boss and
 * probe) and many private fields that keep values between steps. Its constructor sets the starting
 * position. Its IDisposable.Dispose runs Cleanup from a finally block when that position lies in
 * the ranges it checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bririno.Ascent.Content;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    // The state class of a development iterator, moved line for line out of
    // BossOcclusionVisualProbe.CaseHelpers.cs. Its body (MoveNext, Current, the cleanup method
    // Cleanup) exists nowhere and nothing creates it. Left out of the build.
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        private sealed partial class DevelopmentCleanupSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Dispose reads this field to decide whether Cleanup runs; among the members here,
            /// only the constructor writes it.
            /// </summary>
            private int state;
            /// <summary>
            /// It is typed object because the class implements IEnumerator&lt;object&gt;, so the
            /// held value matches that element type.
            /// </summary>
            private object current;
            /// <summary>
            /// The three public fields are the only ones code outside the class can set. Every
            /// other field is private to this nested class.
            /// </summary>
            public AscentGame game;
            public EnemyAgent boss;
            public BossOcclusionVisualProbe probe;
            private BossOcclusionVisualProbe.nl glw;
            private PlayerHero glx;
            private AscentRuntimeUi gly;
            private bool glz;
            private bool gma;
            private bool gmb;
            private AscentWorldUi gmc;
            private int gmd;
            private int gme;
            private EncounterObjectiveController gmf;
            private float gmg;
            private bool gmh;
            private int gmi;
            private Vector2Int[] gmj;
            private int gmk;
            private Vector2Int gml;
            private HeroRoleId[] gmm;
            private int gmn;
            private HeroRoleId gmo;
            private int[] gmp;
            private int gmq;
            private int gmr;
            private bool[] gms;
            private int gmt;
            private bool gmu;
            private CoopCompanion gmv;
            private bool gmw;
            private bool gmx;
            private float gmy;
            private float gmz;
            private int gna;
            private int gnb;
            private int gnc;
            private int gnd;
            private int gne;
            private int gnf;
            private float gng;
            private int gnh;
            private int gni;
            private int gnj;
            private int gnk;
            private float gnl;
            private int gnm;
            private CoopCompanion gnn;
            private int gno;
            private int gnp;
            private string gnq;
            private bool gnr;
            private string gns;
            private bool gnt;
            private bool gnu;
            private bool gnv;
            private bool gnw;
            private bool gnx;
            private bool gny;
            private string gnz;
            private float goa;
            private int gob;
            private int goc;
            private int god;
            private string goe;
            private bool gof;
            private string gog;
            private bool goh;
            private string goi;
            private bool goj;
            /// <summary>
            /// DebuggerHidden makes the debugger step over this constructor and Dispose rather than
            /// into them.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public DevelopmentCleanupSequence (int initialState)
            {
                // state holds the progress position. The initial value chosen by the caller decides
                // where iteration starts.
                this.state = initialState;
            }

            /// <summary>
            /// It is implemented explicitly, so it is reachable only through an IDisposable
            /// reference, as when a foreach or using statement disposes the enumerator.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose ()
            {
                int state = this.state;
                // Cleanup() runs only when state is -3 or between 1 and 13. Any other
                // value returns without touching anything.
                if (state != -3 && (state < 1 || state > 13))
                    return;
                // The try block is empty, so the finally block always runs once the range check
                // passes. An exception thrown by Cleanup passes to whoever called Dispose.
                try
                {
                }
                finally
                {
                    // Worked cases: a state of 5 or -3 reaches this call, while a state of 0, -1
                    // or 14 has already returned at the check above.
                    this.Cleanup ();
                }
            }
        }
    }
}
