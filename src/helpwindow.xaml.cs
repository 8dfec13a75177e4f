/*
 * Shows help topics as a searchable tree next to a document viewer, all driven by
 * HelpWindowViewModel. When the window loads, the topics are read in and either a requested topic
 * id or the first topic is shown. Selecting a topic in the tree, clicking a link in the content or
 * opening the window with an id all end up in the view model's SelectTopic or NavigateToTopic,
 * followed by scrolling the content back to the top. Links starting with http or https open in the
 * system browser; any other link is treated as a topic id, found through a depth-first path search
 * and revealed by expanding the tree.
 */
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo
{
    public partial class HelpWindow : Window
    {
        private readonly HelpWindowViewModel _vm;

        /// <summary>
        /// Shown through a RelativeSource binding on the window, because DataContext is the view
        /// model.
        /// </summary>
        public string AppVersion { get; }

        public HelpWindow(string? initialTopicId = null)
        {
            AppVersion = "V" + (System.Reflection.Assembly.GetExecutingAssembly()
                                    .GetName().Version?.ToString(3) ?? "1.0.0");

            InitializeComponent();
            WindowHelper.EnableDarkTitleBar(this);

            _vm = new HelpWindowViewModel();
            DataContext = _vm;

            // Deferred to Loaded because tree containers exist only after the first layout pass.
            Loaded += (s, e) =>
            {
                App.ApplyCurrentTitleBarTheme(this);
                _vm.LoadTopics();

                if (!string.IsNullOrEmpty(initialTopicId))
                {
                    SelectTopicInTree(initialTopicId);
                }
                else if (_vm.FilteredTopics.Count > 0)
                {
                    // Selecting through the view model does not highlight the tree. Setting
                    // IsSelected on the first container also raises SelectedItemChanged, which
                    // shows the same topic again.
                    _vm.SelectTopic(_vm.FilteredTopics[0]);
                    // Pre-select the first item in the tree so the highlight is visible.
                    if (TopicTree.Items.Count > 0 && TopicTree.ItemContainerGenerator
                                                     .ContainerFromIndex(0) is System.Windows.Controls.TreeViewItem item)
                        item.IsSelected = true;
                }
                SearchBox.Focus();
            };
        }

        private void TopicTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared; that case leaves the current content
            // in place.
            if (e.NewValue is HelpTopic topic)
                ShowTopic(topic);
        }

        /// <summary>
        /// Routes a topic through the view model and resets the content viewer scroll.
        /// </summary>
        private void ShowTopic(HelpTopic topic)
        {
            _vm.SelectTopic(topic);
            ScrollContentToTop();
        }

        private void ScrollContentToTop()
        {
            // Queued at Loaded priority, so it runs after the new document is bound and laid out.
            // Scrolling earlier would act on the old content.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    try
                    {
                        // Prefers the template's PART_ContentHost and otherwise walks the visual
                        // tree. A failure is only logged.
                        var viewer = ContentViewer.Template?.FindName("PART_ContentHost", ContentViewer) as ScrollViewer
                                     ?? FindScrollViewer(ContentViewer);
                        viewer?.ScrollToHome();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("Help window: content scroll-to-top failed." + AppLogger.Describe(ex));
                    }
                }));
        }

        /// <summary>
        /// Depth-first search that returns the first ScrollViewer under root, or null if there is
        /// none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject root)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var nested = FindScrollViewer(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Refreshes the rendered content so it picks up the new theme colors.
        /// </summary>
        public void OnThemeChanged() => _vm.ReloadCurrentTopic();

        /// <summary>
        /// Resolves link clicks in the topic content: external links open in the
        /// system browser, any other link is treated as a topic id.
        /// </summary>
        private void Content_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Marked handled first, so no other handler acts on the link, even for empty or failed
            // links.
            e.Handled = true;
            var raw = e.Uri?.OriginalString;
            if (string.IsNullOrWhiteSpace(raw)) return;

            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(raw) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Help window: failed to open external link " + raw + "." + AppLogger.Describe(ex));
                }
                return;
            }

            SelectTopicInTree(raw);
        }

        /// <summary>
        /// Selects a topic in the left-hand tree by id, expanding any ancestors and
        /// bringing the highlighted node into view (scrolling the TreeView if the node
        /// is off-screen). Falls back to a direct content switch if the id lives in a
        /// filtered-out branch so the tree has no container for it.
        /// </summary>
        private void SelectTopicInTree(string topicId)
        {
            var path = FindTopicPath(_vm.FilteredTopics, topicId);
            if (path == null)
            {
                // The id is not in the filtered tree. The view model switches content directly and
                // reports whether it found the topic, and only then is the content scrolled.
                if (_vm.NavigateToTopic(topicId))
                    ScrollContentToTop();
                return;
            }

            // Forces container generation for the top level before looking up containers.
            TopicTree.UpdateLayout();

            // Descend through the tree, expanding ancestors and waiting for each
            // nested ItemContainerGenerator to produce its container.
            var itemsHost = (System.Windows.Controls.ItemsControl)TopicTree;
            for (int i = 0; i < path.Count; i++)
            {
                int index = itemsHost.Items.IndexOf(path[i]);
                // Leaves the loop if an item is missing at this level or its container has not
                // been generated; the fallback below then shows the topic.
                if (index < 0) break;

                var container = itemsHost.ItemContainerGenerator.ContainerFromIndex(index)
                                as System.Windows.Controls.TreeViewItem;
                if (container == null) break;

                if (i == path.Count - 1)
                {
                    // Selecting the container raises SelectedItemChanged, which shows the topic
                    // and resets the scroll.
                    container.IsSelected = true;
                    container.BringIntoView();
                    return;
                }

                container.IsExpanded = true;
                // Lays out the expanded node so that its own generator creates the child
                // containers before the next level is read.
                container.UpdateLayout();
                itemsHost = container;
            }

            // Container unknown (e.g. filtered out) — at least show the topic.
            ShowTopic(path[^1]);
        }

        /// <summary>
        /// Returns the chain from root to target; a target under A and then B yields [A, B,
        /// target]. The first match in tree order wins when ids repeat, and null means no match.
        /// </summary>
        private static System.Collections.Generic.List<HelpTopic>? FindTopicPath(
            System.Collections.Generic.IEnumerable<HelpTopic> topics,
            string id)
        {
            foreach (var t in topics)
            {
                if (t.Id == id) return new System.Collections.Generic.List<HelpTopic> { t };
                if (t.Children != null)
                {
                    var childPath = FindTopicPath(t.Children, id);
                    if (childPath != null)
                    {
                        childPath.Insert(0, t);
                        return childPath;
                    }
                }
            }
            return null;
        }
    }
}
