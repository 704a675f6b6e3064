/// <summary>
/// Holds one integer, IdSpot, which is zero until it is set.
/// </summary>
public class PressdistPressureGetRequest
{
    public int IdSpot { get; set; }
}
