/*
 * Manages suppliers in a window that pairs a grid with one form used for both adding and editing.
 * _editing selects the mode: Edit_Click fills the form from a grid row, and Save_Click either adds
 * a new supplier or writes the form back into that row object and updates it. After every save or
 * successful delete the form returns to add mode and the grid is reloaded. A delete blocked by
 * linked receipts is reported with its own message instead of a generic error.
 */
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class SupplierDialog : Window
    {
        /// <summary>
        /// When null the form adds a new supplier; otherwise it holds the very object shown in the
        /// grid row being edited.
        /// </summary>
        private Supplier? _editing;

        /// <summary>ID zadnje dodane firme.</summary>
        public int? LastAddedSupplierId { get; private set; }

        public SupplierDialog()
        {
            InitializeComponent();
            Load();
        }

        /// <summary>
        /// Replaces the grid's ItemsSource with a fresh list from the repository.
        /// </summary>
        private void Load() => Grid.ItemsSource = SupplierRepository.GetAll();

        private void ResetForm()
        {
            _editing = null;
            FormTitle.Text = "Nova firma";
            SaveButton.Content = "➕ Dodaj";
            NameBox.Text = ""; ContactBox.Text = ""; AddressBox.Text = ""; CityBox.Text = "";
            JibBox.Text = ""; PdvBox.Text = ""; PhoneBox.Text = ""; EmailBox.Text = "";
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // The Supplier comes from the clicked button's DataContext, which is the grid row it
            // sits in.
            if (!(sender is Button b) || !(b.DataContext is Supplier s)) return;
            _editing = s;
            FormTitle.Text = "Uredi: " + s.Name;
            SaveButton.Content = "💾 Sačuvaj izmjenu";
            NameBox.Text = s.Name;
            // Null fields become empty strings so the text boxes never receive null.
            ContactBox.Text = s.Contact ?? ""; AddressBox.Text = s.Address ?? "";
            CityBox.Text = s.City ?? ""; JibBox.Text = s.Jib ?? "";
            PdvBox.Text = s.PdvNumber ?? ""; PhoneBox.Text = s.Phone ?? "";
            EmailBox.Text = s.Email ?? "";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            { MessageBox.Show("Unesite naziv firme.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            if (_editing == null)
            {
                // Only adds set this property, and each later add in the same dialog overwrites
                // it, so it holds the most recent id; it stays null if nothing was added.
                LastAddedSupplierId = SupplierRepository.Add(new Supplier
                {
                    Name = name, Contact = ContactBox.Text.Trim(), Address = AddressBox.Text.Trim(),
                    City = CityBox.Text.Trim(), Jib = JibBox.Text.Trim(), PdvNumber = PdvBox.Text.Trim(),
                    Phone = PhoneBox.Text.Trim(), Email = EmailBox.Text.Trim()
                });
            }
            else
            {
                // The values are written onto the grid's own instance before Update saves it.
                _editing.Name = name; _editing.Contact = ContactBox.Text.Trim(); _editing.Address = AddressBox.Text.Trim();
                _editing.City = CityBox.Text.Trim(); _editing.Jib = JibBox.Text.Trim(); _editing.PdvNumber = PdvBox.Text.Trim();
                _editing.Phone = PhoneBox.Text.Trim(); _editing.Email = EmailBox.Text.Trim();
                SupplierRepository.Update(_editing);
            }
            // Resetting before reloading returns the form to add mode, so the next save creates a
            // new supplier.
            ResetForm();
            Load();
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e) => ResetForm();

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.DataContext is Supplier s)) return;
            var confirm = MessageBox.Show($"Obrisati '{s.Name}'?\n\nNapomena: ako ima unesene prijemnice, brisanje neće biti moguće.",
                "Potvrda", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                SupplierRepository.Delete(s.SupplierId);
                // Any edit in progress is discarded even if a different row was deleted.
                ResetForm();
                Load();
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT: vezane prijemnice
            {
                MessageBox.Show("Firma se ne može obrisati jer je vezana za postojeće prijemnice.", "Nije moguće",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure leaves the form and the grid as they were.
                MessageBox.Show("Greška pri brisanju: " + ex.Message, "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closing always reports true, so a caller cannot tell from DialogResult whether anything
        /// changed; LastAddedSupplierId shows only whether a supplier was added.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    }
}
