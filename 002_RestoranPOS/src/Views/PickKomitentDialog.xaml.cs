/*
 * Modal picker that assigns a supplier record as the komitent of an existing order, or clears it,
 * writing directly through OrderRepository. Changed tells the caller whether a write happened, and
 * Cancel closes without one.
 */
using System.Linq;
using System.Windows;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    /// <summary>Odabir komitenta za postojeću narudžbu (ili Ukloni komitenta).</summary>
    public partial class PickKomitentDialog : Window
    {
        private readonly int _orderId;
        public bool Changed { get; private set; }

        public PickKomitentDialog(int orderId, int? trenutniKomitentId)
        {
            InitializeComponent();
            _orderId = orderId;

            var lista = SupplierRepository.GetAll();
            KomitentBox.ItemsSource = lista;
            // The given komitent is preselected, and nothing is selected if its id is not in the
            // list. Without a current komitent, the first entry is preselected when the list is
            // non-empty.
            if (trenutniKomitentId != null)
                KomitentBox.SelectedItem = lista.FirstOrDefault(k => k.SupplierId == trenutniKomitentId.Value);
            else if (lista.Count > 0) KomitentBox.SelectedIndex = 0;
        }

        private void Assign_Click(object sender, RoutedEventArgs e)
        {
            if (KomitentBox.SelectedItem is not Models.Supplier k)
            {
                MessageBox.Show("Odaberite komitenta (ili dodajte prvo jednog u meniju Dobavljači/Komitenti).", "Napomena",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OrderRepository.SetKomitent(_orderId, k.SupplierId);
            // The dialog closes without setting DialogResult, so callers check Changed rather than
            // the result of ShowDialog.
            Changed = true;
            Close();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Passing null clears the assignment and needs no selection.
            OrderRepository.SetKomitent(_orderId, null);
            Changed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
