/// <summary>
/// Request body carrying optional username and password strings for a login.
/// </summary>
public class LoginBasicRequest
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}
