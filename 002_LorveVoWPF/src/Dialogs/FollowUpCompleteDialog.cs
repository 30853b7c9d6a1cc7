/*
 * Gathers a score, an issue flag and trimmed comment and resolution text in a window; the caller
 * reads these properties once the save handler sets DialogResult to true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorveVo.WPF.Dialogs
{
    public partial class FollowUpCompleteDialog : Window
    {
        public FollowUpCompleteDialog()
        {
            InitializeComponent();
        }

        public int Score
        {
            get
            {
                var item = ScoreBox.SelectedItem as ComboBoxItem;

                // Yields 5 when no item is selected or its content isn't an integer.
                return int.TryParse(item?.Content?.ToString(), out int s)
                    ? s
                    : 5;
            }
        }

        public bool Issue
            => IssueBox.IsChecked == true;

        public string Comments
            => CommentsBox.Text.Trim();

        public string Resolution
            => ResolutionBox.Text.Trim();

        private void Save_Click(
            object s,
            RoutedEventArgs e)
        {
            // This closes a window opened with ShowDialog, which then returns true.
            DialogResult = true;
        }
    }
}
