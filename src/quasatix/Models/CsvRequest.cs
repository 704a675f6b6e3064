/*
 * Request body with a date string, integer TimeFilter and TrimFilter, and a list of integer ids.
 */
using System.Collections.Generic;

namespace quasatix.Models
{
    public class CsvRequest
    {
        public string DateFilter { get; set; } = null!;
        public int TimeFilter { get; set; }
        public List<int> IdFilter { get; set; } = null!;
        public int TrimFilter { get; set; }
    }
}
