using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace quasatix.Models
{
    /// <summary>
    /// Holds the same columns as FlowData but with non-nullable doubles for the readings.
    /// </summary>
    public class DataModel
    {
        public int Id { get; set; }
        public double Flow_Rate { get; set; }
        public double Velocity { get; set; }
        public string? Spot_Id { get; set; } // Tambahkan properti ini agar cocok dengan tabel MySQL
        public DateTime Timestamp { get; set; }
    }
}
