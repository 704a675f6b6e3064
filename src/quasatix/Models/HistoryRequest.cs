/*
 * DateFilter is declared non-null but stays null if the body omits it.
 */
namespace quasatix.Models
{
    public class HistoryRequest
    {
        public string DateFilter { get; set; } = null!;
        public int TimeFilter { get; set; }
    }
}
