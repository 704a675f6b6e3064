/*
 * User row with an id and nullable name, email, password and role strings; it maps to table users
 * after lowercasing.
 */
namespace quasatix.Models
{
    public class User
    {
        public int Id { get; set; }
        public string? Name { get; set; } = null!;
        public string? Email { get; set; } = null!;
        public string? Password { get; set; } = null!;
        public string? Role { get; set; } = null!;
    }
}
