/*
 * Request body carrying a single optional Token string.
 */
namespace quasatix.Models
{
    public class TokenRequest
    {
        public string? Token { get; set; }
    }
}
