/*
 * Checks the three CSV exports against a database filled out of time order. The current culture is
 * set to German so that any culture-dependent number formatting would show up. Each file must
 * start with a UTF-8 byte order mark, separate rows with CRLF, put a header first and list rows
 * oldest first.
 */
using System.Globalization;
using System.Text;
using Volt.Core;

namespace Volt.Tests;

[Collection("Env")]
public sealed class ExportTests
{
    static string[] Lines(string file)
    {
        var bytes = File.ReadAllBytes(file);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // Decoding starts after the three mark bytes, and empty entries are dropped so the
        // trailing CRLF adds no row.
        return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Csvs_have_a_bom_a_header_rows_oldest_first_and_invariant_numbers()
    {
        using var data = new TempData();
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            using var db = new Db();
            db.InsertSample(new SampleRow { Ts = 2000, Pct = 49.5, State = BatState.Discharging, Watts = 12.345, Mwh = 40_000, Eta = 7260 });
            db.InsertSample(new SampleRow { Ts = 1000, Pct = 80, State = BatState.Charging, Ac = true });
            db.OpenSession(new SessionRow { Kind = BatState.Discharging, Start = 5000, End = 5390, StartPct = 60, EndPct = 55.5 });
            db.OpenSession(new SessionRow { Kind = BatState.Charging, Start = 1000, End = 1600, StartPct = 20, EndPct = 30, WattSum = 90, WattN = 2 });
            db.AddCapacity(new CapacityRow { Ts = 1000, DesignMwh = 50_000, FullMwh = 44_444, Cycles = 7 });

            string f(string name) => Path.Combine(data.Dir, name);
            Assert.Equal(2, Export.Readings(db, 0, 10_000, f("r.csv")));
            Assert.Equal(2, Export.Sessions(db, 0, 10_000, f("s.csv")));
            Assert.Equal(1, Export.Capacity(db, 0, 10_000, f("c.csv")));

            var r = Lines(f("r.csv"));
            Assert.Equal("Time,Charge %,State,On mains,Watts,Volts,Remaining mWh,Minutes remaining", r[0]);
            Assert.EndsWith(",80,Charging,Yes,,,,", r[1]);
            // 12.345 W rounds to 12.35 and 7260 s of Eta is 121 minutes, while de-DE formatting
            // would have written 49,5.
            Assert.EndsWith(",49.5,Discharging,No,12.35,,40000,121", r[2]);

            var s = Lines(f("s.csv"));
            Assert.Equal(3, s.Length);
            Assert.StartsWith("Charge,", s[1]);
            // In the charging session, 600 s is 10 minutes, 20 to 30 is a change of 10, and a
            // WattSum of 90 over 2 samples averages 45.00.
            Assert.EndsWith(",10,20,30,10,45.00", s[1]);
            // The discharge lasts 390 s, which is 6.5 minutes, with a change of -4.5; with no watt
            // samples the last column stays empty.
            Assert.EndsWith(",6.5,60,55.5,-4.5,", s[2]);

            var c = Lines(f("c.csv"));
            Assert.Equal(2, c.Length);
            // 44444 of 50000 mWh rounds to 88.9%.
            Assert.EndsWith(",50000,44444,88.9,7", c[1]);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
