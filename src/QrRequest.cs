/// <summary>
/// Request body with optional Username and Password strings.
/// </summary>
public class QrRequest
{
    public string? Username { get; set; } 
    public string? Password { get; set; }
}
