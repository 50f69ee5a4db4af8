/*
 * Checklist dialog for choosing which menu items to print recipes for. Each item is wrapped in an
 * OdabirStavka whose Odabrano raises PropertyChanged, so the select-all and select-none loops
 * update the bound checkboxes. Print collects the checked items into Odabrani and confirms only
 * when at least one is checked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using RestoranPOS.Models;

namespace RestoranPOS.Views
{
    public class OdabirStavka : INotifyPropertyChanged
    {
        public MenuItem Artikal { get; set; } = null!;
        public string Naziv => Artikal.Name;
        private bool _odabrano = true;
        /// <summary>
        /// Raises the change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool Odabrano { get => _odabrano; set { _odabrano = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Odabrano))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public partial class PickRecipesDialog : Window
    {
        private readonly List<OdabirStavka> _stavke;

        public List<MenuItem> Odabrani { get; private set; } = new();

        public PickRecipesDialog(List<MenuItem> gotoviProizvodi)
        {
            InitializeComponent();
            // Items are sorted by name and all start out checked.
            _stavke = gotoviProizvodi.OrderBy(m => m.Name).Select(m => new OdabirStavka { Artikal = m, Odabrano = true }).ToList();
            ItemsList.ItemsSource = _stavke;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in _stavke) s.Odabrano = true;
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in _stavke) s.Odabrano = false;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Odabrani is replaced on every attempt, so after an empty choice is rejected it holds
            // an empty list.
            Odabrani = _stavke.Where(s => s.Odabrano).Select(s => s.Artikal).ToList();
            if (Odabrani.Count == 0)
            {
                MessageBox.Show("Odaberi bar jedan artikal.", "Napomena", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting DialogResult makes ShowDialog return true, which the caller checks before
            // reading Odabrani.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
