/*
 * Request body: optional id, date and timespan strings, a nullable Datacap, and Firstrequest,
 * which defaults to false.
 */
namespace quasatix.Models
{
    public class DataRequest
    {
        public string? Id { get; set; }
        public string? Date { get; set; }
        public string? Timespan { get; set; }
        public int? Datacap { get; set; }
        public bool Firstrequest { get; set; }
    }
}
