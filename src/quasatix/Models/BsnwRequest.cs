/*
 * Request body for getBsnwData; Date must be yyyy-MM-dd text.
 */
namespace quasatix.Models
{
    public class BsnwRequest
    {
        public string? Date { get; set; }
    }
}
