/*
 * Request body with optional IdSpot and Date, both held as strings.
 */
namespace quasatix.Models
{
    public class BySpotRequest
    {
        public string? IdSpot { get; set; }
        public string? Date { get; set; }
    }
}
