/*
 * Serves an authenticated POST endpoint that returns a spot's latest readings. Three separate
 * queries each take the newest row for the requested id from the pressure, battery and signal
 * tables. The results are merged into one JSON object, and a field is null where its table has no
 * row for the id.
 */
using quasatix.Data;
using quasatix.Models;
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class DeviceController : ControllerBase
    {
        private readonly AppDbContext _context;

        public DeviceController(AppDbContext context)
        {
            _context = context;
        }

        [HttpPost("getdevicedata")]
        [Authorize]
        public IActionResult GetDeviceData([FromBody] DeviceRequest request)
        {
            try
            {
                var id = request.Id;

                // The pressure timestamp is formatted as yyyy-MM-dd HH:mm:ss and is the only
                // timestamp in the response.
                var latestPressure = _context.Pressures
          .Where(p => p.IdSpot == id)
          .OrderByDescending(p => p.Timestamp)
          .Select(p => new { Pressure = p.PsiValue, Timestamp = p.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") })
          .FirstOrDefault();

                // Battery rows store the spot id as an integer, so the id is converted for this
                // comparison.
                var batteryValue = _context.Batteries
                    .Where(b => b.IdSpot == Convert.ToInt32(id))
                    .OrderByDescending(b => b.Timestamp)
                    .Select(b => new { Batt = b.BattValue })
                    .FirstOrDefault();

                // The signal row holds the strength that was computed when the spot's last record
                // was saved.
                var signal = _context.Signals
                        .Where(s => s.IdSpot == id)
                        .OrderByDescending(s => s.LastUpdate)
                        .Select(b => new { Signal = b.SignalStrength })
                        .FirstOrDefault();



                return Ok(new
                {
                    pressure = latestPressure?.Pressure,
                    battery = batteryValue?.Batt,
                    signal = signal?.Signal,
                    timestamp = latestPressure?.Timestamp
                });
            }
            catch (Exception ex)
            {
                // Any exception from the queries or the conversion becomes a 400 response that
                // carries its message.
                return BadRequest(new { message = $"Error: {ex.Message}" });
            }
        }
    }

}
