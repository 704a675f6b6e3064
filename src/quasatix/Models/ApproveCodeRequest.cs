/*
 * Request body with one integer Appcode, which is 0 when omitted.
 */
namespace quasatix.Models
{
    public class ApproveCodeRequest
    {
        public int Appcode { get; set; }
    }
}
