using System.Collections.ObjectModel;
using System.Windows;

namespace WelviRo
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private readonly HelpWindowViewModel _vm;

        /// <summary>
        /// Creates a new HelpWindow, optionally navigating to a specific topic.
        /// </summary>
        /// <param name="initialTopicId">Optional topic ID to display initially</param>
        public HelpWindow(string? initialTopicId = null)
        {
            InitializeComponent();
            _vm = new HelpWindowViewModel();
            DataContext = _vm;

            // Update the title bar theme and load topics once the window is loaded
            Loaded += (s, e) =>
            {
                App.ApplyCurrentTitleBarTheme(this);
                _vm.LoadTopics();

                // Navigate to initial topic if specified
                if (!string.IsNullOrEmpty(initialTopicId))
                {
                    _vm.NavigateToTopic(initialTopicId);
                    // This looks the topic up in FilteredTopics, which holds every topic at this
                    // point because the search text is still empty. An unknown id leaves the empty
                    // state showing.
                    SelectTopicInTree(initialTopicId);
                }
                else if (_vm.FilteredTopics.Count > 0)
                {
                    // Select first topic by default
                    _vm.SelectTopic(_vm.FilteredTopics[0]);
                    if (TopicTree.Items.Count > 0)
                    {
                        // Try to select the first top-level item
                        if (TopicTree.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.TreeViewItem firstItem)
                        {
                            // Marking the item selected raises SelectedItemChanged, which selects
                            // the same topic again.
                            firstItem.IsSelected = true;
                        }
                    }
                }

                // Focus on search box
                SearchBox.Focus();
            };
        }

        private void TopicTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared, for example when filtering rebuilds
            // the tree. The current content then stays on screen.
            if (e.NewValue is HelpTopic topic)
            {
                _vm.SelectTopic(topic);
            }
        }

        private void SelectTopicInTree(string topicId)
        {
            // Find and select the topic in the tree
            var topic = FindTopicById(_vm.FilteredTopics, topicId);
            if (topic != null)
            {
                _vm.SelectTopic(topic);
            }
        }

        /// <summary>
        /// Depth-first search. With duplicate ids, the first match in pre-order wins.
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
    }
}
