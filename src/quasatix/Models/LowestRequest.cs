/*
 * Request body with an optional date filter, a nullable float Psi and a nullable spot id.
 */
namespace quasatix.Models
{
    public class LowestRequest
    {
        public string? DateFilter { get; set; }
        public float? Psi { get; set; }
        public int? IdSpot { get; set; }
    }
}
