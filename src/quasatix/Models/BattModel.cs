/*
 * Holds one battery reading as an integer value, with an integer spot id and a timestamp.
 */
namespace quasatix.Models
{
    public class BattModel
    {
        public int Id { get; set; }
        public int BattValue { get; set; }
        public int IdSpot { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
