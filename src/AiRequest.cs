/// <summary>
/// Request bodies: one holds an optional Id; the other adds a Date string and an integer Gap.
/// </summary>
public class AiDeviceCheckRequest
{
    public string? Id { get; set; }
}

public class AiPressureRequest
{
    public string? Id { get; set; }
    public string? Date { get; set; }
    public int Gap { get; set; }
}
