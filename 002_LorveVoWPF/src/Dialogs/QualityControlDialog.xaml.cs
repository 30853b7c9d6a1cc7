/*
 * Modal WPF dialog that collects quality-control checklist answers and notes; callers read the
 * properties after ShowDialog returns, since each property reads its control live.
 */
using System.Windows;
namespace LorveVo.WPF.Dialogs
{
    public partial class QualityControlDialog : Window
    {
        public QualityControlDialog() { InitializeComponent(); }
        // expose fields
        public bool Road     => RoadBox.IsChecked == true;
        public bool Lights   => LightsBox.IsChecked == true;
        public bool Fluids   => FluidsBox.IsChecked == true;
        public bool Leaks    => LeaksBox.IsChecked == true;
        public bool Clean    => CleanBox.IsChecked == true;
        public bool Belongings => BelongingsBox.IsChecked == true;
        /// <summary>
        /// Whitespace-only input yields an empty string.
        /// </summary>
        public string Notes  => NotesBox.Text.Trim();
        public string Corrective => CorrectiveBox.Text.Trim();
        /// <summary>
        /// Setting DialogResult closes the modal dialog, and ShowDialog returns true.
        /// </summary>
        private void Save_Click(object s, RoutedEventArgs e) { DialogResult = true; }
    }
}
