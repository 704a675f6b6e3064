/*
 * Row for table waspvnumber holding an id, a Number string and a Name.
 */
namespace quasatix.Models
{
    public class WaSpvNumber
    {
        public int Id { get; set; }
        public string? Number { get; set; }
        public string? Name { get; set; }
    }
}
