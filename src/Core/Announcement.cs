/*
 * Shapes for the optional announcements JSON: an items list of entries carrying Turkish and
 * English text.
 */
using System.Text.Json.Serialization;

namespace CydaZo.Core;

/// <summary>Patch sunucusu duyuruları (isteğe bağlı announcements.json).</summary>
public class Announcement
{
    [JsonPropertyName("tr")] public string Tr { get; set; } = "";
    [JsonPropertyName("en")] public string En { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";

    /// <summary>
    /// Tr is picked only for "tr", En otherwise; an empty pick falls back to the other text, so
    /// Text("de") with an empty En returns Tr.
    /// </summary>
    public string Text(string lang) =>
        lang == "tr"
            ? (string.IsNullOrEmpty(Tr) ? En : Tr)
            : (string.IsNullOrEmpty(En) ? Tr : En);
}

public class AnnouncementList
{
    [JsonPropertyName("items")]
    public List<Announcement> Items { get; set; } = new();
}
