/*
 * Holds optional background image, colour and orientation settings as plain strings.
 */
namespace EvmeVan.Core.Models;

public class ENameConfig
{
    public string? BgImagePath { get; set; }
    public string? BgColor { get; set; }
    public string? Orientation { get; set; } // e.g. "Landscape"
}
