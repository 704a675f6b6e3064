/*
 * Holds a single string Id, which is null until assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace quasatix.Models
{
    public class DeviceRequest
    {
        public string Id { get; set; }
    }
}
