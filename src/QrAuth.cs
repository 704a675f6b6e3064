using System.ComponentModel.DataAnnotations;

/// <summary>
/// One QR login row in table qrauth. AuthMiddleware matches AuthToken against the bearer value and
/// treats Approved and IsRejected as set only when they equal 1.
/// </summary>
public class QrAuth
{
    [Key]
    public int IdData { get; set; }

    [Required]
    public string QrToken { get; set; } = null!;

    public string Date { get; set; } = null!;

    [Required]
    public string Username { get; set; } = null!;

    public int Approved { get; set; }

    [Required]
    public string AuthToken { get; set; } = null!;

    public int IsScanned { get; set; }

    public int IsActive { get; set; }

    public int ApprovalCode { get; set; }

    public int IsRejected { get; set; }

    public string? Latitude { get; set; }

    public string? Longitude { get; set; }

    /// <summary>
    /// Written by AuthMiddleware on every authorized request, in Jakarta local time.
    /// </summary>
    public DateTime? LastActivity { get; set; }
}
