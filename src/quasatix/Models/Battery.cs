/*
 * Row for table battery: integer spot id, integer BattValue, Timestamp and integer IsActive.
 */
using System;

namespace quasatix.Models
{
    public class Battery
    {
        public int Id { get; set; }
        public int IdSpot { get; set; }
        public int BattValue { get; set; }
        public DateTime Timestamp { get; set; }
        public int IsActive { get; set; }
    }
}
