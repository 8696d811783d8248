using System;
using System.Management;
using System.Threading;

namespace FenroRio {
  // Steps the screen brightness by ten points through WMI, off the UI thread, and reports
  // the new level, or -1 when it could not be read or set.
  internal static class Brightness {
    internal static void Step(bool up, Action<int> done) {
      ThreadPool.QueueUserWorkItem(delegate {
        int current = -1;
        try {
          ManagementScope scope = new ManagementScope(@"root\WMI");
          using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope,
              new SelectQuery("WmiMonitorBrightness"))) {
            foreach (ManagementObject o in s.Get()) { current = Convert.ToInt32(o["CurrentBrightness"]); break; }
          }
          if (current >= 0) {
            // Rounds to the nearest ten before stepping: 47 becomes 50, then 60 going up or 40
            // going down.
            current = ((current + 5) / 10) * 10 + (up ? 10 : -10);
            // Clamped, so stepping down from 0 or up from 100 stays put.
            current = Math.Max(0, Math.Min(100, current));
            bool set = false;
            using (ManagementObjectSearcher m = new ManagementObjectSearcher(scope,
                new SelectQuery("WmiMonitorBrightnessMethods"))) {
              foreach (ManagementObject o in m.Get()) {
                // A timeout of 0 applies the new level at once; only the first monitor is changed.
                o.InvokeMethod("WmiSetBrightness", new object[] { (uint)0, (byte)current });
                set = true; break;
              }
            }
            // No monitor exposes the set method, as on most external displays: report failure, not
            // the computed level.
            if (!set) current = -1;
          }
        } catch (Exception) { current = -1; }
        // Called on a pool thread; the callback must marshal to the UI itself.
        done(current);
      });
    }
  }
}
