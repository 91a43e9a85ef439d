/*
 * Samples the total processor time of every process about once a second on a background thread and
 * adds each interval's CPU seconds, summed by process name, to the database. The first pass only
 * records a baseline, and each later pass subtracts the previous reading for the same process id.
 */
namespace Valrania.Wamon {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Threading;

  internal class WamonDaemon {
    Thread thread;

    internal void Start() {
      thread = new Thread(Run);
      thread.Start();
    }

    internal void Stop() {
      thread.Abort();
      thread.Join();
    }

    void Run() {
      try {
        Dictionary<int, TimeSpan> last = null;
        var watch = Stopwatch.StartNew();
        while (true) {
          var times = new Dictionary<int, TimeSpan>();
          var seconds = new Dictionary<string, double>();
          foreach (Process process in Process.GetProcesses()) {
            try {
              TimeSpan time = process.TotalProcessorTime, before;
              times[process.Id] = time;
              if (last != null) {
                // A process id missing from the last pass leaves before at zero, so its whole
                // processor time so far is counted.
                last.TryGetValue(process.Id, out before);
                double sum;
                seconds.TryGetValue(process.ProcessName, out sum);
                seconds[process.ProcessName] = sum + (time - before).TotalSeconds;
              }
            }
            catch (Exception) {
            }
          }

          if (last != null) {
            // Idle time is the wall time since the last restart times the core count, minus what
            // the processes used, floored at zero. With 1.0 s on 4 cores and 1.2 s used, that
            // gives 2.8.
            seconds["IDLE"] = Math.Max(0, watch.Elapsed.TotalSeconds * Environment.ProcessorCount - seconds.Values.Sum());
            DB.Singleton.AddCpu(seconds);
          }
          watch.Restart();
          last = times;
          Thread.Sleep(1000);
        }
      }
      catch (ThreadAbortException) {
      }
    }
  }
}
