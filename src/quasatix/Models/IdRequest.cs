/*
 * Request body with a single integer Id, which is 0 when absent.
 */
namespace quasatix.Models
{
    public class IdRequest
    {
        public int Id { get; set; }
    }
}
