/*
 * Samples this process's private bytes and processor time. Start creates both counters for the
 * "ZaldeLix" process instance, takes one sample at once and then one every 10 seconds from a
 * timer. Finish detaches and disposes whatever Start managed to create. Each sample raises
 * PeakMemory if higher, adds to TotalCpuUsage and counts itself in SampleCount.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace ObsaVio.Backup {
    class PerformanceMetrics {

        public void Start() {
            try {
                MemoryPerformanceCounter = new PerformanceCounter();
                MemoryPerformanceCounter.CategoryName = "Process";
                MemoryPerformanceCounter.CounterName = "Private Bytes";
                MemoryPerformanceCounter.InstanceName = "ZaldeLix";

                CpuPerformanceCounter = new PerformanceCounter();
                CpuPerformanceCounter.CategoryName = "Process";
                CpuPerformanceCounter.CounterName = "% Processor Time";
                CpuPerformanceCounter.InstanceName = "ZaldeLix";

                GatherStats();

                // The interval is in milliseconds, so 10000 is 10 seconds; System.Timers.Timer
                // raises Elapsed on a thread-pool thread.
                Timer = new Timer(10000);
                Timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
                Timer.Start();
            }
            catch (Exception exception) {
                Console.WriteLine("{0}", exception.Message);
				Console.WriteLine("{0}", exception.StackTrace);
            }
        }

        public void Finish() {
            // If Start failed before it made the timer or a counter, that one is null here.
            if (Timer != null) {
                Timer.Elapsed -= Timer_Elapsed;
                Timer.Dispose();
            }
            if (MemoryPerformanceCounter != null) {
                MemoryPerformanceCounter.Dispose();
            }
            if (CpuPerformanceCounter != null) {
                CpuPerformanceCounter.Dispose();
            }
        }

        protected PerformanceCounter MemoryPerformanceCounter { get; set; }
        protected PerformanceCounter CpuPerformanceCounter { get; set; }
        protected Timer Timer { get; set; }
        protected long PeakMemory { get; set; }
        protected double TotalCpuUsage { get; set; }
        protected long SampleCount { get; set; }

        protected void Timer_Elapsed(object sender, ElapsedEventArgs e) {
            GatherStats();
        }

        protected void GatherStats() {
            if (MemoryPerformanceCounter.RawValue > PeakMemory) {
                PeakMemory = MemoryPerformanceCounter.RawValue;
            }

            // For a rate counter such as processor time the first NextValue returns 0, so the
            // sample taken inside Start adds nothing to the total.
            TotalCpuUsage += CpuPerformanceCounter.NextValue();

            ++SampleCount;
        }

    }
}
