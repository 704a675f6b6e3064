/*
 * Request body with id and date strings, float Mintres and Maxtres, and a Firstrequest boolean.
 */
namespace quasatix.Models
{
    public class GaugeRequest
    {
        public string? Id { get; set; }
        public string? Date { get; set; }
        public float Mintres { get; set; }
        public float Maxtres { get; set; }
        public bool Firstrequest { get; set; }
    }
}
