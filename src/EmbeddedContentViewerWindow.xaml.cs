/*
 * Decodes a base64 payload, works out whether it is RTF, HTML, XML or plain text, and shows it
 * either as formatted RTF or in a monospace text box. The constructor decodes and classifies the
 * payload once. The detected kind then sets the status line, the title, the copy source and the
 * save dialog defaults. Input that is not valid base64 is shown as the literal string, and RTF
 * that fails to load is shown as text instead.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using ApiPayloads;

namespace WelviRo
{
    public partial class EmbeddedContentViewerWindow : Window
    {
        /// <summary>
        /// Holds the UTF-8 text of the decoded bytes, or the original argument when it was not
        /// base64. It is empty after a decode error.
        /// </summary>
        private readonly string _decodedContent;
        /// <summary>
        /// Null when the input was not valid base64, in which case Save writes the text instead.
        /// </summary>
        private readonly byte[] _rawBytes;
        /// <summary>
        /// Matches opening, closing or self-closing tags whose name starts with a letter, such as
        /// "&lt;/p&gt;", "&lt;br/&gt;" or "&lt;div class=x&gt;". It does not match "&lt;?xml" or
        /// "&lt;!DOCTYPE" themselves.
        /// </summary>
        private static readonly Regex HtmlTagPattern = new(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*(\s+[^>]*)?/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal enum ContentKind { Rtf, Html, Xml, Text }
        private ContentKind _kind = ContentKind.Text;

        public EmbeddedContentViewerWindow(string base64Data, EmbeddedContentType contentType, string subtype = null)
        {
            InitializeComponent();
            WindowHelper.Attach(this);

            try
            {
                try
                {
                    // A null argument throws ArgumentNullException here, which the outer catch
                    // reports as a decode error.
                    _rawBytes = Convert.FromBase64String(base64Data);
                }
                catch (FormatException)
                {
                    _rawBytes = null;
                }

                _decodedContent = _rawBytes != null ? Encoding.UTF8.GetString(_rawBytes) : base64Data;
                _kind = DetectKind(_decodedContent);

                // RTF is rendered only when real bytes exist, so RTF-looking text that was not
                // base64 is shown raw.
                if (_kind == ContentKind.Rtf && _rawBytes != null)
                {
                    LoadRtfContent(_rawBytes);
                }
                else
                {
                    ContentTextBox.Text = _decodedContent;
                }

                // For example, 1536 bytes gives "1.50 KB", 3,145,728 bytes gives "3.00 MB", and
                // anything under 1024 bytes is shown as a byte count.
                int byteLength = _rawBytes?.Length ?? Encoding.UTF8.GetByteCount(_decodedContent);
                double kb = byteLength / 1024.0;
                string sizeText = kb >= 1024 ? $"{kb / 1024:F2} MB" : kb >= 1 ? $"{kb:F2} KB" : Pluralizer.FormatWithCount(byteLength, "byte", null);

                // This runs after LoadRtfContent, so an RTF load that failed is already reported
                // as "Text".
                StatusText.Text = $"{KindName} · {Pluralizer.FormatWithCount(_decodedContent.Length, "char", null)} · {sizeText}";
                Title = string.IsNullOrEmpty(subtype) ? $"{KindName} — Embedded Content" : $"{KindName} — {subtype}";
            }
            catch (Exception ex)
            {
                _decodedContent = "";
                StatusText.Text = "Decode error: " + ex.Message;
            }
        }

        private string KindName => _kind switch
        {
            ContentKind.Rtf => "RTF",
            ContentKind.Html => "HTML",
            ContentKind.Xml => "XML",
            _ => "Text"
        };

        private string KindExtension => _kind switch
        {
            ContentKind.Rtf => ".rtf",
            ContentKind.Html => ".html",
            ContentKind.Xml => ".xml",
            _ => ".txt"
        };

        private string KindFilter => _kind switch
        {
            ContentKind.Rtf => "RTF Files (*.rtf)|*.rtf",
            ContentKind.Html => "HTML Files (*.html)|*.html|All Files (*.*)|*.*",
            ContentKind.Xml => "XML Files (*.xml)|*.xml|All Files (*.*)|*.*",
            _ => "Text Files (*.txt)|*.txt|All Files (*.*)|*.*"
        };

        internal static ContentKind DetectKind(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return ContentKind.Text;

            // Strips a leading byte order mark and whitespace so the markers are tested at the
            // real start. Only the first 1024 characters are examined.
            string trimmed = content.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            string head = trimmed.Length > 1024 ? trimmed.Substring(0, 1024) : trimmed;

            if (head.StartsWith(@"{\rtf", StringComparison.Ordinal))
                return ContentKind.Rtf;

            if (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                // An XML declaration yields Html only when the head contains an html element,
                // as in XHTML, and Xml otherwise.
                return head.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ? ContentKind.Html : ContentKind.Xml;
            }

            // Because && binds tighter than ||, "<html" alone returns Html, while "<!DOCTYPE" also
            // needs a matching tag in the head. Content starting with something like "<root>"
            // falls through to Text.
            if (head.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                head.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) && HtmlTagPattern.IsMatch(head))
            {
                return ContentKind.Html;
            }

            return ContentKind.Text;
        }

        private void LoadRtfContent(byte[] rtfBytes)
        {
            try
            {
                using var ms = new MemoryStream(rtfBytes);
                var range = new System.Windows.Documents.TextRange(
                    RtfContentBox.Document.ContentStart,
                    RtfContentBox.Document.ContentEnd);
                // Load replaces the empty document with the parsed RTF and throws on malformed
                // input, which the catch handles.
                range.Load(ms, System.Windows.DataFormats.Rtf);
                ApplyPageMargin();

                // Reassert the page padding on every Loaded event so the margin survives re-rendering.
                RtfContentBox.Loaded += (_, _) => ApplyPageMargin();

                // Word wrap only affects the TextBox, so its checkbox is hidden while RTF is
                // shown.
                ContentTextBox.Visibility = Visibility.Collapsed;
                RtfScrollHost.Visibility = Visibility.Visible;
                WordWrapCheck.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // RTF parsing failed — degrade to showing the raw text so the content is still visible.
                _kind = ContentKind.Text;
                RtfScrollHost.Visibility = Visibility.Collapsed;
                ContentTextBox.Visibility = Visibility.Visible;
                WordWrapCheck.Visibility = Visibility.Visible;
                // This is the same UTF-8 text as _decodedContent, so Copy and Save still match
                // what is shown.
                ContentTextBox.Text = Encoding.UTF8.GetString(rtfBytes);
            }
        }

        private void ApplyPageMargin()
        {
            RtfContentBox.Document.PagePadding = new System.Windows.Thickness(24, 20, 24, 20);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The visible host shows which view is active. From RTF, only the plain text is
                // copied, without formatting.
                if (RtfScrollHost.Visibility == Visibility.Visible)
                {
                    var range = new System.Windows.Documents.TextRange(
                        RtfContentBox.Document.ContentStart, RtfContentBox.Document.ContentEnd);
                    Clipboard.SetText(range.Text);
                }
                else
                {
                    Clipboard.SetText(_decodedContent);
                }
                StatusText.Text = "Copied to clipboard.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Copy failed: " + ex.Message;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new SaveFileDialog
                {
                    FileName = "embedded_content" + KindExtension,
                    Filter = KindFilter,
                    DefaultExt = KindExtension
                };
                if (dlg.ShowDialog() == true)
                {
                    // Raw bytes take priority, so decoded RTF is saved byte for byte rather than
                    // as the displayed text.
                    if (_rawBytes != null)
                        File.WriteAllBytes(dlg.FileName, _rawBytes);
                    else
                        File.WriteAllText(dlg.FileName, _decodedContent);
                    StatusText.Text = "Saved: " + dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Save failed: " + ex.Message, "WelviRo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void WordWrap_Changed(object sender, RoutedEventArgs e)
        {
            // Checked fires while InitializeComponent applies IsChecked="True", before
            // ContentTextBox is connected, so this guard skips that first call. The XAML already
            // sets wrapping on.
            if (ContentTextBox != null)
            {
                ContentTextBox.TextWrapping = WordWrapCheck.IsChecked == true
                    ? TextWrapping.Wrap
                    : TextWrapping.NoWrap;
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marking the key handled stops Escape from reaching the focused text box.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
