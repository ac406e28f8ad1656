/*
 * Holds preview room display settings: a preset background colour, optional image paths and three
 * visibility flags that default to true.
 */
namespace EvmeVan.Core.Models;

public class PreviewRoomConfig
{
    public string BackgroundColor { get; set; } = "#1a1a2e";
    public string? BackgroundImagePath { get; set; }
    public string? LogoImagePath { get; set; }
    public bool ShowParticipants { get; set; } = true;
    public bool ShowPresentations { get; set; } = true;
    public bool ShowSessions { get; set; } = true;
}
