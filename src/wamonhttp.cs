/*
 * Serves a process icon at /icon and an HTML table of the stored CPU totals at /stats from an
 * HttpListener on a background thread, translating labels through the dictionary loaded at start.
 * Each body is built in memory first, so a failure can be logged and answered with an empty 500
 * instead of partial output. Stop ends the loop by stopping the listener, which makes the waiting
 * GetContext throw.
 */
namespace Valrania.Wamon {
  using System;
  using System.Diagnostics;
  using System.Drawing;
  using System.Globalization;
  using System.IO;
  using System.Net;
  using System.Reflection;
  using System.Text;
  using System.Threading;

  internal class WamonHttp {
    HttpListener listener;
    Thread thread;

    internal void Start() {
      // The dictionary is read from an embedded resource and starts in the language of the current
      // UI culture.
      using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("dict.xml"))) {
        Dict.Singleton.Load(reader.ReadToEnd(), CultureInfo.CurrentUICulture.Name);
      }

      listener = new HttpListener();
      listener.Prefixes.Add("http://+:" + DB.Singleton.Port + "/");
      listener.Start();
      thread = new Thread(Run);
      thread.Start();
    }

    internal void Stop() {
      listener.Stop();
      thread.Join();
    }

    void Run() {
      try {
        while (true) {
          Answer(listener.GetContext());
        }
      }
      catch (Exception) {
      }
    }

    void Answer(HttpListenerContext context) {
      var response = context.Response;
      var query = context.Request.QueryString;
      var body = new MemoryStream();
      try {
        if (context.Request.Url.AbsolutePath == "/icon") {
          response.ContentType = "image/x-icon";
          ProcessIcon(query["process"]).Save(body);
        }
        else if (context.Request.Url.AbsolutePath == "/stats") {
          response.ContentType = "text/html; charset=utf-8";
          var html = new StringBuilder();
          if (query["lang"] != null) {
            // The chosen language is stored on the shared dictionary, so it stays in force for
            // later requests that carry no lang.
            Dict.Singleton.Language = query["lang"];
          }
          html.Append("<html><head><title>" + Dict.Singleton["title"] + "</title></head><body><h1>" + Dict.Singleton["title"] + "</h1><p>");
          foreach (var language in Dict.Singleton.SupportedLanguages) {
            html.Append("<a href=\"?lang=" + language.Key + "\">" + WebUtility.HtmlEncode(language.Value) + "</a> ");
          }
          html.Append("</p><table><tr><th></th><th>" + Dict.Singleton["process"] + "</th><th>" + Dict.Singleton["cpu"] + "</th></tr>");
          foreach (var total in DB.Singleton.CpuTotals()) {
            // Each value shows one decimal in the dictionary's culture, so 1234.56 appears as
            // 1,234.6 under en-US.
            html.Append("<tr><td><img src=\"/icon?process=" + WebUtility.UrlEncode(total.Key) + "\"></td><td>" + WebUtility.HtmlEncode(total.Key) + "</td><td>" + total.Value.ToString("N1", Dict.Singleton.CultureInfo) + "</td></tr>");
          }
          html.Append("</table></body></html>");
          var bytes = Encoding.UTF8.GetBytes(html.ToString());
          body.Write(bytes, 0, bytes.Length);
        }
        else {
          response.StatusCode = 404;
        }
      }
      catch (Exception ex) {
        DB.Singleton.Log(ex.ToString());
        response.StatusCode = 500;
        body.SetLength(0);
      }
      // Writing fails when the client has already gone, and Abort then drops the connection
      // instead of closing it normally.
      try {
        body.WriteTo(response.OutputStream);
        response.Close();
      }
      catch (Exception) {
        response.Abort();
      }
    }

    Icon ProcessIcon(string name) {
      // The first process with that name whose executable path can be read supplies the icon. A
      // name with no such process, for example IDLE, gets the generic application icon.
      foreach (Process process in Process.GetProcessesByName(name ?? "")) {
        try {
          return Icon.ExtractAssociatedIcon(process.MainModule.FileName);
        }
        catch (Exception) {
        }
      }
      return SystemIcons.Application;
    }
  }
}
