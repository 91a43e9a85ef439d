/*
 * Keeps a text log and per-process CPU-second totals in one SQLite file under the common
 * application data folder, through one lazily created instance. Every statement runs under a lock
 * on the shared connection, so the sampling thread and the HTTP thread can both use it. AddCpu
 * adds to stored totals rather than replacing them, and CpuTotals returns them largest first.
 */
namespace Valrania.Wamon {
  using System;
  using System.Collections.Generic;
  using System.Data.SQLite;
  using System.IO;

  internal class DB {
    static DB singleton;
    internal static DB Singleton {
      get {
        if (singleton == null) {
          singleton = new DB();
        }

        return singleton;
      }
    }

    internal int Port = 8088;
    SQLiteConnection connection;

    private DB() {
      string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\wam";
      Directory.CreateDirectory(folder);
      connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "wam.db"));
      connection.Open();
      // Both tables are created only if absent, so reopening an existing file keeps its data;
      // process is the key that AddCpu's upsert conflicts on.
      Execute("CREATE TABLE IF NOT EXISTS log (time TEXT, message TEXT); CREATE TABLE IF NOT EXISTS cpu (process TEXT PRIMARY KEY, seconds REAL)");
    }

    void Execute(string sql, params object[] values) {
      lock (connection) {
        using (var command = new SQLiteCommand(sql, connection)) {
          for (int i = 0; i < values.Length; ++i) {
            // Values bind by position: the first value fills @0 and the second fills @1.
            command.Parameters.AddWithValue("@" + i, values[i]);
          }
          command.ExecuteNonQuery();
        }
      }
    }

    internal void Log(string message) {
      Execute("INSERT INTO log VALUES (@0, @1)", DateTime.Now.ToString("s"), message);
    }

    internal void AddCpu(Dictionary<string, double> seconds) {
      lock (connection) {
        using (var transaction = connection.BeginTransaction()) {
          foreach (var pair in seconds) {
            // On a repeated name the new seconds are added to the stored ones, so 3.0 stored plus
            // 0.5 gives 3.5. Execute takes the same lock again, which the thread that already
            // holds it may do.
            Execute("INSERT INTO cpu VALUES (@0, @1) ON CONFLICT (process) DO UPDATE SET seconds = seconds + @1", pair.Key, pair.Value);
          }
          transaction.Commit();
        }
      }
    }

    internal List<KeyValuePair<string, double>> CpuTotals() {
      var totals = new List<KeyValuePair<string, double>>();
      lock (connection) {
        using (var command = new SQLiteCommand("SELECT process, seconds FROM cpu ORDER BY seconds DESC", connection)) {
          using (var reader = command.ExecuteReader()) {
            while (reader.Read()) {
              totals.Add(new KeyValuePair<string, double>(reader.GetString(0), reader.GetDouble(1)));
            }
          }
        }
      }
      return totals;
    }
  }
}
