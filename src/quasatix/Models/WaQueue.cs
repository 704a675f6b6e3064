/*
 * Row for table waqueue with target, date, action code, user, user latitude, user longitude and
 * callsign, all held as nullable strings.
 */
namespace quasatix.Models
{
    public class WaQueue
    {
        public int Id { get; set; }
        public string? Target { get; set; }
        public string? Date { get; set; }
        public string? ActionCode { get; set; }
        public string? User { get; set; }
        public string? UserLat { get; set; }
        public string? UserLon { get; set; }
        public string? Callsign { get; set; }
    }
}
