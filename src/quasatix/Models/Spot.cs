/*
 * Row for table spot. Id and all three text columns are nullable.
 */
namespace quasatix.Models
{
    public class Spot
    {
        public int? Id { get; set; }
        public string? NamaSpot { get; set; } = null!;
        public string? LokasiSpot { get; set; } = null!;
        public string? CodeSpot { get; set; } = null!;
    }
}
