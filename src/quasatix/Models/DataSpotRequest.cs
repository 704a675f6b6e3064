/*
 * Request body with optional Id and Date strings.
 */
namespace quasatix.Models
{
    public class DataSpotRequest
    {
        public string? Id { get; set; }
        public string? Date { get; set; }
    }
}
