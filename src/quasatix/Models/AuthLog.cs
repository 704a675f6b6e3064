/*
 * Row for table auth_logs holding an id, a timestamp, log text and a suspect string.
 */
using System;

namespace quasatix.Models
{
    public class AuthLog
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Log_content { get; set; } = null!;
        public string Suspect { get; set; } = null!;
    }
}
