/*
 * Row for table pressure. Its spot id is a string, whereas Battery stores an integer.
 */
using System;

namespace quasatix.Models
{
    public class Pressure
    {
        public int Id { get; set; }
        public double PsiValue { get; set; }
        public DateTime Timestamp { get; set; }
        public string IdSpot { get; set; } = null!;
    }
}
