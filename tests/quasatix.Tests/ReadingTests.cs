/*
 * Posts readings to api/record/set as a form and checks the pressure, battery and signal rows it
 * writes, then reads the latest values back through the device and battery routes. Some tests
 * insert battery and signal rows directly to control their times.
 */
using System.Net.Http.Json;
using quasatix.Models;
using Xunit;
using static quasatix.Tests.ApiFactory;

namespace quasatix.Tests;

public class ReadingTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// PsiValue is formatted with the invariant culture so its decimal separator is a point;
    /// BattValue is whole volts.
    /// </summary>
    static FormUrlEncodedContent Reading(string spot, double psi, int volts) => new(new Dictionary<string, string>
    {
        ["IdSpot"] = spot, ["PsiValue"] = psi.ToString(System.Globalization.CultureInfo.InvariantCulture), ["BattValue"] = volts.ToString()
    });

    [Fact]
    public async Task Record_set_stores_pressure_battery_percentage_capped_at_100_and_signal()
    {
        var client = await api.Client();
        (await client.PostAsync("api/record/set", Reading("41", 101.5, 12))).EnsureSuccessStatusCode();
        (await client.PostAsync("api/record/set", Reading("41", 99.5, 14))).EnsureSuccessStatusCode();

        // Pressures are stored unchanged, 101.5 included, in the order posted.
        Assert.Equal(new[] { 101.5, 99.5 }, api.Db(db => db.Pressures.Where(p => p.IdSpot == "41").OrderBy(p => p.Id).Select(p => p.PsiValue).ToList()));
        // 12 V + 0.5 over the 11 V to 13.2 V range is 68 %; 14 V would be 159 % and is held at 100.
        Assert.Equal(new[] { 68, 100 }, api.Db(db => db.Batteries.Where(b => b.IdSpot == 41).OrderBy(b => b.Id).Select(b => b.BattValue).ToList()));
        // The second reading sets the spot's one signal row from the few seconds since the first.
        var signal = api.Db(db => db.Signals.Single(s => s.IdSpot == "41"));
        // The bounds allow for a slow run: a gap of at most 5 seconds is expected to give a
        // strength of at least 95.
        Assert.InRange(signal.GapSecond, 0, 5);
        Assert.InRange(signal.SignalStrength, 95, 100);
    }

    [Fact]
    public async Task Getdevicedata_answers_the_latest_pressure_battery_and_signal()
    {
        var client = await api.Client();
        await client.PostAsync("api/record/set", Reading("42", 80, 12));
        await client.PostAsync("api/record/set", Reading("42", 85, 13));

        var device = await Json(await client.PostAsJsonAsync("api/device/getdevicedata", new { id = "42" }));
        // The second reading is the latest: 85, and 13 V plus 0.5 over the 11 V to 13.2 V range is
        // about 114 %, held at 100.
        Assert.Equal(85, device.GetProperty("pressure").GetDouble());
        Assert.Equal(100, device.GetProperty("battery").GetInt32());
        Assert.InRange(device.GetProperty("signal").GetInt32(), 95, 100);
        // timestamp is a string formatted yyyy-MM-dd HH:mm:ss, compared with the newest stored
        // pressure time.
        Assert.Equal(api.Db(db => db.Pressures.Where(p => p.IdSpot == "42").Max(p => p.Timestamp)).ToString("yyyy-MM-dd HH:mm:ss"),
            device.GetProperty("timestamp").GetString());
    }

    [Fact]
    public async Task Getdevicedata_answers_the_newest_of_several_signal_rows()
    {
        api.AddPressures("45", ("2026-03-02 10:00", 60));
        api.Db(db =>
        {
            db.Batteries.Add(new Battery { IdSpot = 45, BattValue = 70, Timestamp = At("2026-03-02 10:00") });
            db.Signals.Add(new Signal { IdSpot = "45", SignalStrength = 10, LastUpdate = At("2026-03-01 10:00") });
            // The older signal row is saved first, so the newer row is also the later insert.
            db.SaveChanges();
            db.Signals.Add(new Signal { IdSpot = "45", SignalStrength = 90, LastUpdate = At("2026-03-02 10:00") });
            return db.SaveChanges();
        });

        var device = await Json(await (await api.Client()).PostAsJsonAsync("api/device/getdevicedata", new { id = "45" }));
        // 90 comes from the row with the later LastUpdate.
        Assert.Equal(90, device.GetProperty("signal").GetInt32());
    }

    [Fact]
    public async Task Getbatterylevel_answers_the_latest_battery_row()
    {
        api.Db(db =>
        {
            // Spot 44's row is newer than both spot 43 rows, so an answer of 55 at 11:00 shows the
            // route filters by spot before taking the latest.
            db.Batteries.AddRange(new Battery { IdSpot = 43, BattValue = 90, Timestamp = At("2026-03-01 10:00") },
                new Battery { IdSpot = 43, BattValue = 55, Timestamp = At("2026-03-01 11:00") },
                new Battery { IdSpot = 44, BattValue = 10, Timestamp = At("2026-03-01 12:00") });
            return db.SaveChanges();
        });

        var battery = await Json(await (await api.Client()).PostAsJsonAsync("api/battery/getbatterylevel", new { idspot = 43 }));
        Assert.Equal(55, battery.GetProperty("batt").GetInt32());
        Assert.Equal(At("2026-03-01 11:00"), battery.GetProperty("timestamp").GetDateTime());
    }
}
