/*
 * Request body with one integer Idspot, which is 0 when omitted.
 */
namespace quasatix.Models
{
    public class BatteryRequest
    {
        public int Idspot { get; set; }
    }
}
