/*
 * Bound from form fields by SetRecord. IdSpot is a string, while BattValue is an integer.
 */
namespace quasatix.Models
{
    public class RecordRequest
    {
        public int Id { get; set; }
        public double PsiValue { get; set; }
        public string IdSpot { get; set; }
        public int BattValue {get;set;}
    }
}
