/*
 * Times three back-to-back phases of each renderer update, processing updates, C++ mesh rendering
 * and C# instanced rendering, and shows each phase's maximum and moving average in milliseconds in
 * a GUILayout table. The calls must come in the order StartUpdates, StartRenderCPP, StartRenderCS,
 * Stop, because each call stops the previous phase's timer and starts the next one.
 */
using UnityEngine;
using UnityEngine.Pool;
using Utils;

namespace Visualization
{
    public class WorkPeaceRenderStats
    {
        private readonly Timer _updateTimer = new();
        private readonly Timer _csRenderTimer = new();
        private readonly Timer _cppRenderTimer = new();

        private class Timer
        {
            /// <summary>
            /// The average covers the last 30 stops; MaxTimeMS keeps the largest value since the
            /// timer was created and is never reset.
            /// </summary>
            private readonly MovingAverage _avgTimeMS = new(30);
            private float _startTime;
            public float MaxTimeMS { get; private set; }
            public float AvgTimeMS { get; private set; }

            public void Start()
            {
                _startTime = Time.realtimeSinceStartup;
            }

            public void Stop()
            {
                // realtimeSinceStartup is in seconds, so multiplying by 1000 gives milliseconds,
                // e.g. 0.004 s becomes 4 ms.
                float dt = (Time.realtimeSinceStartup - _startTime) * 1000;
                MaxTimeMS = Mathf.Max(MaxTimeMS, dt);
                AvgTimeMS = _avgTimeMS.Update(dt);
            }
        }

        public void StartUpdates()
        {
            _updateTimer.Start();
        }

        public void StartRenderCPP()
        {
            _updateTimer.Stop();
            _cppRenderTimer.Start();
        }

        public void StartRenderCS()
        {
            _cppRenderTimer.Stop();
            _csRenderTimer.Start();
        }

        public void Stop()
        {
            _csRenderTimer.Stop();
        }

        public void OnGUI()
        {
            using var horizontalScope = new GUILayout.HorizontalScope();
            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label("Process Updates:");
                GUILayout.Label("  Render Chunks:");
                GUILayout.Label("  Render Meshes:");
            }

            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label($"max:{_updateTimer.MaxTimeMS:0.0}ms");
                GUILayout.Label($"max:{_csRenderTimer.MaxTimeMS:0.0}ms");
                GUILayout.Label($"max:{_cppRenderTimer.MaxTimeMS:0.0}ms");
            }

            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label($"avg:{_updateTimer.AvgTimeMS:0.0}ms");
                GUILayout.Label($"avg:{_csRenderTimer.AvgTimeMS:0.0}ms");
                GUILayout.Label($"avg:{_cppRenderTimer.AvgTimeMS:0.0}ms");
            }
        }
    }
}
