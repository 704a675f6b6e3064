/*
 * Serves flow-sensor readings from the FlowDatas table through three endpoints under api/Flow.
 * Each one filters by Spot_Id and compares stored Timestamp values directly with Jakarta
 * wall-clock times, so stored times are treated as Jakarta local time. getBsnwLatestData averages
 * the last five minutes for the fixed spots kas and kas2. getBsnwData returns one day for those
 * two spots, and getFlowData returns one day for a spot the caller names. Each endpoint catches
 * all exceptions and answers 400 with the message, and success bodies carry status "success".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using quasatix.Data;
using quasatix.Models;
using System.Globalization;
using System;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class FlowController : ControllerBase
    {
        /// <summary>
        /// Injected database context; every endpoint here only reads FlowDatas through it.
        /// </summary>
        private readonly AppDbContext _context;

        public FlowController(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Five-minute average flow for spots kas and kas2, plus the newest kas timestamp.
        /// </summary>
        [HttpGet("getBsnwLatestData")]
        public IActionResult GetBsnwLatestData()
        {
            try
            {
                string idSpotA = "kas";
                string idSpotB = "kas2";

                // Current time in Jakarta and the start of the last five minutes
                TimeZoneInfo jakartaZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                // Starting from UTC keeps the window independent of the server's zone; at 10:07
                // Jakarta it spans 10:02 to 10:07, both ends inclusive.
                DateTime nowUtc = DateTime.UtcNow;
                DateTime nowJakarta = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, jakartaZone);
                DateTime fiveMinutesAgo = nowJakarta.AddMinutes(-5);

                var chartDataA = _context.FlowDatas
                    .Where(p => p.Spot_Id == idSpotA && p.Timestamp >= fiveMinutesAgo && p.Timestamp <= nowJakarta && p.Flow_Rate != null)
                    .Select(p => p.Flow_Rate)
                    .ToList();

                var chartDataB = _context.FlowDatas
                    .Where(p => p.Spot_Id == idSpotB && p.Timestamp >= fiveMinutesAgo && p.Timestamp <= nowJakarta && p.Flow_Rate != null)
                    .Select(p => p.Flow_Rate)
                    .ToList();

                // Flow_Rate is nullable; null readings are left out above, so the cast never sees
                // one. An empty window reports 0, e.g. readings 1.234 and 2.0 average to 1.62.
                double avgFlowA = chartDataA.Any() ? Math.Round(chartDataA.Select(p => (double)p!).Average(), 2) : 0;
                double avgFlowB = chartDataB.Any() ? Math.Round(chartDataB.Select(p => (double)p!).Average(), 2) : 0;

                // Scans all kas rows, not just the window; with none it yields DateTime.MinValue,
                // not null.
                var chartDataLastTime = _context.FlowDatas
                    .Where(p => p.Spot_Id == idSpotA)
                    .OrderByDescending(p => p.Timestamp)
                    .Select(p => p.Timestamp).FirstOrDefault();

                return Ok(new
                {
                    status = "success",
                    data = chartDataLastTime,
                    graph = new
                    {
                        sensorA = avgFlowA,
                        sensorB = avgFlowB
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure, such as an unresolvable time zone ID, becomes a 400 carrying only
                // the exception message.
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Full-day series for kas and kas2 on one Jakarta calendar day.
        /// </summary>
        [HttpPost("getBsnwData")]
        [Authorize]
        public IActionResult GetBsnwData([FromBody] BsnwRequest request)
        {
            try
            {
                string idSpotA = "kas";
                string idSpotB = "kas2";

                // Define the Jakarta timezone
                TimeZoneInfo jakartaZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                // Calculate start and end of the requested day in Jakarta timezone
                DateTime jakartaDate = DateTime.ParseExact(request.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // A null Date or one not in yyyy-MM-dd throws in ParseExact and ends as a 400; the
                // end bound below is used with a strict less-than.
                DateTime jakartaStartDate = new DateTime(jakartaDate.Year, jakartaDate.Month, jakartaDate.Day, 0, 0, 0);
                DateTime jakartaEndDate = new DateTime(jakartaDate.Year, jakartaDate.Month, jakartaDate.Day, 23, 59, 59, 999);

                // Use the DB timestamps as Jakarta times
                var chartDataA = _context.FlowDatas
                    .Where(p => p.Spot_Id == idSpotA && p.Timestamp >= jakartaStartDate && p.Timestamp < jakartaEndDate)
                    .Select(p => new { p.Timestamp, FlowRate = p.Flow_Rate, p.Velocity })
                    .OrderBy(p => p.Timestamp)
                    .ToList();

                var chartDataB = _context.FlowDatas
                    .Where(p => p.Spot_Id == idSpotB && p.Timestamp >= jakartaStartDate && p.Timestamp < jakartaEndDate)
                    .Select(p => new { p.Timestamp, FlowRate = p.Flow_Rate, p.Velocity })
                    .OrderBy(p => p.Timestamp)
                    .ToList();

                // The kas list is sorted ascending, so its last row is that day's latest; with no
                // kas rows data is null even if kas2 has some.
                var chartDataLastTime = chartDataA.LastOrDefault()?.Timestamp;

                return Ok(new
                {
                    status = "success",
                    data = chartDataLastTime,
                    result = new
                    {
                        sensorA = chartDataA,
                        sensorB = chartDataB
                    }
                });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [HttpPost("getFlowData")]
        [Authorize]
        public IActionResult GetFlowData([FromBody] FlowGetDataRequest request)
        {
            try
            {
                var id = request.Spot_Id;
                // DateTime.Parse follows the server's current culture; the Unspecified kind makes
                // the value compare as plain wall-clock time, and any time part is dropped on the
                // next line, e.g. 14:30 still starts the day at 00:00.
                var jakartaDate = DateTime.SpecifyKind(DateTime.Parse(request.Date), DateTimeKind.Unspecified);
                var startJakarta = jakartaDate.Date; // 00:00 Jakarta
                // One tick before next midnight, so the inclusive range covers the whole day.
                var endJakarta = startJakarta.AddDays(1).AddTicks(-1); // 23:59.999 Jakarta

                // Query with Jakarta range
                var data = _context.FlowDatas
                    .Where(p => p.Spot_Id == id && p.Timestamp >= startJakarta && p.Timestamp <= endJakarta).AsEnumerable()
                    .Where(p => p.Timestamp.Date == startJakarta.Date)
                    .Select(p => new { timestamp = p.Timestamp, flow_rate = p.Flow_Rate, velocity = p.Velocity })
                    .OrderBy(p => p.timestamp)
                    .ToList();

                // The range filter runs in the database; the calendar-date recheck and the sort
                // run in memory after AsEnumerable.
                return Ok(new { status = "success", result = data });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

    }
}
