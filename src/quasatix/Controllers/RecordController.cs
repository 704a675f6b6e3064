/*
 * Accepts a form-posted sensor reading for a spot and stores it with a single save. It first
 * derives a signal strength from how long ago the previous pressure row was stamped, then updates
 * the spot's signal row or creates one. It then converts the raw battery value to a percentage and
 * inserts battery and pressure rows. All of these are stamped with the current Jakarta local time.
 */
using quasatix.Data;
using quasatix.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class RecordController : ControllerBase
    {
        private readonly AppDbContext _context;

        public RecordController(AppDbContext context)
        {
            _context = context;
        }

        [HttpPost("set")]
        public IActionResult SetRecord([FromForm] RecordRequest request)
        {
            try
            {

                // If the zone lookup fails it throws, and the catch returns a 400 before anything
                // is written.
                TimeZoneInfo jakartaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
                DateTime jakartaTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, jakartaTimeZone);

                // Battery rows need an integer spot id, so a non-numeric IdSpot throws here and
                // nothing is saved.
                int idSpot = Convert.ToInt32(request.IdSpot);

                // This query runs before the new pressure row is added, so the gap measures the
                // time since the previous reading. With no prior row, the default DateTime gives a
                // very large gap and a strength of 0.
                var lastUpdate = _context.Pressures.Where(p => p.IdSpot == request.IdSpot)
              .OrderByDescending(p => p.Timestamp)
              .Select(p => p.Timestamp).FirstOrDefault();

                var gapSecond = (jakartaTime - lastUpdate).TotalSeconds;

                // A gap of 125 seconds or more gives 0 percent. For example, a 25 s gap gives
                // 25/125*100 = 20, so the strength is 100 - 20 = 80.
                double signalStrength = gapSecond / 125 * 100.00;

                signalStrength = 100 - signalStrength;

                if (signalStrength < 0)
                    signalStrength = 0;

                var signal = _context.Signals.Where(s => s.IdSpot == request.IdSpot).FirstOrDefault();

                if (signal != null)
                {
                    signal.SignalStrength = (int)signalStrength;
                    signal.LastUpdate = jakartaTime;
                    signal.GapSecond = (int)gapSecond;
                    _context.Signals.Update(signal);
                }
                else
                {
                    var newSignal = new Signal
                    {
                        IdSpot = request.IdSpot,
                        SignalStrength = (int)signalStrength,
                        LastUpdate = jakartaTime,
                        GapSecond = (int)gapSecond
                    };

                    _context.Signals.Add(newSignal);
                }




                // Maps 11 to 13.2 V linearly onto 0 to 100 percent after adding 0.5. For example,
                // a value of 12 becomes 12.5, and (1.5/2.2)*100 = 68.18 is stored as 68.
                var voltage = request.BattValue + 0.5;
                double batteryPercentage = ((voltage - 11) / (13.2 - 11)) * 100;

                // Batasin nilai biar gak lebih dari 100% atau kurang dari 0%
                if (batteryPercentage > 100)
                    batteryPercentage = 100;
                if (batteryPercentage < 0)
                    batteryPercentage = 0;




                var batteryRecord = new Battery
                {
                    IdSpot = idSpot,
                    BattValue = (int)batteryPercentage,
                    IsActive = 1,
                    Timestamp = jakartaTime

                };

                _context.Batteries.Add(batteryRecord);


                var pressureRecord = new Pressure { PsiValue = request.PsiValue, Timestamp = jakartaTime , IdSpot = request.IdSpot };
                _context.Pressures.Add(pressureRecord);

                // A single SaveChanges commits the signal, battery and pressure changes together.
                _context.SaveChanges();



                return Ok(new { message = "record has been saved" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

    }
}
