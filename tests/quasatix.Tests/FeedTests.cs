/*
 * Checks the flow routes, the ai routes and the Swagger document through a signed-in client,
 * writing flow rows directly with AddFlow and pressure rows with AddPressures. Each test uses its
 * own spot ids or dates, so rows left by other tests in the shared fixture fall outside its
 * queries.
 */
using System.Net;
using System.Net.Http.Json;
using quasatix.Models;
using Xunit;
using static quasatix.Tests.ApiFactory;

namespace quasatix.Tests;

/// <summary>Flow data, the AI feed and the API description.</summary>
public class FeedTests(ApiFactory api) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Stores one flow row; a null rate is allowed and Velocity is fixed at 0.5.
    /// </summary>
    void AddFlow(string spot, float? rate, DateTime time) => api.Db(db =>
    {
        db.FlowDatas.Add(new FlowData { Spot_Id = spot, Flow_Rate = rate, Velocity = 0.5f, Timestamp = time });
        return db.SaveChanges();
    });

    [Fact]
    public async Task GetBsnwLatestData_averages_the_last_five_minutes_of_both_spots()
    {
        // Times are set relative to the current Jakarta time so they fall inside or outside a
        // five-minute window.
        var now = JakartaNow;
        AddFlow("kas", 1.234f, now.AddMinutes(-1));
        AddFlow("kas", 2.0f, now.AddMinutes(-2));
        AddFlow("kas", 100f, now.AddMinutes(-10));
        AddFlow("kas", null, now.AddMinutes(-3));
        AddFlow("kas2", 3.0f, now.AddMinutes(-1));

        var graph = (await Json(await (await api.Client()).GetAsync("api/flow/getBsnwLatestData"))).GetProperty("graph");
        // kas gives sensorA: 1.234 and 2.0 lie within five minutes and average 1.617, answered as
        // 1.62, while the ten-minute-old 100 and the null rate are left out; kas2 gives sensorB.
        Assert.Equal(1.62, graph.GetProperty("sensorA").GetDouble());
        Assert.Equal(3.0, graph.GetProperty("sensorB").GetDouble());
    }

    [Fact]
    public async Task GetBsnwData_answers_both_spots_of_the_day_and_refuses_another_date_format()
    {
        AddFlow("kas", 4f, At("2026-03-13 02:00"));
        AddFlow("kas", 5f, At("2026-03-13 01:00"));
        AddFlow("kas2", 6f, At("2026-03-13 03:00"));
        AddFlow("kas", 7f, At("2026-03-14 01:00"));
        var client = await api.Client();

        var body = await Json(await client.PostAsJsonAsync("api/flow/getBsnwData", new { date = "2026-03-13" }));
        var sensorA = body.GetProperty("result").GetProperty("sensorA").EnumerateArray().Select(r => r.GetProperty("flowRate").GetDouble());
        // sensorA lists the day's kas rows oldest first, 5 at 01:00 then 4 at 02:00; the next
        // day's 7 is left out.
        Assert.Equal(new[] { 5.0, 4.0 }, sensorA);
        Assert.Equal(1, body.GetProperty("result").GetProperty("sensorB").GetArrayLength());
        // data is 02:00, the newest kas time, not kas2's later 03:00.
        Assert.Equal(At("2026-03-13 02:00"), body.GetProperty("data").GetDateTime());

        // A date in day/month/year form answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/flow/getBsnwData", new { date = "13/03/2026" })).StatusCode);
    }

    [Fact]
    public async Task GetFlowData_answers_one_spot_of_the_day()
    {
        AddFlow("fl1", 8f, At("2026-03-15 02:00"));
        AddFlow("fl1", 9f, At("2026-03-16 02:00"));
        AddFlow("fl1", 11f, At("2026-03-15 18:30"));
        AddFlow("fl2", 10f, At("2026-03-15 02:00"));

        var rows = (await Json(await (await api.Client()).PostAsJsonAsync("api/flow/getFlowData", new { spot_Id = "fl1", date = "2026-03-15" })))
            .GetProperty("result").EnumerateArray().Select(r => r.GetProperty("flow_rate").GetDouble());
        // Both fl1 readings of the day, including the one at 18:30, in time order; the next day's
        // row and fl2 are excluded.
        Assert.Equal(new[] { 8.0, 11.0 }, rows);
    }

    [Fact]
    public async Task Ai_devicecheck_answers_the_time_of_the_last_reading()
    {
        api.AddPressures("71", ("2026-03-17 08:00", 10), ("2026-03-17 09:30", 11));
        var body = await Json(await (await api.Client()).PostAsJsonAsync("api/ai/devicecheck", new { id = "71" }));
        // lastUpdate is the time of spot 71's newest reading.
        Assert.Equal(At("2026-03-17 09:30"), body.GetProperty("lastUpdate").GetDateTime());
    }

    [Fact]
    public async Task Ai_getpressure_averages_per_gap_minutes()
    {
        api.AddPressures("72", ("2026-03-18 10:01", 10), ("2026-03-18 10:04", 20), ("2026-03-18 10:06", 30));
        var rows = (await Json(await (await api.Client()).PostAsJsonAsync("api/ai/getpressure", new { id = "72", date = "2026-03-18", gap = 5 })))
            .EnumerateArray().Select(r => (r.GetProperty("time").GetDateTime(), r.GetProperty("idSpot").GetDouble()));
        // Readings fall into five-minute buckets: 10:01 and 10:04 land in 10:00 and average 15,
        // and 10:06 lands in 10:05 with 30; the mean is read from the field named idSpot.
        Assert.Equal(new[] { (At("2026-03-18 10:00"), 15.0), (At("2026-03-18 10:05"), 30.0) }, rows);
    }

    [Fact]
    public async Task Swagger_describes_the_api_in_development()
    {
        // ApiFactory runs the host as Development, where the Swagger document is served.
        var json = await (await api.Client()).GetStringAsync("swagger/v1/swagger.json");
        Assert.Contains("/api/Record/set", json);
    }
}
