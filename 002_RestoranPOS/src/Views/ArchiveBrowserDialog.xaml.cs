/*
 * Lists archives returned by YearEndService and switches Database to the selected one before
 * closing. OpenedArchive tells the caller whether a switch happened.
 */
using System.Windows;
using RestoranPOS.Data;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    public partial class ArchiveBrowserDialog : Window
    {
        public bool OpenedArchive { get; private set; }

        public ArchiveBrowserDialog()
        {
            InitializeComponent();
            // The list is loaded once, when the dialog is constructed.
            Grid.ItemsSource = YearEndService.GetArchives();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is ArchiveInfo a)
            {
                // The switch happens inside the dialog, so when ShowDialog returns, the database
                // is already in archive mode.
                Database.SwitchToArchive(a.FilePath, a.Label);
                OpenedArchive = true;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Odaberite arhivu iz liste.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Closing here leaves DialogResult unset and OpenedArchive false.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
