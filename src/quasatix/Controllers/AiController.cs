/*
 * Serves two authorized endpoints over pressure readings in the database context. One returns the
 * newest reading time for a spot. The other loads one day of readings for a spot and rounds each
 * timestamp down to a bucket of the requested width in minutes. It then returns the average psi
 * per bucket in time order. Both turn any exception into a 400 response carrying the exception
 * message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System;
using System.Globalization;

using quasatix.Models;
using quasatix.Data;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]

    public class AiController : ControllerBase
    {
        private readonly AppDbContext _context;

        public AiController(AppDbContext context)
        {
            _context = context;
        }

        [HttpPost("devicecheck")]
        [Authorize]
        public IActionResult DeviceCheck([FromBody] AiDeviceCheckRequest request)
        {
            try
            {
                string id = request.Id;
                // Takes the newest reading for the spot. With no readings, fetch is null and
                // lastUpdate comes back as null rather than as an error.
                var fetch = _context.Pressures.Where(p => p.IdSpot == id).OrderByDescending(p => p.Timestamp).FirstOrDefault();

                return Ok(
                    new
                    {
                        lastUpdate = fetch?.Timestamp
                    }
                );

            }
            catch (Exception e)
            {
                return BadRequest(new { error = e.Message });

            }
        }

        [HttpPost("getpressure")]
        [Authorize]
        public IActionResult GetPressure([FromBody] AiPressureRequest request)
        {
            try
            {
                string id = request.Id;
                // Fixed at 24, so the start time below is always midnight of the requested day.
                int timespan = 24;
                // Bucket width in minutes. A zero gap makes the grouping below divide by zero, and
                // the catch returns that as a 400.
                int sampleMinutes = request.Gap;

                // Get date from plt
                DateTime utcDate = DateTimeOffset.Parse(request.Date, null, DateTimeStyles.AssumeUniversal).UtcDateTime;

                // Get timezone Asia/Jakarta
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                DateTime pltDate = TimeZoneInfo.ConvertTimeFromUtc(utcDate, tz); // Date : 2026-02-18 06:40 WIB
                DateTime pltNow = TimeZoneInfo.ConvertTime(DateTime.Now, tz);   // Now  :  2026-02-20 09:00 WIB

                // Build effective end time
                // PLT date = today -> use now, otherwise use actual date plt
                var effectiveEnd = (pltDate.Date == pltNow.Date)
                    ? pltNow                                                            // Use current time now
                    : new DateTime(pltDate.Year, pltDate.Month, pltDate.Day, 23, 59, 59, DateTimeKind.Local); // Use current date with 23:59 time

                // Build start and end time to query
                DateTime startTime = (timespan == 24) ? new DateTime(pltDate.Year, pltDate.Month, pltDate.Day, 0, 0, 0, DateTimeKind.Local) : effectiveEnd.AddHours(-timespan);
                // Example: a past request date covers 00:00:00 to 23:59:59 of that day. Today's
                // date covers midnight up to the current Jakarta time.
                DateTime endTime = effectiveEnd;

                // Query
                var data = _context.Pressures.Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= endTime)
                    .OrderBy(p => p.Timestamp)
                    .ToList();

                // The query already filters on one spot id, so this list holds at most that id. It
                // has an entry whenever any bucket exists.
                var allIds = data.Select(d => d.IdSpot).Distinct().ToList();

                var result = data
                    .GroupBy(p =>
                    {
                        // Floors the timestamp to a multiple of sampleMinutes by integer division
                        // on whole minutes. Example with a gap of 15: 06:40 is minute 400 of its
                        // day, 400/15 is 26, and 26*15 is 390, giving 06:30. A day has 1440
                        // minutes, so buckets line up with midnight whenever the gap divides 1440.
                        return new DateTime((p.Timestamp.Ticks / TimeSpan.TicksPerMinute / sampleMinutes) * sampleMinutes * TimeSpan.TicksPerMinute);
                    })
                    // Each time group
                    .Select(g =>
                    {
                        // Dictionary of average psi by id, for easy lookup
                        var psiById = g
                            .GroupBy(p => p.IdSpot)
                            .ToDictionary(grp => grp.Key, grp => grp.Average(p => p.PsiValue));

                        // Build array following allIds order
                        var psiValue = allIds
                            .Select(idSpot => psiById.ContainsKey(idSpot) ? psiById[idSpot] : 0.0)
                            .ToList();

                        // IdSpot carries the bucket's average psi for the single spot, not an
                        // identifier. Buckets come out in ascending time because the list was
                        // ordered and GroupBy keeps first-seen order.
                        return new
                        {
                            Time = g.Key,
                            IdSpot = psiValue[0]
                        };
                    })
                .ToList();

                return Ok(result);

            }
            catch (Exception e)
            {
                return BadRequest(new { error = e.Message });

            }

        }
    }
}
