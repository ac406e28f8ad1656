using System.Text.Json;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Core;

/// <summary>
/// The plain stand-in for the hub's page where WebView2 can't start: the room's presentations from
/// the cached room data, whose buttons post the page's messages to the same handler.
/// </summary>
public sealed partial class MainForm
{
    private ListBox? _standIn;

    private sealed record Entry(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    private void ShowStandIn()
    {
        _standIn = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font(Font.FontFamily, 14f) };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.Add(StandInButton("Open", "open"));
        if (_config.Mode == "preview")
            buttons.Controls.Add(StandInButton("Upload…", "upload"));
        buttons.Controls.Add(StandInButton("Settings…", "settings"));
        _standIn.DoubleClick += (_, _) => Post("open");
        Controls.Add(buttons);
        Controls.Add(_standIn);
        _standIn.BringToFront();
        FillStandIn();
    }

    private Button StandInButton(string text, string type)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => Post(type);
        return button;
    }

    private void Post(string type) =>
        _ = HandleMessageAsync(JsonSerializer.Serialize(new { type, presentationId = (_standIn?.SelectedItem as Entry)?.Id }));

    private void FillStandIn()
    {
        if (_standIn == null)
            return;
        _standIn.Items.Clear();
        foreach (var room in _config.ResolvedRoomCodes)
        {
            var file = _display.TryGetCachedFile(DisplayRequestPlanner.ForRequest("/api/views/roomdata?roomCode=" + Uri.EscapeDataString(room))!.CacheKey);
            if (file == null)
                continue;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var session in document.RootElement.GetProperty("sessions").EnumerateArray())
                    foreach (var presentation in session.GetProperty("presentations").EnumerateArray())
                    {
                        var id = Field(presentation, "id");
                        var title = Field(presentation, "title") ?? Field(presentation, "fileName") ?? id;
                        _standIn.Items.Add(new Entry(id, $"{room}   {Field(session, "title")}   {title}"));
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"MainForm: cached room data for {room} unreadable ({ex.Message})");
            }
        }
    }
}
