/*
 * Gathers raw readings on a background thread. Start launches a below-normal-priority worker that
 * repeatedly asks the ISource for a Tick, hands each Tick to the callback on that worker thread,
 * then waits. The wait is short while no activity sample exists yet; otherwise the source picks it
 * from the Measuring and Minimized flags. Dispose signals the stop event, and the worker then ends
 * its loop and disposes the source itself.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LanmeLio.Kit;

// Background sampler: the worker thread owns all measurement.

namespace LanmeLio.Extender {
    // One tick of raw readings.
    internal sealed class Tick {
        public DateTime T { get; set; }
        public BatteryReading Battery { get; set; }
        public ActivitySample Activity { get; set; }    // null until a second sample exists
    }

    // The real machine.
    internal sealed class LiveSource : ISource {
        private readonly ActivityReader reader = new ActivityReader();

        public ActivityReader Reader { get { return reader; } }

        public int IntervalMs(bool measuring, bool minimized) {
            // Slower while minimized.
            return measuring ? 2000 : (minimized ? 5000 : 3000);
        }

        public Tick Next() {
            // The activity sample is read before the battery, and T is stamped after both reads.
            return new Tick { Activity = reader.Sample(), Battery = BatteryReader.Read(), T = DateTime.Now };
        }

        public void Dispose() { reader.Dispose(); }
    }

    internal sealed class Sampler : IDisposable {
        private readonly ISource source;
        private readonly Action<Sampler, Tick> callback;
        /// <summary>
        /// Volatile because another thread sets these flags while the worker reads them each cycle.
        /// </summary>
        private volatile bool measuring;
        private volatile bool minimized;
        private readonly ManualResetEvent stop = new ManualResetEvent(false);

        public Sampler(ISource source, Action<Sampler, Tick> callback) {
            this.source = source;
            this.callback = callback;
        }

        public bool Measuring { get { return measuring; } set { measuring = value; } }
        public bool Minimized { get { return minimized; } set { minimized = value; } }

        public void Start() {
            Thread t = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        private void Loop() {
            try {
                int retryMs = 600;
                int interval;
                do {
                    // Only InvalidOperationException is logged and skipped; any other exception
                    // leaves the loop, is logged, and the source is still disposed.
                    Tick t; try { t = source.Next(); } catch (InvalidOperationException e) { KitProgram.LogError(e); t = null; }
                    if (t != null) callback(this, t);
                    // A tick without activity yet is followed up quickly, so the second sample arrives soon.
                    interval = t != null && t.Activity == null ? retryMs : source.IntervalMs(measuring, minimized);
                } while (!stop.WaitOne(interval));
            }
            catch (Exception e) { KitProgram.LogError(e); }
            finally { source.Dispose(); }
        }

        /// <summary>
        /// Only signals the stop event. The worker exits once its current wait returns.
        /// </summary>
        public void Dispose() { stop.Set(); }
    }
}
