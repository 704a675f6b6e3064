/*
 * Checks the pressure query routes under api/data against one fixed set of readings for spot 51;
 * each call is made by a newly signed-in client and must answer 200. The readings are two in
 * minute 10:00 (100 and 110), one per minute from 10:01 to 10:11 whose value is the minute number,
 * and one on the following day, so every expected count and mean below follows from them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static quasatix.Tests.ApiFactory;

namespace quasatix.Tests;

public class DataTests : IClassFixture<ApiFactory>
{
    readonly ApiFactory api;
    const string Day = "2026-03-10";

    public DataTests(ApiFactory api)
    {
        this.api = api;
        // xUnit builds this class anew for every test while the fixture and its tables persist, so
        // only the first test adds the readings.
        if (api.Db(db => db.Pressures.Any(p => p.IdSpot == "51"))) return;
        // Two readings in 10:00, one in each minute 10:01 to 10:11, and one the next day.
        api.AddPressures("51", new[] { ($"{Day} 10:00:05", 100.0), ($"{Day} 10:00:40", 110.0) }
            .Concat(Enumerable.Range(1, 11).Select(m => ($"{Day} 10:{m:00}:30", (double)m)))
            .Append(("2026-03-11 00:00:10", 999.0)).ToArray());
    }

    async Task<JsonElement> Post(string route, object body)
    {
        var response = await (await api.Client()).PostAsJsonAsync("api/data/" + route, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await Json(response);
    }

    static List<(DateTime, double)> Points(JsonElement rows) => rows.EnumerateArray()
        .Select(r => (r.GetProperty("timestamp").GetDateTime(), r.GetProperty("psiValue").GetDouble())).ToList();

    [Fact]
    public async Task Getdata_first_request_averages_only_the_ten_minute_marks()
    {
        // firstrequest true keeps only ten-minute marks: 10:00 averages 100 and 110 to 105, and
        // 10:10 has just 10.
        var rows = await Post("getdata", new { id = "51", date = Day, timespan = "24", firstrequest = true });
        Assert.Equal(new[] { (At($"{Day} 10:00"), 105.0), (At($"{Day} 10:10"), 10.0) }, Points(rows));
    }

    [Fact]
    public async Task Getdata_later_requests_give_the_ten_newest_minutes_oldest_first()
    {
        // Minutes 10:00 to 10:11 give twelve points; the ten newest run from 10:02 to 10:11 in
        // ascending order.
        var rows = Points(await Post("getdata", new { id = "51", date = Day, timespan = "24", firstrequest = false }));
        Assert.Equal(10, rows.Count);
        Assert.Equal((At($"{Day} 10:02"), 2.0), rows[0]);
        Assert.Equal((At($"{Day} 10:11"), 11.0), rows[^1]);
    }

    [Fact]
    public async Task Getdata_counts_hours_back_from_the_end_of_a_past_day_and_refuses_a_bad_timespan()
    {
        // Six hours back from the end of this past day covers 18:00 to midnight, where spot 51 has
        // no readings, so the answer is empty.
        Assert.Empty((await Post("getdata", new { id = "51", date = Day, timespan = "6", firstrequest = true })).EnumerateArray());
        var client = await api.Client();
        // A timespan that is not a number answers 400.
        var bad = await client.PostAsJsonAsync("api/data/getdata", new { id = "51", date = Day, timespan = "day", firstrequest = true });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Theory]
    [InlineData("getdata2")]
    [InlineData("getsingledata")]
    public async Task Every_minute_is_averaged(string route)
    {
        var rows = Points(await Post(route, new { id = "51", date = Day, timespan = "24" }));
        // Twelve minutes from 10:00 to 10:11; the first is the 105 mean of its two readings.
        Assert.Equal(12, rows.Count);
        Assert.Equal((At($"{Day} 10:00"), 105.0), rows[0]);
        Assert.Equal((At($"{Day} 10:11"), 11.0), rows[^1]);
    }

    [Fact]
    public async Task Getalldata_answers_the_raw_rows_of_the_day()
    {
        var rows = await Post("getalldata", new { id = "51", date = Day, timespan = "24" });
        // Thirteen raw rows, 2 plus 11, with the next day's 999 left out.
        Assert.Equal(13, rows.GetArrayLength());
        Assert.DoesNotContain(999.0, rows.EnumerateArray().Select(r => r.GetProperty("psiValue").GetDouble()));
    }

    [Fact]
    public async Task Getspotdata_answers_one_row_per_minute_of_the_day()
    {
        var rows = (await Post("getspotdata", new { id = "51", date = Day })).EnumerateArray().ToList();
        // 1440 rows are one per minute of 24 hours; index 600 is 10:00 and carries 100, and index
        // 540, 09:00, has no reading and a null value.
        Assert.Equal(1440, rows.Count);
        Assert.Equal(100, rows[600].GetProperty("psiValue").GetDouble());
        Assert.Equal(JsonValueKind.Null, rows[540].GetProperty("psiValue").ValueKind);
    }

    [Fact]
    public async Task Getgaugedata_keeps_values_within_both_thresholds()
    {
        var all = await Post("getgaugedata", new { id = "51", date = Day, mintres = 100, maxtres = 110, firstrequest = true });
        // Both thresholds are inclusive: 100 and 110 pass and the minute values 1 to 11 do not;
        // the newer value, 110, comes first.
        Assert.Equal(new[] { 110.0, 100.0 }, all.EnumerateArray().Select(r => r.GetProperty("psiValues").GetDouble()));
        var latest = await Post("getgaugedata", new { id = "51", date = Day, mintres = 100, maxtres = 110, firstrequest = false });
        // With firstrequest false the answer is a single object holding the latest value in range.
        Assert.Equal(110, latest.GetProperty("psiValues").GetDouble());

        var none = await (await api.Client()).PostAsJsonAsync("api/data/getgaugedata", new { id = "51", date = Day, mintres = 500, maxtres = 600 });
        // With nothing in range the route answers 204.
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
    }

    [Fact]
    public async Task GetDataBySpot_answers_the_day_and_getNextDataBySpot_its_last_five()
    {
        var day = (await Post("getDataBySpot", new { idSpot = "51", date = Day })).GetProperty("data");
        Assert.Equal(13, day.GetArrayLength());
        var five = Points((await Post("getNextDataBySpot", new { idSpot = "51", date = Day })).GetProperty("data"));
        // getNextDataBySpot gives the day's last five readings, 10:07 to 10:11, in ascending
        // order.
        Assert.Equal(new[] { 7.0, 8, 9, 10, 11 }, five.Select(p => p.Item2));
    }
}
