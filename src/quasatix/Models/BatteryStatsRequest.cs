/*
 * Carries a spot id and a date, both as strings.
 */
namespace quasatix.Models
{
    public class BatteryStatsRequest
    {
        public string Id { get; set; }
        public string Date { get; set; }
    }

}
