/*
 * Maps a help table-of-contents JSON document onto a tree in which the root holds the top-level
 * topics and each topic may hold child topics, using observable collections so bound views can
 * follow changes.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace WelviRo;

public class HelpTopic
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("file")]
    public string File { get; set; } = string.Empty;

    [JsonPropertyName("children")]
    public ObservableCollection<HelpTopic> Children { get; set; }

    /// <summary>
    /// Children has no initializer, so it stays null when the JSON omits the key; HasChildren
    /// treats null and empty alike and is not serialized.
    /// </summary>
    [JsonIgnore]
    public bool HasChildren => Children != null && Children.Count > 0;
}

public class HelpTableOfContents
{
    [JsonPropertyName("topics")]
    public ObservableCollection<HelpTopic> Topics { get; set; } = new();
}
