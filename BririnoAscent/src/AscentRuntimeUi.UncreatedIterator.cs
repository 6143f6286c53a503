/*
 * Declares the state of an iterator over AscentRuntimeUi. Its fields keep an integer step, the
 * current value, the UI it works on and many saved references and values between steps. The
 * constructor sets the starting step, and Dispose calls Restore only when that step is -3 or 25 to
 * 27.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    // The state class of a development iterator, moved line for line out of AscentRuntimeUi.TwoGamepadOwnershipProbe.cs.
    // Its body (MoveNext, Current, the restore method Restore) exists nowhere and nothing creates it.
    // Left out of the build.
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        private sealed partial class DevelopmentRestoreSequence : IEnumerator<object>, IEnumerator, System.IDisposable
        {
            /// <summary>
            /// -3 and 25 through 27 are the values for which Dispose calls Restore; any other value
            /// leaves Dispose doing nothing.
            /// </summary>
            private int state;

            private object current;

            /// <summary>
            /// The only public field, so whoever creates the sequence assigns the UI it works on.
            /// </summary>
            public AscentRuntimeUi ui;

            private AscentRuntimeUi.gd fhi;

            private Text fhj;

            private Text fhk;

            private Text fhl;

            private Texture2D fhm;

            private Keyboard fhn;

            private Gamepad fho;

            private InputSystemUIInputModule fhp;

            private string fhq;

            private bool fhr;

            private float fhs;

            private float fht;

            private int fhu;

            private int fhv;

            private int fhw;

            private Text fhx;

            private Vector2Int fhy;

            private string fhz;

            private Vector2Int fia;

            private Bounds fib;

            private Vector2Int fic;

            private Vector2Int fid;

            private Bounds fie;

            private float fif;

            private float fig;

            private ExpeditionRoomType fih;

            private int fii;

            private BlessingDefinition fij;

            private int fik;

            private float fil;

            private Vector3 fim;

            private int fin;

            private IEnumerator<HeroRoleDefinition> fio;

            private HeroRoleDefinition fip;

            private int fiq;

            private Selectable[] fir;

            private int fis;

            private Selectable fiu;

            private int fiv;

            private Text fiw;

            private Vector2Int[] fix;

            private int fiy;

            private Vector2Int fiz;

            private Vector2Int[] fja;

            private int fjb;

            private Vector2Int fjc;

            private List<EnemyAgent>.Enumerator fjd;

            private EnemyAgent fje;

            [System.Diagnostics.DebuggerHiddenAttribute]
            public DevelopmentRestoreSequence(int initialState)
            {
                this.state = initialState;
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.IDisposable.Dispose()
            {
                int currentState = this.state;
                // Casting currentState - 25 to uint folds the range test into one compare: 25, 26
                // and 27 map to 0, 1 and 2, while 24 wraps to 4294967295 and 28 gives 3, both
                // above 2.
                if (currentState == -3 || (uint)(currentState - 25) <= 2u)
                {
                    try
                    {
                    }
                    finally
                    {
                        // Dispose leaves state unchanged and decides from the value it finds.
                        this.Restore();
                    }
                }
            }
        }
    }
}
