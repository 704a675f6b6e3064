/*
 * Same fields as HistoryRequest plus IdFilter, an integer list that stays null if omitted.
 */
using System.Collections.Generic;

namespace quasatix.Models
{
    public class HistorySplittedRequest
    {
        public string DateFilter { get; set; } = null!;
        public int TimeFilter { get; set; }
        public List<int> IdFilter { get; set; } = null!;
    }
}
