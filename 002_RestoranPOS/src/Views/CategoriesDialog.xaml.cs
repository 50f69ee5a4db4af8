/*
 * A WPF window for maintaining categories. A grid lists every category from CategoryRepository,
 * and selecting a row loads it into the edit form. Saving adds a new category when _editing is
 * null and otherwise updates the selected one. After an add, update or delete, the grid is
 * reloaded and the row is found again by its id. The image chosen for the form is held only as the
 * file name returned by ImageService and is written to the category on save.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Views
{
    public partial class CategoriesDialog : Window
    {
        /// <summary>
        /// Hex strings shown as swatches in PalettePanel. Each must be parseable by ColorConverter
        /// for the preview to show it.
        /// </summary>
        private static readonly List<string> Palette = new()
        {
            "#DC2626","#EA580C","#D97706","#CA8A04","#65A30D","#16A34A","#059669","#0891B2",
            "#0EA5E9","#2563EB","#4F46E5","#7C3AED","#9333EA","#C026D3","#DB2777","#E11D48",
            "#78716C","#1F2937"
        };

        /// <summary>
        /// The category loaded into the form, or null when the form is for a new one. Save_Click
        /// and Delete_Click branch on it.
        /// </summary>
        private Category? _editing;
        /// <summary>
        /// Kept apart from _editing.ImagePath, so picking or removing an image changes nothing
        /// stored until Save_Click.
        /// </summary>
        private string? _imageFileName;

        public CategoriesDialog()
        {
            InitializeComponent();
            PalettePanel.ItemsSource = Palette;
            Load();
            NewCategory();
        }

        private void Load()
        {
            // The id is captured before rebinding because the reloaded list holds new objects.
            // Rebinding clears the selection, and SelectionChanged ignores a null selection, so
            // _editing keeps the old object until SelectById selects the fresh one.
            int? selId = _editing?.CategoryId;
            Grid.ItemsSource = CategoryRepository.GetAll();
            if (selId != null)
            {
                SelectById(selId.Value);
            }
        }

        private void SelectById(int id)
        {
            // This is a linear scan by id. If no row matches, the selection is left unchanged.
            foreach (var item in Grid.Items)
            {
                if (item is Category c && c.CategoryId == id)
                {
                    Grid.SelectedItem = c;
                    return;
                }
            }
        }

        /// <summary>Forma za novu, praznu grupu.</summary>
        private void NewCategory()
        {
            _editing = null;
            _imageFileName = null;
            EditTitle.Text = "Nova grupa";
            SaveButton.Content = "💾 Dodaj grupu";
            NameBox.Text = "";
            SortBox.Text = "0";
            ColorBox.Text = "#2563EB";
            PreviewImage.Source = null;
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection, as New_Click and Load do, also fires this handler. Returning
            // here leaves the form and _editing untouched.
            if (Grid.SelectedItem is not Category c)
            {
                return;
            }
            _editing = c;
            _imageFileName = c.ImagePath;
            EditTitle.Text = "Uredi: " + c.Name;
            SaveButton.Content = "💾 Sačuvaj izmjene";
            NameBox.Text = c.Name;
            SortBox.Text = c.SortOrder.ToString();
            ColorBox.Text = c.DisplayColor;
            PreviewImage.Source = ImageService.Load(c.ImagePath);
        }

        private void Color_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string hex)
            {
                ColorBox.Text = hex;
            }
        }

        private void ColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Text that ColorConverter rejects, such as an empty string or "#12", throws, and
                // the preview falls back to transparent.
                var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorBox.Text.Trim());
                ColorPreview.Background = new SolidColorBrush(color);
            }
            catch
            {
                ColorPreview.Background = Brushes.Transparent;
            }
        }

        private void PickImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Odaberi sliku grupe",
                Filter = "Slike (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Svi fajlovi (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // A null result means the import failed, and the previously chosen image stays in
            // place.
            var fileName = ImageService.ImportImage(dlg.FileName);
            if (fileName == null)
            {
                MessageBox.Show("Sliku nije bilo moguće učitati.", "Greška", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            _imageFileName = fileName;
            PreviewImage.Source = ImageService.Load(fileName);
        }

        private void RemoveImage_Click(object sender, RoutedEventArgs e)
        {
            _imageFileName = null;
            PreviewImage.Source = null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameBox.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Unesite naziv grupe.", "Greška", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // If parsing fails, sort stays 0, so "abc" saves as 0. NumberStyles.Any allows
            // thousands separators, so "1,000" becomes 1000.
            int.TryParse(SortBox.Text.Trim(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var sort);
            // The colour is saved exactly as typed, even when the preview could not parse it.
            var color = ColorBox.Text.Trim();

            if (_editing == null)
            {
                // Add returns the new id. Selecting it after the reload switches the form into
                // edit mode through Grid_SelectionChanged.
                var newId = CategoryRepository.Add(new Category
                {
                    Name = name,
                    Color = color,
                    ImagePath = _imageFileName,
                    SortOrder = sort
                });
                Load();
                SelectById(newId);
            }
            else
            {
                // The selected object is changed in place and then persisted. Load afterwards
                // reselects it by id.
                _editing.Name = name;
                _editing.Color = color;
                _editing.ImagePath = _imageFileName;
                _editing.SortOrder = sort;
                CategoryRepository.Update(_editing);
                Load();
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // The selection is cleared first so that the form reset below is not overwritten by a
            // later SelectionChanged.
            Grid.SelectedItem = null;
            NewCategory();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null)
            {
                MessageBox.Show("Odaberite grupu iz liste.", "Napomena", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show($"Obrisati grupu '{_editing.Name}'?\n\nArtikli iz te grupe ostaju, samo im se skida grupa.",
                "Potvrda", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            CategoryRepository.Delete(_editing.CategoryId);
            // _editing is cleared before Load so that it does not try to reselect the deleted id.
            _editing = null;
            Load();
            NewCategory();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
