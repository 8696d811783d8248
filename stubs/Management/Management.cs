// Stand-in for the System.Management (WMI) members that Brightness calls, for Mono, which does
// not implement WMI. It answers for one stand-in monitor: WmiMonitorBrightness gives its
// CurrentBrightness and WmiMonitorBrightnessMethods' WmiSetBrightness(timeout, level) sets it.
// The monitor keeps its level (0-100) in the file "stand-in-monitor.txt" in the user's local
// application data folder, 50 when there is none, so a run can set where it starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management {
  public class ManagementScope {
    public ManagementScope(string path) { }
  }

  public class SelectQuery {
    internal readonly string ClassName;
    public SelectQuery(string className) { ClassName = className; }
  }

  public class ManagementObjectSearcher : IDisposable {
    readonly SelectQuery query;
    public ManagementObjectSearcher(ManagementScope scope, SelectQuery query) { this.query = query; }
    public ManagementObjectCollection Get() {
      var found = new List<ManagementObject>();
      if (query.ClassName == "WmiMonitorBrightness" || query.ClassName == "WmiMonitorBrightnessMethods")
        found.Add(new ManagementObject(query.ClassName));
      return new ManagementObjectCollection(found);
    }
    public void Dispose() { }
  }

  public class ManagementObjectCollection : IEnumerable {
    readonly List<ManagementObject> items;
    internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
  }

  public class ManagementObject {
    readonly string className;
    internal ManagementObject(string className) { this.className = className; }

    static string Monitor {
      get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "stand-in-monitor.txt");
      }
    }

    public object this[string name] {
      get {
        if (className != "WmiMonitorBrightness" || name != "CurrentBrightness")
          throw new ManagementException("Not found");
        int level;
        try { if (int.TryParse(File.ReadAllText(Monitor).Trim(), out level)) return (byte)level; }
        catch (IOException) { }
        return (byte)50;
      }
    }

    public object InvokeMethod(string method, object[] args) {
      if (className != "WmiMonitorBrightnessMethods" || method != "WmiSetBrightness" || args == null || args.Length != 2)
        throw new ManagementException("Invalid method");
      int level = Math.Max(0, Math.Min(100, Convert.ToInt32(args[1])));
      Directory.CreateDirectory(Path.GetDirectoryName(Monitor));
      File.WriteAllText(Monitor, level.ToString());
      return null;
    }
  }

  public class ManagementException : Exception {
    public ManagementException(string message) : base(message) { }
  }
}
