/*
 * Request body carrying one optional AuthToken string.
 */
namespace quasatix.Models
{
    public class LogoutRequest
    {
        public string? AuthToken { get; set; }
    }
}
