/*
 * Dispatches on the first command-line argument. /daemon runs the monitor, /stats opens the local
 * stats page in the default browser, and /install or /uninstall adds or removes a Windows Firewall
 * authorized-application entry for this executable, logging any failure. The daemon constructor
 * first probes the local HTTP port and starts the HTTP server, daemon and watcher thread only when
 * that probe fails. Shutdown comes from a named mutex appearing or from system shutdown, and both
 * paths go through StopAll, whose watchdog kills the process if stopping takes about two seconds
 * or more.
 */
namespace Valrania.Wamon {
  using System;
  using System.Data.SQLite;
  using System.Diagnostics;
  using System.IO;
  using System.Net;
  using System.Reflection;
  using System.Threading;
  using Microsoft.Win32;
  using NetFwTypeLib;

  class Program {
    WamonHttp wamonHttp;
    WamonDaemon wamonDaemon;
    Thread mutexThread;

    static void Main(string[] args) {
      // With no arguments, or an unrecognised one, the program does nothing.
      if (args.Length == 0) {
        return;
      }

      if (args[0] == "/daemon") {
        new Program();
      }
      else if (args[0] == "/stats") {
        Process.Start("http://localhost:" + DB.Singleton.Port + "/stats");
      }
      else if (args[0] == "/install") {
        Install();
      }
      else if (args[0] == "/uninstall") {
        Uninstall();
      }
    }

    static void Install() {
      try {
        Type type = Type.GetTypeFromCLSID(new Guid(@"{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
        INetFwMgr fwMgr = (INetFwMgr)Activator.CreateInstance(type);

        type = Type.GetTypeFromProgID(@"HNetCfg.FwAuthorizedApplication");
        INetFwAuthorizedApplication auth = (INetFwAuthorizedApplication)Activator.CreateInstance(type);
        auth.Name = "Windows Activity Monitor";
        // The entry is keyed by the executable path, which is what Uninstall passes to Remove.
        auth.ProcessImageFileName = Assembly.GetExecutingAssembly().Location;
        auth.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
        auth.IpVersion = NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
        auth.Enabled = true;
        // The entry is added to the current firewall profile only.
        fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(auth);
      }
      catch (Exception ex) {
        DB.Singleton.Log(ex.ToString());
      }
    }

    static void Uninstall() {
      try {
        Type type = Type.GetTypeFromCLSID(new Guid(@"{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
        INetFwMgr fwMgr = (INetFwMgr)Activator.CreateInstance(type);
        fwMgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(Assembly.GetExecutingAssembly().Location);
      }
      catch (Exception ex) {
        DB.Singleton.Log(ex.ToString());
      }
    }


    Program() {
      try {
        // A successful response means another instance already serves this port, so this instance
        // starts nothing.
        WebRequest.Create("http://localhost:" + DB.Singleton.Port + "/icon?process=IDLE").GetResponse();
      }
      catch (Exception) {
        if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\wam")) {
          Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\wam");
        }

        wamonHttp = new WamonHttp();
        wamonDaemon = new WamonDaemon();

        wamonHttp.Start();
        wamonDaemon.Start();

        // The thread is a foreground thread, so it keeps the process running after Main returns.
        mutexThread = new Thread(CheckMutexThread);
        mutexThread.Start();

        SystemEvents.SessionEnding += SessionEnding;
      }
    }

    void CheckMutexThread() {
      try {
        while (true) {
          Thread.Sleep(1000);

          try {
            // A missing mutex throws WaitHandleCannotBeOpenedException, which is ignored, so
            // polling goes on once a second until the mutex exists.
            Mutex.OpenExisting("WamonReinstall").Close();
            StopAll("Mutex created");
            break;
          }
          catch (UnauthorizedAccessException) {
            // Being denied access still proves that the mutex exists.
            StopAll("Mutex created (unauthorized)");
            break;
          }
          catch (WaitHandleCannotBeOpenedException) {
          }
          catch (IOException) {
          }
        }
      }
      catch (ThreadAbortException) {
      }
    }

    void SessionEnding(object sender, SessionEndingEventArgs e) {
      // Only a system shutdown triggers stopping; a logoff does not.
      if (e.Reason == SessionEndReasons.SystemShutdown) {
        StopAll("System shutdown");
      }
    }

    void StopAll(string reason) {
      DB.Singleton.Log("Stopping: " + reason);
      // Watchdog: it checks every 100 ms for 20 rounds, about 2 s; wamonHttp becoming null means
      // StopAll has finished, and otherwise the process is killed.
      new Thread(() => {
        for (int i = 0; i < 20; ++i) {
          Thread.Sleep(100);
          if (wamonHttp == null) {
            return;
          }
        }
        Process.GetCurrentProcess().Kill();
      }).Start();

      // When StopAll runs on the watcher thread itself (the mutex path), it is not aborted,
      // because that would cut off the remaining steps; it leaves through its break instead.
      if (mutexThread != null && mutexThread != Thread.CurrentThread) {
        mutexThread.Abort();
        mutexThread.Join();
        mutexThread = null;
      }

      if (wamonDaemon != null) {
        wamonDaemon.Stop();
        wamonDaemon = null;
      }

      // This must stay the last step, because nulling wamonHttp is the watchdog's signal that
      // stopping finished.
      if (wamonHttp != null) {
        wamonHttp.Stop();
        wamonHttp = null;
      }
    }
  }
}
