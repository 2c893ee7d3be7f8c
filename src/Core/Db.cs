using System.IO;
using Microsoft.Data.Sqlite;

namespace Volt.Core;

/// <summary>
/// SQLite history: samples, capacity readings, charge and discharge sessions, alerts and a small
/// key-value state table. Span queries include both bounds (ts >= from AND ts <= to).
/// One connection behind a lock; a failed statement throws.
/// Settings live in the state table too.
/// </summary>
public sealed class Db : IDisposable {
    readonly SqliteConnection _c;
    const string SampleCols = "ts, pct, state, ac, watts, volts, mwh, eta";
    const string SessionCols = "id, kind, start_ts, end_ts, start_pct, end_pct, watt_sum, watt_n, start_mwh, end_mwh";
    readonly object _gate = new();

    public Db() {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets reads run while a write is in progress, and busy_timeout makes a locked
        // database wait up to 5 seconds instead of failing at once.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        Exec(@"
CREATE TABLE IF NOT EXISTS samples (ts INTEGER PRIMARY KEY, pct REAL NOT NULL, state INTEGER NOT NULL, ac INTEGER NOT NULL,
    watts REAL, volts REAL, mwh REAL, eta INTEGER) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS capacity (ts INTEGER PRIMARY KEY, design_mwh REAL, full_mwh REAL, cycles INTEGER) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS sessions (id INTEGER PRIMARY KEY AUTOINCREMENT, kind INTEGER NOT NULL, start_ts INTEGER NOT NULL, end_ts INTEGER NOT NULL,
    start_pct REAL NOT NULL, end_pct REAL NOT NULL, watt_sum REAL NOT NULL DEFAULT 0, watt_n INTEGER NOT NULL DEFAULT 0, start_mwh REAL, end_mwh REAL);
CREATE INDEX IF NOT EXISTS sessions_start ON sessions (start_ts);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS alerts (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, key TEXT NOT NULL, severity INTEGER NOT NULL, title TEXT NOT NULL, message TEXT NOT NULL, shown INTEGER NOT NULL DEFAULT 0);");
    }

    public void Dispose() => _c.Dispose();

    SqliteCommand Cmd(string sql, params (string, object?)[] args) {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    void Exec(string sql, params (string, object?)[] args) {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    /// <summary>Runs the work inside one transaction, rolled back if it throws.</summary>
    public void Batch(Action work) {
        lock (_gate) {
            // Exec takes _gate again inside this lock; C# locks are re-entrant, so the same thread
            // goes through.
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    static double? D(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
    static double N(SqliteDataReader r, int i) => r.IsDBNull(i) ? double.NaN : r.GetDouble(i);

    // key-value store for values that need to outlive a restart, kept as json.
    public void SetState<T>(string key, T value) =>
        Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

    public T? GetState<T>(string key) where T : class {
        string? raw;
        lock (_gate) {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            raw = c.ExecuteScalar() as string;
        }
        if (raw == null) return null;
        // A value that fails to parse is read as missing, so LoadSettings falls back to the
        // defaults.
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(raw); } catch { return null; }
    }

    // — settings — one place, one reader, one writer.
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    /// <summary>
    /// INSERT OR REPLACE keyed on ts means a second reading in the same second overwrites the
    /// first.
    /// </summary>
    public void InsertSample(SampleRow s) => Exec(
        "INSERT OR REPLACE INTO samples (" + SampleCols + ") VALUES (@ts, @pct, @state, @ac, @watts, @volts, @mwh, @eta)",
        ("@ts", s.Ts), ("@pct", s.Pct), ("@state", s.State), ("@ac", s.Ac ? 1 : 0),
        ("@watts", s.Watts), ("@volts", s.Volts), ("@mwh", s.Mwh), ("@eta", s.Eta));

    /// <summary>
    /// Samples between from and to, ts ascending. With bucketSec above 0 the rows are averaged per bucket;
    /// with 0 the raw rows are returned. Watts are split into charging and discharging columns; missing
    /// values come back as NaN.
    /// </summary>
    public SeriesData GetSeries(long from, long to, int bucketSec = 0) {
        // With bucketSec above 0, ts is floored to a multiple of the bucket by integer division,
        // so with 300 a row at 1000 lands in the 900 bucket. Each watts column averages only rows
        // in its own state, so a bucket with no charging rows reads NaN for charging watts.
        var sql = bucketSec > 0
            ? "SELECT ts / @b * @b AS bucket, avg(pct), avg(ac), avg(CASE WHEN state = 1 THEN watts END), avg(CASE WHEN state = 2 THEN watts END), avg(volts) FROM samples WHERE ts >= @from AND ts <= @to GROUP BY bucket ORDER BY bucket"
            : "SELECT ts, pct, ac, CASE WHEN state = 1 THEN watts END, CASE WHEN state = 2 THEN watts END, volts FROM samples WHERE ts >= @from AND ts <= @to ORDER BY ts";
        var ts = new List<long>();
        var cols = Enumerable.Range(0, 5).Select(_ => new List<double>()).ToArray();
        lock (_gate) {
            // @b is always bound, even when the raw query ignores it; Math.Max keeps it at 1 or
            // more, so the division never sees zero.
            using var c = Cmd(sql, ("@from", from), ("@to", to), ("@b", Math.Max(1, bucketSec)));
            using var r = c.ExecuteReader();
            while (r.Read()) {
                ts.Add(r.GetInt64(0));
                // Column 0 is the time, so the five value columns start at reader index 1. N turns
                // NULL into NaN, which keeps every array the same length as Ts.
                for (int i = 0; i < cols.Length; i++) cols[i].Add(N(r, i+1));
            }
        }
        return new SeriesData {
            Ts = ts.ToArray(), Pct = cols[0].ToArray(), Ac = cols[1].ToArray(),
            ChargeWatts = cols[2].ToArray(), DischargeWatts = cols[3].ToArray(), Volts = cols[4].ToArray(),
        };
    }

    static SampleRow Sample(SqliteDataReader r) => new() {
        Ts = r.GetInt64(0), Pct = r.GetDouble(1), State = r.GetInt32(2), Ac = r.GetInt64(3) != 0,
        Watts = D(r, 4), Volts = D(r, 5), Mwh = D(r, 6), Eta = r.IsDBNull(7) ? null : r.GetInt64(7),
    };

    /// <summary>All the samples a span covers, unmerged, ts ascending. Hands each row to the caller and returns how many there were, so large exports need not be buffered.</summary>
    public int ReadSamples(long from, long to, Action<SampleRow> each) {
        var n = 0;
        lock (_gate) {
            using var c = Cmd("SELECT " + SampleCols + " FROM samples WHERE ts >= @from AND ts <= @to ORDER BY ts",
                ("@from", from), ("@to", to));
            using var r = c.ExecuteReader();
            while (r.Read()) { each(Sample(r)); n++; }
        }
        return n;
    }

    /// <summary>The newest sample. Null when the history is empty.</summary>
    public SampleRow? LastSample() {
        lock (_gate) {
            using var c = Cmd("SELECT " + SampleCols + " FROM samples ORDER BY ts DESC LIMIT 1");
            using var r = c.ExecuteReader();
            return r.Read() ? Sample(r) : null;
        }
    }

    /// <summary>Row count and the oldest sample's time (0 when there are none).</summary>
    public (long Count, long Oldest) SampleStats() {
        lock (_gate) {
            using var c = Cmd("SELECT count(*), coalesce(min(ts), 0) FROM samples");
            using var r = c.ExecuteReader();
            // An aggregate without GROUP BY always returns one row, even on an empty table, so
            // Read needs no check here.
            r.Read();
            return (r.GetInt64(0), r.GetInt64(1));
        }
    }

    /// <summary>The charge extremes in a span. Both NaN when the span has no rows.</summary>
    public (double Min, double Max) PctRange(long from, long to) {
        lock (_gate) {
            using var c = Cmd("SELECT min(pct), max(pct) FROM samples WHERE ts >= @from AND ts <= @to", ("@from", from), ("@to", to));
            using var r = c.ExecuteReader();
            // min and max come back NULL over an empty span, and N turns them into NaN.
            r.Read();
            return (N(r, 0), N(r, 1));
        }
    }

    public void AddCapacity(CapacityRow c) => Exec(
        "INSERT OR REPLACE INTO capacity (ts, design_mwh, full_mwh, cycles) VALUES (@ts, @d, @f, @c)",
        ("@ts", c.Ts), ("@d", c.DesignMwh), ("@f", c.FullMwh), ("@c", c.Cycles));

    static CapacityRow Capacity(SqliteDataReader r) => new() {
        Ts = r.GetInt64(0), DesignMwh = D(r, 1), FullMwh = D(r, 2), Cycles = r.IsDBNull(3) ? null : r.GetInt32(3),
    };

    public List<CapacityRow> Capacities(long from, long to) {
        var list = new List<CapacityRow>();
        lock (_gate) {
            using var c = Cmd("SELECT ts, design_mwh, full_mwh, cycles FROM capacity WHERE ts >= @from AND ts <= @to ORDER BY ts",
                ("@from", from), ("@to", to));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Capacity(r));
        }
        return list;
    }

    /// <summary>Latest capacity reading. Null before the first one is stored.</summary>
    public CapacityRow? LastCapacity() {
        lock (_gate) {
            using var c = Cmd("SELECT ts, design_mwh, full_mwh, cycles FROM capacity ORDER BY ts DESC LIMIT 1");
            using var r = c.ExecuteReader();
            return r.Read() ? Capacity(r) : null;
        }
    }

    // — sessions —

    /// <summary>Inserts a new session and returns its id, for later updates.</summary>
    public long OpenSession(SessionRow s) {
        lock (_gate) {
            using var c = Cmd(@"INSERT INTO sessions (kind, start_ts, end_ts, start_pct, end_pct, watt_sum, watt_n, start_mwh, end_mwh)
VALUES (@k, @s, @e, @sp, @ep, @ws, @wn, @sm, @em); SELECT last_insert_rowid();",
                ("@k", s.Kind), ("@s", s.Start), ("@e", s.End), ("@sp", s.StartPct), ("@ep", s.EndPct),
                ("@ws", s.WattSum), ("@wn", s.WattN), ("@sm", s.StartMwh), ("@em", s.EndMwh));
            // last_insert_rowid comes back as a long; anything else yields 0, which matches no
            // AUTOINCREMENT id.
            return c.ExecuteScalar() is long id ? id : 0;
        }
    }

    public void UpdateSession(SessionRow s) => Exec(
        "UPDATE sessions SET end_ts = @e, end_pct = @ep, watt_sum = @ws, watt_n = @wn, end_mwh = @em WHERE id = @id",
        ("@e", s.End), ("@ep", s.EndPct), ("@ws", s.WattSum), ("@wn", s.WattN), ("@em", s.EndMwh), ("@id", s.Id));

    static SessionRow Session(SqliteDataReader r) => new() {
        Id = r.GetInt64(0), Kind = r.GetInt32(1), Start = r.GetInt64(2), End = r.GetInt64(3),
        StartPct = r.GetDouble(4), EndPct = r.GetDouble(5), WattSum = r.GetDouble(6), WattN = r.GetInt32(7),
        StartMwh = D(r, 8), EndMwh = D(r, 9)
    };

    /// <summary>Sessions that overlap a span, newest first, at most limit of them. Sessions shorter than two minutes are dropped.</summary>
    public List<SessionRow> Sessions(long from, long to, int limit = 100_000) {
        var list = new List<SessionRow>();
        lock (_gate) {
            // Two spans overlap when each starts before the other ends. The line breaks are
            // flattened so the SQL text stays the same whatever line endings the source file has.
            using var c = Cmd("SELECT " + SessionCols + @" FROM sessions
WHERE end_ts >= @from AND start_ts <= @to AND end_ts - start_ts >= 120 ORDER BY start_ts DESC LIMIT @n".Replace("\r\n", "\n").Replace("\n", " "),
                ("@from", from), ("@to", to), ("@n", limit));
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Session(r));
        }
        return list;
    }

    /// <summary>The newest session whatever its length.</summary>
    public SessionRow? LastSession() {
        lock (_gate) {
            // Ordering by id rather than start_ts gives the session inserted last.
            using var c = Cmd("SELECT " + SessionCols + " FROM sessions ORDER BY id DESC LIMIT 1");
            using var r = c.ExecuteReader();
            return r.Read() ? Session(r) : null;
        }
    }

    // — alerts —

    /// <summary>Writes an alert unless one with the same key landed inside cooldownSec. Returns whether it wrote.</summary>
    public bool AddAlert(string key, int severity, string title, string message, long cooldownSec) {
        var now = Fmt.Now;
        lock (_gate) {
            // Only alerts strictly newer than now minus cooldownSec block a new one, so one that
            // is exactly cooldownSec old no longer counts.
            using (var c = Cmd("SELECT count(*) FROM alerts WHERE key = @k AND ts > @since", ("@k", key), ("@since", now - cooldownSec)))
                if (c.ExecuteScalar() is long n && n > 0) return false;
            using var c2 = Cmd("INSERT INTO alerts (ts, key, severity, title, message) VALUES (@ts, @k, @s, @t, @m)",
                ("@ts", now), ("@k", key), ("@s", severity), ("@t", title), ("@m", message));
            c2.ExecuteNonQuery();
            return true;
        }
    }

    /// <summary>Alerts not yet shown, oldest first, marked shown under the same lock.</summary>
    public List<AlertRow> TakeUnshownAlerts() {
        var list = new List<AlertRow>();
        lock (_gate) {
            using (var c = Cmd("SELECT id, ts, key, severity, title, message FROM alerts WHERE shown = 0 ORDER BY id")) {
                using var r = c.ExecuteReader();
                while (r.Read()) list.Add(new AlertRow {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), Key = r.GetString(2),
                    Severity = r.GetInt32(3), Title = r.GetString(4), Message = r.GetString(5),
                });
            }
            // Marking by id <= the last id read is the same as marking exactly those rows, because
            // the select and the update share the lock and no insert can slip in between them.
            if (list.Count > 0) using (var c = Cmd("UPDATE alerts SET shown = 1 WHERE id <= @id", ("@id", list[^1].Id))) c.ExecuteNonQuery();
        }
        return list;
    }

    /// <summary>On-disk size of the db file and its write-ahead log.</summary>
    public static long FileSize() {
        long size = 0;
        // The -shm file is not counted.
        foreach (var ext in new[] { "", "-wal" }) {
            var f = new FileInfo(Paths.DbFile + ext);
            if (f.Exists) size += f.Length;
        }
        return size;
    }
}
