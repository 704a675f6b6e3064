/*
 * Static lookup from integer spot ids to display names, stored in a public, non-readonly
 * dictionary that is shared across the process. Ids 15 and 16 are absent, so indexing with them
 * throws KeyNotFoundException, while TryGetValue returns false.
 */
namespace quasatix.Helpers;

public static class SpotData
{
    public static Dictionary<int, SpotInfo> Spots = new Dictionary<int, SpotInfo>
    {
        { 1, new SpotInfo { Spot = "SPOT MGS BJG" } },
        { 2, new SpotInfo { Spot = "BOOSTER" } },
        { 3, new SpotInfo { Spot = "MGS KAS" } },
        { 4, new SpotInfo { Spot = "MOS TPN" } },
        { 5, new SpotInfo { Spot = "GS 02 SGL" } },
        { 6, new SpotInfo { Spot = "GS 02 SGL (02)" } },
        { 7, new SpotInfo { Spot = "GS 02 SGL (03)" } },
        { 8, new SpotInfo { Spot = "GS 01 KTT" } },
        { 9, new SpotInfo { Spot = "MGS TPN" } },
        { 10, new SpotInfo { Spot = "0 KM SP BETUNG" } },
        { 11, new SpotInfo { Spot = "5.3 KM SIMP. PASAR GAJAH (5.3)" } },
        { 12, new SpotInfo { Spot = "9.5 KM SANDTRAP II (4.2)" } },
        { 13, new SpotInfo { Spot = "13.8 KM MGS BJG (4.3)" } },
        { 14, new SpotInfo { Spot = "MINIATUR (CIP)" } },
        { 17, new SpotInfo { Spot = "CF KAS" } }
    };    
}

/// <summary>
/// Holds one spot display name.
/// </summary>
public class SpotInfo
{
    public string Spot { get; set; } = null!;
}
