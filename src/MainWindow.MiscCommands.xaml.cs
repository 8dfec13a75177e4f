/*
 * Runs several main-window commands: capturing a document's filter snapshot before a save, opening
 * the transmission history, checking for updates, clearing a document's data and choosing a field
 * filter. Most handlers act on the active document from _vm and return early when there is none or
 * it has no data. The update check writes its outcome to the stored settings first and only then
 * tells the user.
 */
using System.Windows;

namespace WelviRo
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Never throws. A failed capture is logged, shown in an error box and returned as null, so
        /// a caller tests for null to drop the save. CancellationToken.None means the capture
        /// cannot be cancelled from here.
        /// </summary>
        private async Task<DocumentViewModel.FilterSnapshot?> BeginSaveReadAsync(DocumentViewModel document)
        {
            try
            {
                return await document.CaptureSnapshotAsync(System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(AllText.Message("axAKpNg1Ad1gk10z") + AppLogger.Describe(ex));
                MessageBox.Show(this, AllText.Message("OiImfYSrcYO9i900") + ex.Message, AllText.Message("GvO3jdzyz5qeKJmB"), MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Handlers are async void because WPF event signatures return void, so an exception
        /// escaping the awaited call is not caught here.
        /// </summary>
        private async void OpenTransmittedHistory_Click(object sender, RoutedEventArgs e)
        {
            await OpenTransmissionWindowAsync(TransmissionMode.Bidirectional);
        }

        private async void CheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The call reports its outcome in the tuple: a non-null error means the check failed,
            // otherwise a null update means no newer version was found.
            var (update, error) = await App.UpdateService.CheckForUpdateWithErrorAsync();

            // Saving the result is best effort. The empty catch means a settings load or save
            // failure never blocks the message shown below.
            try
            {
                var settings = App.SettingsService.Load();
                settings.LastUpdateCheckDate = DateTime.UtcNow;
                if (error != null)
                {
                    settings.LastUpdateCheckResult = AllText.Message("XNNAiSIUpxBulyAk");
                    settings.LastUpdateCheckDetail = error;
                }
                else if (update != null)
                {
                    settings.LastUpdateCheckResult = AllText.Message("j2lAkwFBVD7E4yJw");
                    settings.LastUpdateCheckDetail = AllText.Message("lDf7MtDTrOtCZg7W") + update.Version + AllText.Message("eAQCCmf5MVpGRqCB");
                }
                else
                {
                    settings.LastUpdateCheckResult = AllText.Message("r95iu58xaY01LSSI");
                    settings.LastUpdateCheckDetail = null;
                }
                App.SettingsService.Save(settings);
            }
            catch { }

            // Error is tested first, matching the branches above, so a failed check never opens
            // the update window.
            if (error != null)
            {
                MessageBox.Show(this,
                    AllText.Message("h8nAekCLIzOMPN1M") + error,
                    AllText.Message("sxdF9H6QJKLj7EQK"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else if (update != null)
            {
                var updateWindow = new UpdateWindow(update, App.UpdateService) { Owner = this };
                updateWindow.ShowDialog();
            }
            else
            {
                MessageDialog.Show(this,
                    AllText.Message("lU9fHbqcCHfbGLKf"),
                    AllText.Message("hmZNRq5pM2Qv1H8f") + UpdateService.GetCurrentVersion().ToString(3) + AllText.Message("IiRtAYYJk6r85ekr"),
                    MessageDialogIcon.Success);
            }
        }

        private async void ClearAllData_Click(object sender, RoutedEventArgs e)
        {
            // A busy document is skipped so clearing cannot overlap another running operation on
            // it.
            if (_vm.ActiveDocument == null || !_vm.ActiveDocument.HasData || _vm.ActiveDocument.IsBusy)
                return;

            var result = MessageBox.Show(
                this,
                AllText.Message("GsDxS6SzM7FsXNrl"),
                AllText.Message("0oAQGM3zFIj3yJGq"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, leaves the data untouched.
            if (result != MessageBoxResult.Yes)
                return;

            await _vm.ActiveDocument.ClearAllDataAsync();
        }

        private async void FieldFilter_Click(object sender, RoutedEventArgs e)
        {
            var active = _vm.ActiveDocument;
            if (active == null || !active.HasData)
                return;

            // The dialog gets the analysis method as a delegate, so it can trigger structure
            // analysis itself instead of requiring it to be finished first.
            var dialog = new Hl7StructureWindow(active.Structure, active.EnsureStructureAnalysedAsync, active) { Owner = this };
            // The filter is applied only when the dialog is confirmed and a field was actually
            // selected.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedFieldFilter))
                await ApplyFieldFilterAsync(dialog.SelectedFieldFilter);
        }
    }
}
