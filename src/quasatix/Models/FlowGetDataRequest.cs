/*
 * Request body for getFlowData: the spot to query and a date.
 */
namespace quasatix.Models
{
    public class FlowGetDataRequest
    {
        public string? Spot_Id { get; set; }
        public string? Date { get; set; }
    }
}
