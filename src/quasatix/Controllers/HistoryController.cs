/*
 * Serves authenticated POST endpoints that read pressure readings for one calendar day in the
 * Asia/Jakarta zone and return them either as raw rows or as per-spot averages over fixed-minute
 * intervals, as JSON or as a CSV file. Each endpoint parses the incoming date string, shifts it to
 * Jakarta time and keeps only its calendar day before querying the Pressures set of the injected
 * context. GetHistoryData issues one query per interval. GetSplittedHistData and ToCsv load the
 * whole day in one query and place each row in an interval by counting minutes since midnight.
 * CheckForLowest returns the raw rows below a pressure threshold, and every endpoint turns any
 * exception into a 400 carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using quasatix.Data;
using quasatix.Models;

namespace quasatix.Controllers
{
    /// <summary>
    /// The class-level Authorize already requires an authenticated caller for every action, and the
    /// routes resolve under api/history.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class HistoryController : ControllerBase
    {
        /// <summary>
        /// The context is supplied by dependency injection; the actions here only read its
        /// Pressures set and never save changes.
        /// </summary>
        private readonly AppDbContext _context;

        public HistoryController(AppDbContext context)
        {
            _context = context;
        }

        // POST: api/history/gethistdata
        [HttpPost("gethistdata")]
        [Authorize]
        public IActionResult GetHistoryData([FromBody] HistoryRequest historyRequest)
        {
            try
            {
                var dateFilter = historyRequest.DateFilter;
                var timeFilter = historyRequest.TimeFilter;

                // A zero or negative interval would stop the interval loop below from advancing,
                // so it is rejected along with a missing date.
                if (string.IsNullOrEmpty(dateFilter) || timeFilter <= 0)
                {
                    return BadRequest("Invalid parameters.");
                }

                // Convert DateFilter untuk semua zona waktu
                DateTime parsedDate = DateTimeOffset.Parse(dateFilter, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;

                // The date is read as UTC when it has no offset, then shifted to Jakarta time
                // (UTC+7), and only its calendar day is kept, so an input of 20:00 UTC selects the
                // following Jakarta day. A bad date string or an unknown zone id throws and ends
                // in the catch as a 400.
                TimeZoneInfo localZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                DateTime localizedDate = TimeZoneInfo.ConvertTimeFromUtc(parsedDate, localZone);
                // startOfDay carries no zone, so the bounds are Jakarta wall-clock times compared
                // directly with the stored Timestamp values.
                DateTime startOfDay = new DateTime(localizedDate.Year, localizedDate.Month, localizedDate.Day); // 00:00:00
                DateTime endOfDay = startOfDay.AddDays(1); // 24:00:00

                // Buat interval berdasarkan timeFilter
                List<(DateTime start, DateTime end)> intervals = new List<(DateTime, DateTime)>();
                // Intervals tile the day from midnight in steps of timeFilter minutes, and the
                // last one is clipped at the next midnight. A value of 60 gives 24 hourly slots,
                // while 50 gives 29 slots whose last runs 23:20 to 24:00 and is labelled 23:20 -
                // 00:00.
                for (DateTime start = startOfDay; start < endOfDay; start = start.AddMinutes(timeFilter))
                {
                    var end = start.AddMinutes(timeFilter);
                    if (end > endOfDay) end = endOfDay;
                    intervals.Add((start, end));
                }

                // Kelompokkan data berdasarkan jam (dalam rentang timeFilter)
                var groupedData = intervals.Select(range =>
                {
                    // Runs a separate database query for every interval, so a 15-minute filter
                    // issues 96 queries per day. Each query returns only rows with start <=
                    // Timestamp < end.
                    var filteredData = _context.Pressures
                        .Where(p => p.Timestamp >= range.start && p.Timestamp < range.end)
                        .Select(p => new
                        {
                            p.IdSpot,
                            p.Timestamp,
                            p.PsiValue
                        })
                        .ToList();

                    // Kelompokkan berdasarkan IdSpot dan hitung rata-rata, sort berdasarkan IdSpot sebagai int
                    var groupedBySpot = filteredData
                        .GroupBy(p => int.Parse(p.IdSpot))
                        .OrderBy(g => g.Key)
                        .Select(g =>
                        {
                            // Groups are keyed by IdSpot parsed as an integer, so spots sort
                            // numerically (2 before 10, unlike string order). A non-numeric IdSpot
                            // throws FormatException, which the outer catch reports.
                            var idSpot = g.Key;
                            // Each group holds at least one reading, and the spot's raw readings
                            // are returned under data next to their average.
                            double? averagePsi = g.Any() ? g.Average(x => x.PsiValue) : null;

                            return new
                            {
                                idSpot,
                                averagePsi,
                                data = g.Select(x => new
                                {
                                    x.Timestamp,
                                    x.PsiValue
                                }).ToList()
                            };
                        })
                        .ToList();

                    // Format: "14:00 - 15:00"
                    var timeInterval = $"{range.start:HH:mm} - {range.end:HH:mm}";

                    // Each entry pairs a label such as 14:00 - 15:00 with the spot groups sorted
                    // by id and echoes the interval length. An interval with no rows still
                    // appears, with an empty data list.
                    return new
                    {
                        label = timeInterval,
                        data = groupedBySpot,
                        timeInterval = timeFilter
                    };
                }).ToList();

                return Ok(groupedData);
            }
            catch (Exception ex)
            {
                // Failures in parsing, zone lookup or the queries all end here as a 400 carrying
                // only the exception message.
                return BadRequest(new { message = ex.Message });
            }
        }

        // POST: api/history/getsplittedhistdata
        [HttpPost("getsplittedhistdata")]
        [Authorize]
        public IActionResult GetSplittedHistData([FromBody] HistorySplittedRequest historyRequest)
        {
            try
            {
                // A missing body is answered directly here rather than through the catch.
                if (historyRequest is null) 
                {
                    return BadRequest("Request is null");
                }

                // OfType<int> keeps only elements whose value is an int. A null IdFilter becomes
                // an empty list, which the next check rejects.
                List<int> idFilter = historyRequest.IdFilter?.OfType<int>().ToList() ?? new List<int>();

                string dateFilter = historyRequest.DateFilter;
                int timeFilter = historyRequest.TimeFilter;

                // At least one spot id, a date and a positive interval are required; a
                // non-positive interval would stop the interval loop from advancing.
                if (!idFilter.Any() || string.IsNullOrEmpty(dateFilter) || timeFilter <= 0)
                {
                    return BadRequest("Invalid request parameters.");
                }

                // Debugging logs
                Console.WriteLine($"idFilter: {string.Join(", ", idFilter)}");

                // Konversi tanggal ke waktu lokal
                DateTime parsedDate = DateTimeOffset.Parse(dateFilter, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                // This is the same Jakarta-day derivation as in GetHistoryData, and the bounds
                // with Unspecified kind are compared as wall-clock values.
                TimeZoneInfo localZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                DateTime localizedDate = TimeZoneInfo.ConvertTimeFromUtc(parsedDate, localZone);
                DateTime startOfDay = new DateTime(localizedDate.Year, localizedDate.Month, localizedDate.Day, 0, 0, 0, DateTimeKind.Unspecified);
                DateTime endOfDay = startOfDay.AddDays(1);

                // Konversi idFilter ke string[] untuk menghindari kesalahan konversi di query SQL
                var idFilterStrings = idFilter.Select(i => i.ToString()).ToList();

                // Ambil data berdasarkan filter
                var pressureData = _context.Pressures
                    .Where(p => p.Timestamp >= startOfDay && p.Timestamp < endOfDay)
                    .Where(p => idFilterStrings.Contains(p.IdSpot)) // Pastikan filter ini valid untuk MySQL
                    .Select(p => new
                    {
                        p.IdSpot,
                        p.PsiValue,
                        p.Timestamp
                    })
                    .ToList();

                // Buat interval waktu
                List<(DateTime start, DateTime end)> intervals = new List<(DateTime, DateTime)>();
                // The whole day's rows for the chosen spots were already fetched in one query. The
                // position of each interval in this list equals the index computed below, because
                // both start at midnight and step by timeFilter.
                for (DateTime start = startOfDay; start < endOfDay; start = start.AddMinutes(timeFilter))
                {
                    var end = start.AddMinutes(timeFilter);
                    if (end > endOfDay) end = endOfDay;
                    intervals.Add((start, end));
                }

                // Proses data agar sesuai dengan interval
                var formattedData = pressureData
                    .GroupBy(p =>
                    {
                        // A row's interval index is the whole number of timeFilter steps since
                        // midnight. For example, a reading at 14:37 with timeFilter 30 is 877
                        // minutes in, and 877 / 30 = 29.2 truncates to 29, the 14:30 - 15:00 slot.
                        double diffMinutes = (p.Timestamp - startOfDay).TotalMinutes;
                        int intervalIndex = (int)(diffMinutes / timeFilter);
                        // Grouping by index and spot together yields exactly one average per spot
                        // per interval.
                        return new { IntervalIndex = intervalIndex, p.IdSpot };
                    })
                    .Select(g => new
                    {
                        g.Key.IdSpot,
                        g.Key.IntervalIndex,
                        AvgPsiValues = g.Average(x => x.PsiValue) // Menghitung rata-rata per interval
                    })
                    .ToList();

                // Optimasi: Gunakan Dictionary untuk akses lebih cepat
                var intervalLookup = formattedData
                    .GroupBy(g => g.IntervalIndex)
                    .ToDictionary(grp => grp.Key, grp => grp.Select(x => new { x.IdSpot, x.AvgPsiValues }).ToList());

                // Format hasil akhir
                var result = intervals.Select((iv, idx) =>
                {
                    // A row passes the query only when its IdSpot equals one of the formatted ids,
                    // so int.Parse below recovers those numbers and the spots sort numerically.
                    List<object> spotsWithData;

                    // Interval position idx looks up the averages assigned to it. A slot without
                    // readings gets an empty list instead of being dropped, so the response keeps
                    // one entry per interval.
                    if (intervalLookup.TryGetValue(idx, out var intervalData))
                    {
                        // Gunakan Dictionary untuk akses lebih cepat
                        spotsWithData = intervalData
                            .Select(d => new { IdSpot = int.Parse(d.IdSpot), AvgPsiValues = d.AvgPsiValues })
                            .OrderBy(x => x.IdSpot)
                            .Cast<object>()
                            .ToList();
                    }
                    else
                    {
                        spotsWithData = new List<object>();
                    }

                    // Each entry carries the interval label, the spot averages and the original
                    // dateFilter string echoed back.
                    return new
                    {
                        label = $"{iv.start:HH:mm} - {iv.end:HH:mm}",
                        data = spotsWithData,
                        dateFilter
                    };
                }).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The stack trace goes only to the console; the client receives just the message.
                Console.WriteLine($"Error: {ex.Message} | StackTrace: {ex.StackTrace}");
                return BadRequest(new { message = ex.Message });
            }
        }
        // POST: api/history/checkforlowest
        [HttpPost("checkforlowest")]
        [Authorize]
        public IActionResult CheckForLowest([FromBody] LowestRequest lowestRequest)
        {
            try
            {
                // A null or unparseable DateFilter makes Parse throw, and the catch returns it as
                // a 400.
                var dateFilter = lowestRequest.DateFilter;
                var psi = lowestRequest.Psi;
                var idSpot = lowestRequest.IdSpot;

                DateTime parsedDate = DateTimeOffset.Parse(dateFilter, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                // Only the Jakarta calendar date is used. It is matched against the year, month
                // and day of each stored Timestamp rather than against a start and end range.
                TimeZoneInfo localZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                DateTime localizedDate = TimeZoneInfo.ConvertTimeFromUtc(parsedDate, localZone);


                // Returns the full Pressure rows for one spot on that day whose PsiValue is
                // strictly below psi, so a reading equal to psi is excluded.
                var data = _context.Pressures
                    .Where(p => p.IdSpot == idSpot.ToString() &&
                                p.Timestamp.Year == localizedDate.Year &&
                                p.Timestamp.Month == localizedDate.Month &&
                                p.Timestamp.Day == localizedDate.Day &&
                                p.PsiValue < psi)
                    .ToList();

                // An empty result is only logged, and the client still receives 200 with an empty
                // array.
                if (!data.Any())
                {
                    Console.WriteLine("Data tidak ditemukan");
                }

                return Ok(data);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        // Dictionary pemetaan
        private static readonly Dictionary<int, string> SpotMapping = new()
        {
            { 1, "SPOT MGS BJG" }, 
            { 2, "BOOSTER" }, 
            { 3, "MGS KAS" }, 
            { 4, "MOS TPN" }, 
            { 5, "GS 02 SGL" }, 
            { 6, "GS 02 SGL (02)" }, 
            { 7, "GS 02 SGL (03)" }, 
            { 8, "GS 01 KTT" }, 
            { 9, "MGS TPN" }, 
            { 10, "0 KM SP BETUNG" }, 
            { 11, "5.3 KM SIMP. PASAR GAJAH (5.3)" }, 
            { 12, "9.5 KM SANDTRAP II (4.2)" }, 
            { 13, "13.8 KM MGS BJG (4.3)" }, 
            { 14, "MINIATUR (CIP)" }, 
            { 17, "CF KAS" }
        };

        // POST: api/history/tocsv
        [HttpPost("tocsv")]
        [Authorize]
        public IActionResult ToCsv([FromBody] CsvRequest historyRequest)
        {
            try
            {
                if (historyRequest is null) 
                {
                    return BadRequest("Request is null");
                }

                // A null IdFilter becomes an empty list and is rejected by the check below.
                List<int> idFilter = historyRequest.IdFilter?.ToList() ?? new List<int>();

                string dateFilter = historyRequest.DateFilter;
                int timeFilter = historyRequest.TimeFilter;
                // trimFilter is not range-checked. It only serves as the threshold for the first
                // spot's average when rows are kept or skipped.
                int trimFilter = historyRequest.TrimFilter;

                if (!idFilter.Any() || string.IsNullOrEmpty(dateFilter) || timeFilter <= 0)
                {
                    return BadRequest("Invalid request parameters.");
                }

                // parse tanggal dan konversi ke waktu lokal
                var parsedDate = DateTimeOffset.Parse(dateFilter, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
                // The Jakarta day and its wall-clock bounds are derived the same way as in
                // GetSplittedHistData.
                var localZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                var localizedDate = TimeZoneInfo.ConvertTimeFromUtc(parsedDate, localZone);
                var startOfDay = new DateTime(localizedDate.Year, localizedDate.Month, localizedDate.Day, 0, 0, 0, DateTimeKind.Unspecified);
                var endOfDay = startOfDay.AddDays(1);

                // konversi idFilter ke string[] untuk menghindari kesalahan konversi di query SQL
                var idFilterStrings = idFilter.Select(i => i.ToString()).ToList();

                // ambil data berdasarkan filter
                var pressureData = _context.Pressures
                    .Where(p => p.Timestamp >= startOfDay && p.Timestamp < endOfDay)
                    .Where(p => idFilterStrings.Contains(p.IdSpot))
                    .Select(p => new
                    {
                        p.IdSpot,
                        p.PsiValue,
                        p.Timestamp
                    })
                    .ToList();

                // buat interval waktu
                var intervals = new List<(DateTime start, DateTime end)>();
                // Intervals are built in the same order as the indexes computed below, so list
                // position i matches interval index i.
                for (var start = startOfDay; start < endOfDay; start = start.AddMinutes(timeFilter))
                {
                    var end = start.AddMinutes(timeFilter);
                    if (end > endOfDay) end = endOfDay;
                    intervals.Add((start, end));
                }

                // proses data agar sesuai dengan interval
                var formattedData = pressureData
                    .GroupBy(p =>
                    {
                        // Each row maps to the whole number of timeFilter steps since midnight.
                        // For example, 14:37 with a 30-minute filter falls in index 29.
                        var diffMinutes = (p.Timestamp - startOfDay).TotalMinutes;
                        var intervalIndex = (int)(diffMinutes / timeFilter);
                        return new { IntervalIndex = intervalIndex, p.IdSpot };
                    })
                    .Select(g => new
                    {
                        g.Key.IdSpot,
                        g.Key.IntervalIndex,
                        AvgPsiValues = g.Average(x => x.PsiValue)
                    })
                    .ToList();

                // menggunakan dictionary untuk akses lebih cepat
                var intervalLookup = formattedData
                    .GroupBy(g => g.IntervalIndex)
                    .ToDictionary(
                        grp => grp.Key,
                        grp => grp.Select(x => new { x.IdSpot, x.AvgPsiValues }).ToList()
                    );

                // buat file CSV di memori
                var csvBuilder = new StringBuilder();
                // The header starts with timestamp, followed by one column per requested id in
                // request order. A repeated id produces a repeated column.
                csvBuilder.Append("timestamp");

                // menggunakan SpotMapping jika tersedia
                foreach (var id in idFilter)
                {
                    // SpotMapping supplies a display name for the ids it contains; any other id,
                    // such as 15, is written as Spot 15.
                    if (SpotMapping.TryGetValue(id, out var spotName))
                    {
                        csvBuilder.Append($",{spotName}");
                    }
                    else
                    {
                        csvBuilder.Append($",Spot {id}");
                    }
                }

                csvBuilder.AppendLine();

                // ambil spot pertama dari idFilter sebagai filter
                var firstSpotId = idFilter.First().ToString();

                // loop interval untuk menulis data ke CSV
                for (int i = 0; i < intervals.Count; i++)
                {
                    // A row is written only for intervals that pass both filters below, so the CSV
                    // can have fewer rows than intervals, or nothing beyond the header.
                    var iv = intervals[i];
                    var spotValuesDict = new Dictionary<string, double?>();

                    // inisialisasi dictionary dengan semua spot yang diminta
                    foreach (var spot in idFilterStrings)
                    {
                        // Every requested spot starts as null so that a spot absent from this
                        // interval can be detected. Duplicate ids share one key.
                        spotValuesDict[spot] = null;
                    }

                    // update dengan data yang tersedia di intervalLookup
                    if (intervalLookup.TryGetValue(i, out var intervalData))
                    {
                        foreach (var d in intervalData)
                        {
                            // The keys are IdSpot strings from the database, and they equal the
                            // requested id strings because the query matched them exactly.
                            spotValuesDict[d.IdSpot] = d.AvgPsiValues;
                        }
                    }

                    // 1. Hanya tulis jika semua spot memiliki data (tidak ada null)
                    bool allSpotsHaveData = spotValuesDict.Values.All(spotValue => spotValue.HasValue);
                    // The interval is skipped if any requested spot lacks a reading in it. With
                    // three spots where one was silent from 14:30 to 15:00, that row is not
                    // written.
                    if (!allSpotsHaveData)
                    {
                        continue; // Skip penulisan ke CSV jika ada spot tanpa data
                    }

                    // 2. Filter trimFilter hanya berdasarkan spot pertama
                    bool firstSpotBelowTrimFilter = !spotValuesDict.ContainsKey(firstSpotId) ||
                                                spotValuesDict[firstSpotId] == null ||
                                                spotValuesDict[firstSpotId] < trimFilter;

                    // Jika spot pertama < trimFilter, hentikan penulisan baris
                    if (firstSpotBelowTrimFilter)
                    {
                        // The first requested id is the trim reference. With trimFilter 5, an
                        // interval whose first-spot average is 4.8 is dropped even if the other
                        // spots read high, while an average of exactly 5 is kept.
                        continue;
                    }

                    // tulis waktu dalam format standar (invariant culture)
                    csvBuilder.Append(iv.start.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));

                    // susun nilai spot dalam urutan yang diminta
                    foreach (var spot in idFilterStrings)
                    {
                        // Values follow idFilterStrings order, so they line up with the header
                        // columns. F2 with the invariant culture writes two decimals with a dot,
                        // so 12.3 becomes 12.30. The leading timestamp column holds the interval
                        // start, not its end.
                        var spotValue = spotValuesDict[spot];
                        if (spotValue.HasValue)
                        {
                            csvBuilder.Append($",{spotValue.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}");
                        }
                        else
                        {
                            // ini kemungkinan ga bakal ke run karena sudah terfilter
                            csvBuilder.Append(",");
                        }
                    }

                    csvBuilder.AppendLine();
                }

                // konversi string ke byte array dan kembalikan sebagai file CSV
                var fileBytes = Encoding.UTF8.GetBytes(csvBuilder.ToString());

                // Encoding.UTF8.GetBytes emits no byte order mark, and the download is always
                // named splittedhistdata.csv.
                return File(fileBytes, "text/csv", "splittedhistdata.csv");
            }
            catch (Exception ex)
            {
                // As in GetSplittedHistData, the stack trace is logged to the console while the
                // client gets only the message in a 400.
                Console.WriteLine($"Error: {ex.Message} | StackTrace: {ex.StackTrace}");
                return BadRequest(new { message = ex.Message });
            }
        }
    }
}
