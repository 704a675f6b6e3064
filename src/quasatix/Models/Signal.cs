/*
 * Holds one row per spot, which is updated on each record with the derived strength, the update
 * time and the gap in seconds.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace quasatix.Models
{
    public class Signal
    {
        [Key]
        public int Id { get; set; }
        public string IdSpot { get; set; }
        public int SignalStrength { get; set; }
        public DateTime LastUpdate { get; set; }
        public int GapSecond { get; set; }

    }
}
