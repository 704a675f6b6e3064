/*
 * Returns the newest stored battery reading for one spot through a POST endpoint, querying the
 * injected database context and answering with that reading's fields or an error message.
 */
using Microsoft.AspNetCore.Mvc;
using quasatix.Data;
using quasatix.Models;
using Microsoft.EntityFrameworkCore;

namespace quasatix.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class BatteryController : ControllerBase
    {
        private readonly AppDbContext _context;

        public BatteryController(AppDbContext context)
        {
            _context = context;
        }


        [HttpPost("getbatterylevel")]
        public IActionResult GetBattery([FromBody] BatteryRequest request)
        {
            try
            {
                int idSpot = request.Idspot;


                // Ordering by timestamp from newest to oldest and then taking the first row gives
                // the latest reading; a spot with no rows leaves data null, which is then passed
                // to Ok.
                var data = _context.Batteries
                    .Where(p => p.IdSpot == idSpot)
                    .OrderByDescending(g => g.Timestamp)
                    .Select(g => new
                    {
                        Id = g.Id,
                        IdSpot = g.IdSpot,
                        Batt = g.BattValue,
                        Timestamp = g.Timestamp
                    })
                    .FirstOrDefault();


                return Ok(data);

            }
            catch (Exception ex)
            {
                // Any exception raised while reading the request or running the query becomes a
                // 400 response that carries only the exception message.
                return BadRequest(new { error = ex.Message });
            }

        }
    }
}
