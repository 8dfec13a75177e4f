using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace WelviRo
{
    /// <summary>
    /// Represents a help topic with optional child topics for hierarchical navigation.
    /// </summary>
    public class HelpTopic
    {
        /// <summary>
        /// Unique identifier for the topic.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Display title shown in the TOC tree.
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Path to the markdown file (relative to Help folder).
        /// </summary>
        [JsonPropertyName("file")]
        public string File { get; set; } = string.Empty;

        /// <summary>
        /// Optional child topics for nested navigation.
        /// </summary>
        [JsonPropertyName("children")]
        public ObservableCollection<HelpTopic>? Children { get; set; }

        /// <summary>
        /// Whether this topic has child topics.
        /// </summary>
        [JsonIgnore]
        public bool HasChildren => Children != null && Children.Count > 0;
    }

    /// <summary>
    /// Container for the table of contents loaded from JSON.
    /// </summary>
    public class HelpTableOfContents
    {
        /// <summary>
        /// Root-level help topics.
        /// </summary>
        [JsonPropertyName("topics")]
        public ObservableCollection<HelpTopic> Topics { get; set; } = [];
    }
}
