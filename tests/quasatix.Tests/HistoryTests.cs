/*
 * Checks the api/history routes, which cut a day into slots of timeFilter minutes and average
 * pressure per spot in each slot. The seeded readings are for spots 1 and 62 on 2026-03-12, plus
 * one on the next day that every route must leave out. A bad date on any of three routes answers
 * 400 with a message and no stack trace.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static quasatix.Tests.ApiFactory;

namespace quasatix.Tests;

public class HistoryTests : IClassFixture<ApiFactory>
{
    readonly ApiFactory api;
    const string Day = "2026-03-12";

    public HistoryTests(ApiFactory api)
    {
        this.api = api;
        // Seeds only while the pressure table is empty, so the readings are added once per fixture
        // even though each test gets a new instance.
        if (api.Db(db => db.Pressures.Any())) return;
        api.AddPressures("1", ($"{Day} 01:10", 50), ($"{Day} 01:50", 70), ($"{Day} 16:00", 40), ("2026-03-13 00:10", 5));
        api.AddPressures("62", ($"{Day} 01:20", 80));
    }

    async Task<HttpResponseMessage> Post(string route, object body) =>
        await (await api.Client()).PostAsJsonAsync("api/history/" + route, body);

    /// <summary>
    /// Reads idSpot and the named average from each entry of a slot, rounded to two places before
    /// comparing.
    /// </summary>
    static List<(int, double)> Spots(JsonElement slot, string id, string avg) => slot.GetProperty("data").EnumerateArray()
        .Select(s => (s.GetProperty(id).GetInt32(), Math.Round(s.GetProperty(avg).GetDouble(), 2))).ToList();

    [Fact]
    public async Task Gethistdata_averages_every_spot_per_slot_and_clips_the_last_slot_at_midnight()
    {
        // 900 minutes gives two slots: 00:00 to 15:00, and 15:00 up to midnight rather than to
        // 06:00 of the next day.
        var slots = (await Json(await Post("gethistdata", new { dateFilter = Day, timeFilter = 900 }))).EnumerateArray().ToList();
        Assert.Equal(new[] { "00:00 - 15:00", "15:00 - 00:00" }, slots.Select(s => s.GetProperty("label").GetString()));
        // Spot 1 averages 50 and 70 to 60; the next day's 00:10 reading falls outside both slots.
        Assert.Equal(new List<(int, double)> { (1, 60), (62, 80) }, Spots(slots[0], "idSpot", "averagePsi"));
        Assert.Equal(new List<(int, double)> { (1, 40) }, Spots(slots[1], "idSpot", "averagePsi"));

        // A timeFilter of 0 answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("gethistdata", new { dateFilter = Day, timeFilter = 0 })).StatusCode);
    }

    [Fact]
    public async Task Getsplittedhistdata_puts_each_reading_in_its_slot_for_the_chosen_spots()
    {
        // 60-minute slots make 24; idFilter 1 keeps spot 62's 01:20 reading out, and slot 16 holds
        // the 16:00 reading.
        var slots = (await Json(await Post("getsplittedhistdata", new { dateFilter = Day, timeFilter = 60, idFilter = new[] { 1 } }))).EnumerateArray().ToList();
        Assert.Equal(24, slots.Count);
        Assert.Equal("01:00 - 02:00", slots[1].GetProperty("label").GetString());
        Assert.Equal(new List<(int, double)> { (1, 60) }, Spots(slots[1], "idSpot", "avgPsiValues"));
        Assert.Equal(new List<(int, double)> { (1, 40) }, Spots(slots[16], "idSpot", "avgPsiValues"));
        Assert.Empty(slots[0].GetProperty("data").EnumerateArray());

        // An empty idFilter answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("getsplittedhistdata", new { dateFilter = Day, timeFilter = 60, idFilter = new int[0] })).StatusCode);
    }

    [Fact]
    public async Task Tocsv_writes_only_slots_where_every_spot_has_data_and_the_first_reaches_the_trim()
    {
        var response = await Post("tocsv", new { dateFilter = Day, timeFilter = 60, idFilter = new[] { 1, 62 }, trimFilter = 0 });
        Assert.Equal("text/csv", response.Content.Headers.ContentType!.MediaType);
        var lines = (await response.Content.ReadAsStringAsync()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Only the 01:00 slot has data for both spots, so it is the single data row; the 16:00
        // slot has spot 1 only and is dropped.
        Assert.Equal(new[] { "timestamp,SPOT MGS BJG,Spot 62", "2026-03-12 01:00:00,60.00,80.00" }, lines);

        var trimmed = await Post("tocsv", new { dateFilter = Day, timeFilter = 60, idFilter = new[] { 1, 62 }, trimFilter = 61 });
        // A trim of 61 is above spot 1's 60, so only the header remains.
        Assert.Single((await trimmed.Content.ReadAsStringAsync()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Theory]
    [InlineData("gethistdata")]
    [InlineData("getsplittedhistdata")]
    [InlineData("tocsv")]
    public async Task A_bad_date_answers_400_with_the_message_and_no_stack_trace(string route)
    {
        var response = await Post(route, new { dateFilter = "bad", timeFilter = 60, idFilter = new[] { 1 } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await Json(response);
        Assert.True(body.TryGetProperty("message", out _));
        Assert.False(body.TryGetProperty("stackTrace", out _));
    }

    [Fact]
    public async Task Checkforlowest_answers_the_readings_of_the_day_below_psi()
    {
        api.AddPressures("63", ($"{Day} 08:00", 100), ($"{Day} 09:00", 90), ($"{Day} 10:00", 70), ($"{Day} 11:00", 95), ("2026-03-13 08:00", 10));

        var low = await Json(await Post("checkforlowest", new { dateFilter = Day, psi = 95, idSpot = 63 }));
        // Strictly below 95 are 90 and 70; 95 itself, 100 and the next day's 10 are not returned,
        // and sorting makes the check independent of answer order.
        Assert.Equal(new[] { 90.0, 70.0 }, low.EnumerateArray().Select(r => r.GetProperty("psiValue").GetDouble()).Order().Reverse());
        // 70 is not below 70, so nothing is returned.
        Assert.Empty((await Json(await Post("checkforlowest", new { dateFilter = Day, psi = 70, idSpot = 63 }))).EnumerateArray());
    }
}
