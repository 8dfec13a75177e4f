/*
 * Supports the help window. It loads a table of contents from an embedded JSON resource, keeps the
 * full tree, and exposes a search-filtered tree for display. Selecting a topic reads that topic's
 * embedded markdown and converts it to a FlowDocument, with a dark-mode flag taken from the
 * current app theme. Setting SearchText rebuilds FilteredTopics, and matches are new HelpTopic
 * copies rather than the loaded instances. LoadTopics must run before filtering or navigation has
 * anything to work on. Load failures end up in the log or in a red error document instead of
 * escaping. The file also defines two RelayCommand types that wrap delegates as ICommand.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WelviRo
{
    /// <summary>
    /// ViewModel for the Help window with TOC tree and Markdown content viewer.
    /// </summary>
    public class HelpWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty so every topic is shown before any search.
        /// </summary>
        private string _searchText = string.Empty;
        /// <summary>
        /// Shown until a topic is selected.
        /// </summary>
        private string _selectedTopicTitle = "Welcome";
        /// <summary>
        /// Null means no topic has been shown yet, which ShowEmptyState reports.
        /// </summary>
        private FlowDocument? _contentDocument;
        private HelpTopic? _selectedTopic;
        /// <summary>
        /// The full tree from toc.json. FilterTopics always reads from this and never from
        /// FilteredTopics.
        /// </summary>
        private readonly ObservableCollection<HelpTopic> _allTopics = [];

        /// <summary>
        /// Filtered topics based on search text.
        /// </summary>
        public ObservableCollection<HelpTopic> FilteredTopics { get; } = [];

        /// <summary>
        /// Search text for filtering topics.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // An unchanged value neither notifies nor refilters.
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged();
                    FilterTopics();
                }
            }
        }

        /// <summary>
        /// Title of the currently displayed topic.
        /// </summary>
        public string SelectedTopicTitle
        {
            get => _selectedTopicTitle;
            set
            {
                if (_selectedTopicTitle != value)
                {
                    _selectedTopicTitle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The rendered FlowDocument content.
        /// </summary>
        public FlowDocument? ContentDocument
        {
            get => _contentDocument;
            set
            {
                // There is no equality check here. ShowEmptyState is also raised because it is
                // derived from this field.
                _contentDocument = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowEmptyState));
            }
        }

        /// <summary>
        /// Whether to show the empty state (no topic selected yet).
        /// </summary>
        public bool ShowEmptyState => _contentDocument == null;

        /// <summary>
        /// Whether to show "no results" message when search returns nothing.
        /// </summary>
        public bool ShowNoResults => FilteredTopics.Count == 0 && !string.IsNullOrWhiteSpace(_searchText);

        /// <summary>
        /// Message to display when search returns no results.
        /// </summary>
        public string NoResultsMessage => $"0 matches found for: {_searchText}";

        /// <summary>
        /// Command to close the help window.
        /// </summary>
        public ICommand CloseCommand => new RelayCommand<Window>(w => w?.Close());

        /// <summary>
        /// Command to clear the search box.
        /// </summary>
        public ICommand ClearSearchCommand => new RelayCommand(() => SearchText = string.Empty);

        /// <summary>
        /// Loads the table of contents from the embedded resource.
        /// </summary>
        public void LoadTopics()
        {
            try
            {
                // When the resource is missing, nothing changes and no error is logged.
                var tocJson = ReadEmbeddedResource("toc.json");
                if (!string.IsNullOrEmpty(tocJson))
                {
                    var toc = JsonSerializer.Deserialize<HelpTableOfContents>(tocJson);
                    if (toc?.Topics != null)
                    {
                        // Replaces the whole tree, then refilters with whatever search text is
                        // already set.
                        _allTopics.Clear();
                        foreach (var topic in toc.Topics)
                        {
                            _allTopics.Add(topic);
                        }
                        FilterTopics(); // This populates FilteredTopics
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON lands here and leaves the previous topics in place.
                AppLogger.Error($"Failed to load help topics: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads and displays a specific topic.
        /// </summary>
        public void SelectTopic(HelpTopic topic)
        {
            _selectedTopic = topic;
            // Sets the title before loading content, so the title updates even if the content
            // fails to load.
            SelectedTopicTitle = topic.Title;
            LoadTopicContent(topic);
        }

        /// <summary>
        /// Navigates to a topic by its ID.
        /// </summary>
        public void NavigateToTopic(string topicId)
        {
            // Searches the full tree, so navigation works even when the topic is hidden by the
            // current filter. Unknown ids are ignored.
            var topic = FindTopicById(_allTopics, topicId);
            if (topic != null)
            {
                SelectTopic(topic);
            }
        }

        private void LoadTopicContent(HelpTopic topic)
        {
            try
            {
                var markdown = ReadEmbeddedResource(topic.File);
                // An empty markdown file is treated the same as a missing one.
                if (!string.IsNullOrEmpty(markdown))
                {
                    // Check if dark mode
                    var isDarkMode = App.CurrentTheme == AppTheme.Dark;
                    ContentDocument = MarkdownToFlowDocument.Convert(markdown, isDarkMode);
                }
                else
                {
                    ContentDocument = CreateErrorDocument($"Help file not found: {topic.File}");
                }
            }
            catch (Exception ex)
            {
                ContentDocument = CreateErrorDocument($"Error loading help: {ex.Message}");
            }
        }

        private static FlowDocument CreateErrorDocument(string message)
        {
            var doc = new FlowDocument();
            doc.Blocks.Add(new Paragraph(new Run(message))
            {
                Foreground = System.Windows.Media.Brushes.Red
            });
            return doc;
        }

        /// <summary>
        /// A blank or whitespace search shows the original topic instances. Any other search shows
        /// filtered copies.
        /// </summary>
        private void FilterTopics()
        {
            FilteredTopics.Clear();
            
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                // Show all topics when no search
                foreach (var topic in _allTopics)
                {
                    FilteredTopics.Add(topic);
                }
            }
            else
            {
                // Filter topics and their children
                foreach (var topic in _allTopics)
                {
                    var filtered = FilterTopic(topic, _searchText);
                    if (filtered != null)
                    {
                        FilteredTopics.Add(filtered);
                    }
                }
            }
            
            // Notify UI to update empty state
            OnPropertyChanged(nameof(ShowNoResults));
            OnPropertyChanged(nameof(NoResultsMessage));
        }

        /// <summary>
        /// Keeps a topic when its title contains the search text (ordinal, case-insensitive) or
        /// when any descendant does. For example, with "Setup" having children "Install" and
        /// "Export", the search "exp" returns a copy of "Setup" holding only "Export". The search
        /// "set" returns a copy with all its original children, because no child matches.
        /// </summary>
        private HelpTopic? FilterTopic(HelpTopic topic, string searchText)
        {
            var matchesTitle = topic.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase);
            var matchingChildren = new ObservableCollection<HelpTopic>();
            
            if (topic.Children != null)
            {
                foreach (var child in topic.Children)
                {
                    var filteredChild = FilterTopic(child, searchText);
                    if (filteredChild != null)
                    {
                        matchingChildren.Add(filteredChild);
                    }
                }
            }

            if (matchesTitle || matchingChildren.Count > 0)
            {
                return new HelpTopic
                {
                    Id = topic.Id,
                    Title = topic.Title,
                    File = topic.File,
                    Children = matchingChildren.Count > 0 ? matchingChildren : topic.Children
                };
            }

            return null;
        }

        /// <summary>
        /// Depth-first and pre-order, so with duplicate ids the first one reached wins.
        /// </summary>
        private HelpTopic? FindTopicById(ObservableCollection<HelpTopic> topics, string id)
        {
            foreach (var topic in topics)
            {
                if (topic.Id == id) return topic;
                if (topic.Children != null)
                {
                    var found = FindTopicById(topic.Children, id);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The manifest name is the fixed prefix plus fileName, for example "toc.json" becomes
        /// "WelviRo.Help.toc.json". Returns null when no resource has that name.
        /// </summary>
        private static string? ReadEmbeddedResource(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = $"WelviRo.Help.{fileName}";
            
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            
            // StreamReader reads as UTF-8 by default and honors a byte order mark.
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Simple relay command implementation.
    /// </summary>
    public class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
    {
        private readonly Action _execute = execute;
        private readonly Func<bool>? _canExecute = canExecute;

        /// <summary>
        /// Forwarding to CommandManager.RequerySuggested lets WPF re-check CanExecute on its own
        /// input events.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate the command is always enabled. The command parameter is ignored.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();
    }

    /// <summary>
    /// Generic relay command with typed parameter.
    /// </summary>
    public class RelayCommand<T>(Action<T?> execute, Func<T?, bool>? canExecute = null) : ICommand
    {
        private readonly Action<T?> _execute = execute;
        private readonly Func<T?, bool>? _canExecute = canExecute;

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T?)parameter) ?? true;
        /// <summary>
        /// The parameter is cast to T, so CloseCommand receives the bound Window. A null parameter
        /// closes nothing.
        /// </summary>
        public void Execute(object? parameter) => _execute((T?)parameter);
    }
}
