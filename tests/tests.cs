/*
 * Runs the built program as a separate daemon process and checks it over HTTP. CPU time burned
 * here must show up in the shared database, a dropped connection must not stop the server,
 * languages must switch and stay chosen, and unknown paths must give 404. A second test checks the
 * dictionary's fallback to its only language and to the key itself.
 */
namespace Valrania.Wamon {
  using System;
  using System.Diagnostics;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;
  using Xunit;

  public class Tests {
    [Fact]
    public void DaemonSamplesAndServes() {
      var client = new WebClient();
      string url = "http://localhost:" + DB.Singleton.Port + "/";
      var daemon = Process.Start("mono", "\"" + new Uri(typeof(DB).Assembly.CodeBase).LocalPath + "\" /daemon");
      try {
        // Polls until the server answers, for up to 51 tries spaced 200 ms apart; the filter lets
        // the last failure escape and fail the test.
        for (int i = 0; ; ++i) {
          try {
            client.DownloadData(url + "icon?process=IDLE");
            break;
          }
          catch (WebException) when (i < 50) {
            Thread.Sleep(200);
          }
        }

        // Mono names another process after its runtime, not its assembly: the test's time is found among all but IDLE.
        Func<double> used = () => DB.Singleton.CpuTotals().Where(t => t.Key != "IDLE").Sum(t => t.Value);
        double before = used();
        var watch = Stopwatch.StartNew();
        // Busy-waits for 2.5 s to burn CPU in this process, then sleeps so the daemon's next
        // samples record that time before the totals are read again.
        while (watch.ElapsedMilliseconds < 2500) {
        }
        Thread.Sleep(1500);
        Assert.True(used() - before > 1.5);

        // A zero linger makes Close reset the connection, so the server's write of the /stats
        // reply fails. 23 is the request's length in bytes.
        var dropped = new TcpClient("localhost", DB.Singleton.Port) { LingerState = new LingerOption(true, 0) };
        dropped.GetStream().Write("GET /stats HTTP/1.0\r\n\r\n".Select(c => (byte)c).ToArray(), 0, 23);
        dropped.Close();
        Assert.Contains(">IDLE<", client.DownloadString(url + "stats"));
        Assert.Contains("CPU-Sekunden", client.DownloadString(url + "stats?lang=de-DE"));
        // An unsupported language leaves the German chosen just before in force.
        Assert.Contains("CPU-Sekunden", client.DownloadString(url + "stats?lang=xx-XX"));
        var error = Assert.Throws<WebException>(() => client.DownloadString(url + "nope"));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
      }
      finally {
        daemon.Kill();
        daemon.WaitForExit();
      }

      // While this named mutex is held, the in-process /daemon start is expected to leave no
      // server answering afterwards.
      using (new Mutex(false, "WamonReinstall")) {
        typeof(DB).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/daemon" } });
        Thread.Sleep(2500);
      }
      Assert.Throws<WebException>(() => client.DownloadData(url + "stats"));
    }

    [Fact]
    public void DictFallsBackAndKeepsItsLanguage() {
      Dict.Singleton.Load("<wam><dict id=\"en-US\" name=\"English\"><entry id=\"a\">A</entry></dict></wam>", "de-DE");
      Assert.Equal("en-US", Dict.Singleton.Language);
      Assert.Equal("A", Dict.Singleton["a"]);
      Assert.Equal("b", Dict.Singleton["b"]);
      Dict.Singleton.Language = "xx-XX";
      Assert.Equal("en-US", Dict.Singleton.Language);
      Assert.Equal("A", Dict.Singleton["a"]);
    }
  }
}
