/*
 * Loads a tree of help topics from a JSON table of contents embedded in the assembly and keeps two
 * copies: the full tree, and a filtered copy that is rebuilt whenever the search text changes.
 * Filtering walks the tree recursively. When the title does not match, it reads each topic's
 * markdown through a case-insensitive cache. Selecting or navigating to a topic records it as
 * current, so it can be rendered again later with the theme in effect at that moment. Both
 * collections start empty, so LoadTopics must run before search or navigation can find anything.
 * Two small relay command classes adapt delegates to ICommand.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace WelviRo
{
    /// <summary>
    /// ViewModel for the help window with topic navigation and document display
    /// </summary>
    public class HelpWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty so the first filter pass copies every loaded topic unchanged.
        /// </summary>
        private string _searchText = string.Empty;
        private string _selectedTopicTitle = Resources2.UiStrings.aWL();
        /// <summary>
        /// Null until the first topic is rendered; ShowEmptyState reads this field directly.
        /// </summary>
        private FlowDocument _contentDocument = null!;
        /// <summary>
        /// Holds the tree exactly as loaded; searching never alters it, and FindTopicById walks it.
        /// </summary>
        private readonly ObservableCollection<HelpTopic> _allTopics = new ObservableCollection<HelpTopic>();
        /// <summary>
        /// Keyed by topic file path ignoring case. Only the search path fills it, and entries are
        /// never removed.
        /// </summary>
        private readonly Dictionary<string, string> _documentCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This one instance is cleared and refilled in place, so anything bound to FilteredTopics
        /// keeps seeing the same collection.
        /// </summary>
        private readonly ObservableCollection<HelpTopic> _filteredTopics = new ObservableCollection<HelpTopic>();
        /// <summary>
        /// Remembered so ReloadCurrentTopic can render the same topic again.
        /// </summary>
        private HelpTopic? _currentTopic;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<HelpTopic> FilteredTopics
        {
            get
            {
                return _filteredTopics;
            }
        }

        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                // Skipping unchanged values avoids rerunning the recursive filter, which may read
                // every topic's markdown.
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(Resources2.UiStrings.aWf());
                    FilterTopics();
                }
            }
        }

        public string SelectedTopicTitle
        {
            get
            {
                return _selectedTopicTitle;
            }
            set
            {
                if (_selectedTopicTitle != value)
                {
                    _selectedTopicTitle = value;
                    OnPropertyChanged(Resources2.UiStrings.aWG());
                }
            }
        }

        public FlowDocument ContentDocument
        {
            get
            {
                return _contentDocument;
            }
            set
            {
                // No equality check here, so every assignment raises both notifications, even for
                // the same instance.
                _contentDocument = value;
                OnPropertyChanged(Resources2.UiStrings.aWg());
                OnPropertyChanged(Resources2.UiStrings.amN());
            }
        }

        public bool ShowEmptyState
        {
            get
            {
                // True only while no document has ever been assigned.
                return _contentDocument == null;
            }
        }

        public bool ShowNoResults
        {
            get
            {
                // Both conditions are needed: with a blank search, an empty topic table shows no
                // message.
                return FilteredTopics.Count == 0 && !string.IsNullOrWhiteSpace(_searchText);
            }
        }

        public string NoResultsMessage
        {
            get
            {
                // The message is a fixed prefix followed by the raw search text.
                return Resources2.UiStrings.aWH() + _searchText;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                // A new command is built on each get; the window arrives as the command parameter,
                // and a null parameter is ignored.
                return new RelayCommand<Window>(w => w?.Close());
            }
        }

        public ICommand ClearSearchCommand
        {
            get
            {
                // Going through the SearchText setter means the filter rebuild and the
                // notification both happen.
                return new RelayCommand(() => SearchText = string.Empty);
            }
        }

        public void LoadTopics()
        {
            try
            {
                // A missing resource yields null and leaves the current topics untouched.
                var json = LoadEmbeddedResource(Resources2.UiStrings.aWh());
                if (!string.IsNullOrEmpty(json))
                {
                    var toc = JsonSerializer.Deserialize<HelpTableOfContents>(json);
                    if (toc?.Topics != null)
                    {
                        // Clearing happens only after a successful parse, so a JSON exception
                        // leaves the existing topics in place.
                        _allTopics.Clear();
                        foreach (var topic in toc.Topics)
                        {
                            _allTopics.Add(topic);
                        }
                        // Rebuilds the visible list against whatever search text is already set.
                        FilterTopics();
                        // Don't auto-select any topic - let user choose
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the window stays usable with its
                // previous topics.
                AppLogger.Error(Resources2.UiStrings.aWI() + AppLogger.Describe(ex));
            }
        }

        public void SelectTopic(HelpTopic topic)
        {
            _currentTopic = topic;
            SelectedTopicTitle = topic.Title;
            LoadTopicContent(topic);
        }

        /// <summary>
        /// Navigate directly to a specific topic by its ID (searches the full topic tree)
        /// </summary>
        public bool NavigateToTopic(string topicId)
        {
            // Searches the full tree, not the filtered one, so this works while a search is
            // active.
            var topic = FindTopicById(_allTopics, topicId);
            if (topic == null) return false;
            SelectTopic(topic);
            return true;
        }

        /// <summary>
        /// Reload and render the currently selected topic.
        /// </summary>
        public void ReloadCurrentTopic()
        {
            if (_currentTopic != null)
            {
                // Re-reads and re-converts the topic instead of reusing the document, so the theme
                // in effect now is applied.
                LoadTopicContent(_currentTopic);
            }
        }

        /// <summary>
        /// Get topic markdown from cache, loading from the embedded resource if needed.
        /// </summary>
        private string GetTopicMarkdown(HelpTopic topic)
        {
            // A topic without a file can match a search only by its title.
            if (string.IsNullOrEmpty(topic.File))
            {
                return string.Empty;
            }

            if (_documentCache.TryGetValue(topic.File, out var cached))
            {
                return cached;
            }

            // A missing resource is cached as an empty string, so it is not looked up again.
            var md = LoadEmbeddedResource(topic.File) ?? string.Empty;
            // The regex rewrite applies only to the cached text used for searching; displayed
            // content takes a separate path.
            md = System.Text.RegularExpressions.Regex.Replace(md, Resources2.UiStrings.aWi(), Resources2.UiStrings.fc());
            _documentCache[topic.File] = md;
            return md;
        }

        private void LoadTopicContent(HelpTopic topic)
        {
            try
            {
                // Reads the resource directly, bypassing the cache, and applies NormaliseMarkdown
                // rather than the search-time regex.
                var md = LoadEmbeddedResource(topic.File);
                if (!string.IsNullOrEmpty(md))
                {
                    md = NormaliseMarkdown(md);
                    // The theme is read at render time, which is why reloading a topic picks up a
                    // theme change.
                    var isDark = App.CurrentTheme == AppTheme.Dark;
                    ContentDocument = MarkdownToFlowDocument.Convert(md, isDark);
                }
                else
                {
                    // An empty or missing resource shows an error document that names the file
                    // path.
                    ContentDocument = CreateErrorDocument(Resources2.UiStrings.aWJ() + topic.File);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading or converting also become an in-window error document
                // instead of propagating.
                ContentDocument = CreateErrorDocument(Resources2.UiStrings.aWj() + ex.Message);
            }
        }

        private static string NormaliseMarkdown(string md)
        {
            // Replaces one fixed string with another and strips leading newlines. If the result
            // starts with the marker string, the first line is dropped; otherwise the normalised
            // text is returned as is.
            var result = md.Replace(Resources2.UiStrings.Fm(), Resources2.UiStrings.ae()).TrimStart('\n');
            if (result.StartsWith(Resources2.UiStrings.Fw()))
            {
                var newlineIndex = result.IndexOf('\n');
                // If the marker line has no newline after it, the whole text is that line and the
                // result is empty.
                return newlineIndex >= 0 ? result.Substring(newlineIndex + 1).TrimStart('\n') : string.Empty;
            }

            return result;
        }

        private FlowDocument CreateErrorDocument(string message)
        {
            var doc = new FlowDocument();
            // A single red paragraph, independent of the current theme.
            doc.Blocks.Add(new Paragraph(new Run(message)) { Foreground = Brushes.Red });
            return doc;
        }

        private void FilterTopics()
        {
            _filteredTopics.Clear();

            // A blank or whitespace-only search shows every top-level topic with its original
            // children.
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                foreach (var topic in _allTopics)
                {
                    _filteredTopics.Add(topic);
                }
            }
            else
            {
                foreach (var topic in _allTopics)
                {
                    // Each root is filtered recursively, giving either a pruned copy or null.
                    var filtered = FilterTopic(topic, _searchText);
                    if (filtered != null)
                    {
                        _filteredTopics.Add(filtered);
                    }
                }
            }

            // Raised after the rebuild so dependent bindings read the new contents.
            OnPropertyChanged(Resources2.UiStrings.aWK());
            OnPropertyChanged(Resources2.UiStrings.aWk());
        }

        private HelpTopic? FilterTopic(HelpTopic topic, string searchText)
        {
            // Evaluation stops at the first true operand, so markdown is loaded only when the
            // title does not match.
            var matches = topic.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                         GetTopicMarkdown(topic).Contains(searchText, StringComparison.OrdinalIgnoreCase);

            var filteredChildren = new ObservableCollection<HelpTopic>();
            if (topic.Children != null)
            {
                foreach (var child in topic.Children)
                {
                    // Recursion prunes each branch independently, at any depth.
                    var filteredChild = FilterTopic(child, searchText);
                    if (filteredChild != null)
                    {
                        filteredChildren.Add(filteredChild);
                    }
                }
            }

            // A topic is kept if it matches or any descendant does. With search "net", a parent
            // titled "Network" whose children do not match keeps all its children. A non-matching
            // parent with one matching child keeps only that child.
            if (matches || filteredChildren.Count > 0)
            {
                // A new node is returned so the loaded tree is never modified; unpruned children
                // are shared by reference.
                return new HelpTopic
                {
                    Id = topic.Id,
                    Title = topic.Title,
                    File = topic.File,
                    Children = filteredChildren.Count > 0 ? filteredChildren : topic.Children
                };
            }

            return null;
        }

        private HelpTopic? FindTopicById(ObservableCollection<HelpTopic> topics, string topicId)
        {
            foreach (var topic in topics)
            {
                // Comparison is ordinal and case-sensitive, and the search is depth-first, so with
                // duplicate ids the first one reached wins.
                if (topic.Id == topicId) return topic;
                if (topic.Children != null)
                {
                    var found = FindTopicById(topic.Children, topicId);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private static string? LoadEmbeddedResource(string relativePath)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The manifest resource name is a fixed prefix followed by the relative path exactly
            // as given.
            var resourcePath = Resources2.UiStrings.fC() + relativePath;

            using (var stream = assembly.GetManifestResourceStream(resourcePath))
            {
                // Returns null for a missing resource, which callers treat as "no content".
                if (stream == null) return null;

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName would fill in the caller's name, but every call in this class
            // passes the name explicitly.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Wraps a parameterless action; the command parameter is ignored in both CanExecute and
    /// Execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add
            {
                // Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on
                // its own input events, with no explicit raise needed.
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object? parameter)
        {
            // Without a predicate, the command is always executable.
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// Same pattern as RelayCommand, but it hands the command parameter to the delegates as T.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object? parameter)
        {
            // The parameter is cast to T before the predicate sees it; a parameter of an
            // incompatible type throws InvalidCastException.
            return _canExecute?.Invoke((T)parameter!) ?? true;
        }

        public void Execute(object? parameter)
        {
            // The same cast applies on execution, so CanExecute and Execute accept identical
            // parameters.
            _execute((T)parameter!);
        }
    }
}
