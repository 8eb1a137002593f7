/*
 * Handles the preferences form's browse buttons and its disposal. Two buttons open a folder picker
 * that starts at the text box's path when that directory exists, and write the chosen folder back
 * only when the user confirms with OK. A third button shows a filters preview dialog modally.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Acquisition_Agent
{
    public partial class PreferencesDialog : Form
    {
        private void buttonThreeDeeDownload_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                // An empty or missing path is skipped, so the picker opens at its default
                // location.
                if (Directory.Exists(this.textBoxThreeDeeDownload.Text))
                {
                    folderBrowserDialog.SelectedPath = this.textBoxThreeDeeDownload.Text;
                }
                // Hiding the new-folder button limits the choice to folders that already exist.
                folderBrowserDialog.ShowNewFolderButton = false;
                // On Cancel the text box keeps its previous value.
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.textBoxThreeDeeDownload.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        private void buttonAcuityBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                if (Directory.Exists(this.textBoxAcuityConfigDir.Text))
                {
                    folderBrowserDialog.SelectedPath = this.textBoxAcuityConfigDir.Text;
                }
                folderBrowserDialog.ShowNewFolderButton = false;
                if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.textBoxAcuityConfigDir.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        private void buttonAcquisitionFilters_Click(object sender, EventArgs e)
        {
            using (FiltersPreviewDialog filtersPreviewDialog = new FiltersPreviewDialog())
            {
                // The using block disposes the preview once the modal dialog closes.
                filtersPreviewDialog.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The null check skips the container when the form has none; base.Dispose runs in
            // either case.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
