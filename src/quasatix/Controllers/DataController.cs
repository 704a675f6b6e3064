/*
 * Serves pressure readings for one spot through POST endpoints that all require an authenticated
 * caller and all read the Pressures set of the injected AppDbContext. Each action parses a date
 * string from the request body and turns it into a calendar day or a time window. It then filters
 * readings by spot id inside that window. The results come back in different shapes: raw rows,
 * per-minute or ten-minute averages, the newest few points, a single newest value, or a gap-filled
 * one-minute grid. Most windows are computed in Asia/Jakarta wall-clock time, and the actions
 * share no state beyond the context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using quasatix.Data;
using quasatix.Models;

namespace quasatix.Controllers
{
    /// <summary>
    /// With ApiController and this route template, every action below is reached at api/Data
    /// followed by its own route, and each one reads its parameters from the JSON body.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class DataController : ControllerBase
    {
        /// <summary>
        /// Injected per controller instance and used by every action to query Pressures.
        /// </summary>
        private readonly AppDbContext _context;

        public DataController(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns at most the five newest readings of the requested spot on the requested UTC
        /// calendar day, in ascending time order.
        /// </summary>
        [HttpPost("getNextDataBySpot")]
        [Authorize]
        public IActionResult GetNextDataBySpot([FromBody] BySpotRequest request)
        {
            try
            {
                string id = request.IdSpot;
                // Without AssumeUniversal, a string lacking an offset is read in the server's
                // local zone before conversion; the day compared is the UTC date, not a Jakarta
                // date as in most actions below.
                DateTime date = DateTimeOffset.Parse(request.Date).UtcDateTime;

                // The descending sort plus Take(5) picks the newest five, and the second OrderBy
                // only reorders those five; for readings at 10:00 through 10:06 the result is
                // 10:02, 10:03, 10:04, 10:05, 10:06.
                var data_optimized = _context.Pressures
                                   .Where(p => p.IdSpot == id && p.Timestamp.Date == date.Date)
                                   .Select(p => new
                                   {
                                       p.Id,
                                       p.Timestamp,
                                       p.PsiValue
                                   })
                                   .OrderByDescending(p => p.Timestamp)
                                   .Take(5)
                                   .OrderBy(p => p.Timestamp) // optional, to maintain ascending time
                                   .ToList();

                // Echoes the request's spot id and the original, unparsed date string next to the
                // rows.
                return Ok(new { IdSpot = request.IdSpot, Date = request.Date, data = data_optimized });
            }
            catch (Exception e)
            {
                // Any exception in the try, whether from parsing or from the query, becomes a 400
                // whose body carries only the exception message.
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Returns every reading of the spot on the requested UTC calendar day as timestamp and
        /// value pairs, oldest first, with no limit or averaging.
        /// </summary>
        [HttpPost("getDataBySpot")]
        [Authorize]
        public IActionResult GetDataBySpot([FromBody] BySpotRequest request)
        {
            try
            {
                string id = request.IdSpot;
                // Same parsing as the action above, so the UTC date selects the day: an instant
                // given as 01:00+07:00 is 18:00 UTC of the previous day and selects that earlier
                // day.
                DateTime date = DateTimeOffset.Parse(request.Date).UtcDateTime;

                var data_optimized = _context.Pressures
                                   .Where(p => p.IdSpot == id && p.Timestamp.Date == date.Date)
                                   .Select(p => new
                                   {
                                       p.Timestamp,
                                       p.PsiValue
                                   })
                                   .OrderBy(p => p.Timestamp)
                                   .ToList();

                return Ok(new { IdSpot = request.IdSpot, Date = request.Date, data = data_optimized });
            }
            catch(Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }   

        /// <summary>
        /// Returns pressure values for the spot on one Jakarta calendar day that fall inside the
        /// range Mintres to Maxtres, either all of them newest first or only the newest one.
        /// </summary>
        [HttpPost("getgaugedata")]
        [Authorize]
        public IActionResult GetGaugeData([FromBody] GaugeRequest request) 
        {
            try
            {
                string id = request.Id;
                // Both thresholds are inclusive bounds on PsiValue; if Mintres is greater than
                // Maxtres, no reading can match.
                float minTres = request.Mintres;
                float maxTres = request.Maxtres;
                bool firstRequest = request.Firstrequest;

                // AssumeUniversal makes an offset-less string count as UTC; the instant is then
                // moved to Jakarta (UTC+7, no daylight saving), so 20:00 UTC becomes 03:00 of the
                // next local day, and that next day is queried.
                DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                // FindSystemTimeZoneById throws if the host has no zone with this id, and the
                // catch turns that into a 400.
                TimeZoneInfo indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                // Konversi DateTime
                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

                // The day bounds are Jakarta wall-clock values with no offset, so the filter
                // selects the intended day only when Timestamp holds the same clock.
                DateTime startOfDay = localTime.Date;
                DateTime endOfDay = localTime.Date.AddDays(1).AddTicks(-1); // Akhir hari (23:59:59.9999999)

                 // On the first request the whole matching day is returned as a list of objects
                 // with a PsiValues field, newest first.
                 if (firstRequest == true) 
                 {
                     var pressure_data = _context.Pressures
                            .Where(p => p.IdSpot == id && p.Timestamp >= startOfDay && p.Timestamp <= endOfDay && p.PsiValue >= minTres && p.PsiValue <= maxTres)
                            .OrderByDescending(p => p.Timestamp)
                            .AsNoTracking()
                            .Select(g => new
                            {
                                PsiValues = g.PsiValue
                            })
                            .ToList();

                     return Ok(pressure_data);
                 }

                 // Same filter and order as the first-request branch, left unexecuted here so that
                 // only one row is fetched below.
                 var sekali_pressure_data = _context.Pressures
                            .Where(p => p.IdSpot == id && p.Timestamp >= startOfDay && p.Timestamp <= endOfDay && p.PsiValue >= minTres && p.PsiValue <= maxTres)
                            .OrderByDescending(p => p.Timestamp)
                            .AsNoTracking()
                            .Select(g => new
                            {
                                PsiValues = g.PsiValue
                            });

                 // FirstOrDefault over the descending order yields the latest in-range value, or
                 // null when no reading on that day lies inside the range.
                 return Ok(sekali_pressure_data.FirstOrDefault());

            }
            catch (Exception e) 
            {
                return BadRequest(new { message = e.Message });
            }
        }
        /// <summary>
        /// Returns averaged readings for the spot over a window ending at the pivot time: on the
        /// first request one point per ten-minute mark, otherwise only the latest ten per-minute
        /// averages.
        /// </summary>
        [HttpPost("getdata")]
        [Authorize]
        public IActionResult GetData([FromBody] DataRequest request)
        {
            try
            {
                //int timespan 24, 12, 6
                string id = request.Id;
                bool firstRequest = request.Firstrequest;
                // int.Parse throws on a missing or non-numeric timespan, which ends in a 400; only
                // 24 gets special handling below, and any other value is used as a count of hours.
                int timespan = int.Parse(request.Timespan);

                // Convert incoming date to local time zone
                DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                TimeZoneInfo indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                // Convert to local time
                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

                // Determine if we should use current time or end of day
                DateTime currentIndoTime = TimeZoneInfo.ConvertTime(DateTime.Now, indoTimeZone);
                DateTime pivotTime;

                // For today at 14:30 Jakarta with timespan 6, the window is 08:30 to 14:30; for a
                // past day with timespan 12, it is 11:59:59 to 23:59:59. Timespan 24 starts at
                // 00:00 of the requested day instead, and a negative value puts the start after
                // the pivot, so nothing matches.
                if (localTime.Date == currentIndoTime.Date)
                {
                    // Querying for "today" - use actual current time
                    pivotTime = currentIndoTime;
                }
                else
                {
                    // Querying for a past date - use end of that day
                    pivotTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);
                }

                // Calculate start time
                DateTime startTime = timespan == 24
                    ? new DateTime(localTime.Year, localTime.Month, localTime.Day, 0, 0, 0, DateTimeKind.Local)
                    : pivotTime.AddHours(-timespan);

                // Fetch data
                var data = _context.Pressures
                           .Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= pivotTime)
                           .ToList();

                // Group by 10 minutes
                if (firstRequest == true)
                {
                    // The rows were already loaded with ToList, so this filtering and grouping run
                    // in memory. Only readings at minute 0, 10, 20, 30, 40 or 50 are kept, so each
                    // ten-minute bucket holds readings from that exact minute: readings at
                    // 09:10:05 and 09:10:40 average into one 09:10 point, while a reading at 09:13
                    // is dropped.
                    var groupData_firstTime = data
                        .Where(p => p.Timestamp.Minute % 10 == 0)
                        .GroupBy(p => new
                        {
                            p.Timestamp.Year,
                            p.Timestamp.Month,
                            p.Timestamp.Day,
                            p.Timestamp.Hour,
                            MinuteGroup = p.Timestamp.Minute / 10 * 10
                        })
                        .Select(g => new
                        {
                            Timestamp = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, g.Key.MinuteGroup, 0),
                            PsiValue = g.Average(e => e.PsiValue)
                        })
                        .OrderBy(x => x.Timestamp)
                        .ToList();

                    return Ok(groupData_firstTime);
                }

                // Non-first requests average per calendar minute, keep the ten newest minutes
                // through the descending sort and Take(10), then put those back in ascending
                // order; minutes without readings produce no point.
                var groupData = data
                .GroupBy(p => new
                {
                    p.Timestamp.Year,
                    p.Timestamp.Month,
                    p.Timestamp.Day,
                    p.Timestamp.Hour,
                    p.Timestamp.Minute
                })
                .Select(g => new
                {
                    Timestamp = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, g.Key.Minute, 0),
                    PsiValue = g.Average(e => e.PsiValue)
                })
                .OrderByDescending(x => x.Timestamp)
                .Take(10)
                .OrderBy(x => x.Timestamp)
                .ToList();

                return Ok(groupData);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Returns one averaged point per minute across the whole window, with no first-request
        /// mode and no cap on the number of points.
        /// </summary>
        [HttpPost("getdata2")]
        [Authorize]
        public IActionResult GetData2([FromBody] DataRequest request)
        {
            try
            {
                string id = request.Id;
                int timespan = int.Parse(request.Timespan);

                // Convert incoming date to local time zone
                DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                TimeZoneInfo indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                // Convert to local time
                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

                // Determine if we should use current time or end of day
                DateTime currentIndoTime = TimeZoneInfo.ConvertTime(DateTime.Now, indoTimeZone);
                DateTime pivotTime;

                // The pivot and start rules match GetData: today ends at the current Jakarta time,
                // a past day ends at 23:59:59, and timespan 24 starts at local midnight.
                if (localTime.Date == currentIndoTime.Date)
                {
                    // Querying for "today" - use actual current time
                    pivotTime = currentIndoTime;
                }
                else
                {
                    // Querying for a past date - use end of that day
                    pivotTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);
                }

                // Calculate start time
                DateTime startTime = timespan == 24
                    ? new DateTime(localTime.Year, localTime.Month, localTime.Day, 0, 0, 0, DateTimeKind.Local)
                    : pivotTime.AddHours(-timespan);

                // Fetch data
                var data = _context.Pressures
                           .Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= pivotTime);

                // Group by minute
                var groupedData = data
                    .GroupBy(p => new
                    {
                        DateOnly = p.Timestamp.Date,
                        p.Timestamp.Hour,
                        p.Timestamp.Minute
                    })
                    .Select(g => new
                    {
                        g.Key.DateOnly,
                        g.Key.Hour,
                        g.Key.Minute,
                        PsiValue = g.Average(e => e.PsiValue)
                    })
                    .OrderBy(x => x.DateOnly)
                    .ThenBy(x => x.Hour)
                    .ThenBy(x => x.Minute)
                    .ToList();

                // Convert to include full Timestamp again
                var result = groupedData.Select(d =>
                {
                    // No ToList precedes the grouping, so EF Core has to translate the GroupBy on
                    // date, hour and minute and the Average into the database query; anything it
                    // cannot translate throws and ends in a 400. Each key is then rebuilt in
                    // memory: a date at 00:00 plus 9 hours plus 5 minutes gives 09:05.
                    DateTime fullTimestamp = d.DateOnly; // Date from the key
                    fullTimestamp = fullTimestamp.AddHours(d.Hour);
                    return new
                    {
                        Timestamp = fullTimestamp.AddMinutes(d.Minute),
                        PsiValue = d.PsiValue
                    };
                })
                .OrderBy(x => x.Timestamp)
                .ToList();

                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Returns the raw Pressures entities in the window as loaded, with every mapped column and
        /// no grouping, sorting or projection, so row order is whatever the database returns.
        /// </summary>
        [HttpPost("getalldata")]
        [Authorize]
        public IActionResult GetAllData([FromBody] DataRequest request)
        {
            try
            {
                //int timespan 24, 12, 6
                string id = request.Id;
                int timespan = int.Parse(request.Timespan);

                // Convert incoming date to local time zone
                DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                TimeZoneInfo indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                // Convert to local time
                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

                // Determine if we should use current time or end of day
                DateTime currentIndoTime = TimeZoneInfo.ConvertTime(DateTime.Now, indoTimeZone);
                DateTime pivotTime;

                if (localTime.Date == currentIndoTime.Date)
                {
                    // Querying for "today" - use actual current time
                    pivotTime = currentIndoTime;
                }
                else
                {
                    // Querying for a past date - use end of that day
                    pivotTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);
                }

                // Calculate start time
                DateTime startTime = timespan == 24
                    ? new DateTime(localTime.Year, localTime.Month, localTime.Day, 0, 0, 0, DateTimeKind.Local)
                    : pivotTime.AddHours(-timespan);

                // Fetch data
                var data = _context.Pressures
                           .Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= pivotTime)
                           .ToList();

                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }
        /// <summary>
        /// Returns a fixed grid of one-minute slots covering the whole Jakarta calendar day, each
        /// holding a nearby reading's value or null.
        /// </summary>
        [HttpPost("getspotdata")]
        [Authorize]
        public IActionResult GetSpotData([FromBody] DataSpotRequest request)
        {
            // These parsing and time-zone steps sit outside the try, so an unparsable date or a
            // missing zone is not turned into the 400 response built by the catch below.
            string id = request.Id;

            // Konversi tanggal ke local timezone (Asia/Jakarta)
            DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
            var indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

            // Ambil waktu sekarang (local)
            DateTime currentIndoTime = TimeZoneInfo.ConvertTime(DateTime.Now, indoTimeZone);

            // Tentukan apakah ini hari ini
            DateTime pivotTime = (localTime.Date == currentIndoTime.Date)
                ? currentIndoTime
                : new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);

            // Ambil data dari jam 00:00 sampai 23:59:59
            DateTime startTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 0, 0, 0, DateTimeKind.Local);
            // The query always spans 00:00:00 to 23:59:59 of the requested day, whether or not
            // that day is today.
            DateTime endTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);

            try
            {
                // Step 1: ambil data mentah dari DB
                var query = _context.Pressures
                                    .Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= endTime)
                                    .Select(p => new
                                    {
                                        Timestamp = p.Timestamp,
                                        PsiValue = p.PsiValue
                                    });

                // Eksekusi query, kembali ke IEnumerable => Tolist()
                var rawData = query.ToList();

                // Step 2: generate semua timestamp dari 00:00 ke 23:59 (interval 1 menit)
                int intervalMinutes = 1;
                // With an interval of 1, (24 * 60) / 1 gives 1440 slots from 00:00 to 23:59; a
                // larger interval divides the day into fewer, wider slots.
                var fullTimeSeries = Enumerable.Range(0, (24 * 60) / intervalMinutes)
                    .Select(i => startTime.AddMinutes(i * intervalMinutes))
                    .ToList();

                // Step 3: join data bacaan dengan timestamp
                var fullData = fullTimeSeries.Select(time =>
                {
                    // A reading matches a slot when it lies less than one interval away on either
                    // side, and the first such reading in rawData wins; rawData has no OrderBy, so
                    // that order is the database's. A reading at 08:15:30 is 0.5 minutes from both
                    // 08:15 and 08:16 and can fill both, while one at exactly 08:15:00 is a full
                    // minute from 08:14 and 08:16 and fills only 08:15.
                    var matched = rawData.FirstOrDefault(d => Math.Abs((d.Timestamp - time).TotalMinutes) < intervalMinutes);
                    return new
                    {
                        Timestamp = time,
                        PsiValue = matched?.PsiValue
                    };
                })
                .ToList();

                return Ok(fullData);
            }
            catch (Exception e)
            {
                // Next to the message, the response carries the Jakarta local time computed from
                // the request date.
                return BadRequest(new
                {
                    message = e.Message,
                    date_received = localTime
                });
            }
        }

            /// <summary>
            /// Returns per-minute averages over the same window as GetData, oldest first, covering
            /// the whole window rather than only the latest ten minutes.
            /// </summary>
            [HttpPost("getsingledata")]
            [Authorize]
            public IActionResult GetSingleData([FromBody] DataRequest request)
            {
                try
                {
                    //int timespan 24, 12, 6
                    string id = request.Id;
                    int timespan = int.Parse(request.Timespan);

                    // Convert incoming date to local time zone
                    DateTime utcDate = DateTimeOffset.Parse(request.Date, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                    TimeZoneInfo indoTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");

                    // Convert to local time
                    DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(utcDate, indoTimeZone);

                    // Determine if we should use current time or end of day
                    DateTime currentIndoTime = TimeZoneInfo.ConvertTime(DateTime.Now, indoTimeZone);
                    DateTime pivotTime;

                    if (localTime.Date == currentIndoTime.Date)
                    {
                        // Querying for "today" - use actual current time
                        pivotTime = currentIndoTime;
                    }
                    else
                    {
                        // Querying for a past date - use end of that day
                        pivotTime = new DateTime(localTime.Year, localTime.Month, localTime.Day, 23, 59, 59, DateTimeKind.Local);
                    }

                    // Calculate start time
                    DateTime startTime = timespan == 24
                        ? new DateTime(localTime.Year, localTime.Month, localTime.Day, 0, 0, 0, DateTimeKind.Local)
                        : pivotTime.AddHours(-timespan);

                    // ToList runs the spot and window filter in the database, and grouping happens
                    // in memory afterwards. With a width of 1 the minute filter keeps every row
                    // and MinuteGroup equals the minute itself, so each group is one calendar
                    // minute: readings at 07:42:10 and 07:42:50 average into a single 07:42 point.
                    var groupedData = _context.Pressures
                                      .Where(p => p.IdSpot == id && p.Timestamp >= startTime && p.Timestamp <= pivotTime)
                                      .Where(p => p.Timestamp.Minute % 1 == 0)
                                      .ToList() 
                                      .GroupBy(p => new
                                        {
                                            p.Timestamp.Year,
                                            p.Timestamp.Month,
                                            p.Timestamp.Day,
                                            p.Timestamp.Hour,
                                            MinuteGroup = p.Timestamp.Minute / 1 * 1
                                        })
                                        .Select(g => new
                                        {
                                            Timestamp = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, g.Key.MinuteGroup, 0),
                                            PsiValue = g.Average(e => e.PsiValue)
                                        })
                                        .OrderBy(x => x.Timestamp)
                                        .ToList();

                    return Ok(groupedData);
                }
                catch (Exception e)
                {
                    return BadRequest(new { message = e.Message });
                }
            }
        }
    }
