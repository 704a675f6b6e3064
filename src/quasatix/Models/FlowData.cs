using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace quasatix.Models
{
    public class FlowData
    {
        public int Id { get; set; }
        public string? Spot_Id { get; set; } // Tambahkan properti ini agar cocok dengan tabel MySQL
        /// <summary>
        /// Readings may be null; averaging code leaves null readings out before casting them to double.
        /// </summary>
        public Single? Flow_Rate { get; set; }
        public Single? Velocity { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
