/*
 * Lets staff book a table for a guest and mark existing reservations as finished or cancelled. The
 * constructor fills the table picker and the reservation grid from the repositories, and each
 * action writes through ReservationRepository and then reloads both lists. After any change, the
 * table picker goes back to its first entry.
 */
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Views
{
    public partial class ReservationsView : UserControl
    {
        public ReservationsView()
        {
            InitializeComponent();
            LoadTables();
            LoadReservations();
            // The date is set after both loads, so it is the only default applied to the form at
            // startup.
            DateBox.SelectedDate = System.DateTime.Today;
        }

        private void LoadTables()
        {
            TableBox.ItemsSource = TableRepository.GetAll(false);
            // Selecting index 0 means a freshly loaded list always has a table chosen, unless the
            // list is empty.
            if (TableBox.Items.Count > 0) TableBox.SelectedIndex = 0;
        }

        private void LoadReservations()
        {
            Grid.ItemsSource = ReservationRepository.GetAll();
        }

        private void AddReservation_Click(object sender, RoutedEventArgs e)
        {
            if (!(TableBox.SelectedItem is RestaurantTable table))
            { MessageBox.Show("Odaberite sto.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var name = GuestNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            { MessageBox.Show("Unesite ime gosta.", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            int.TryParse(GuestCountBox.Text, out int count);
            // If TryParse fails it leaves count at 0, so "abc", "0" and "-3" all fall back to 2
            // guests.
            if (count <= 0) count = 2;

            // The stored time is the ISO-style date, a space, and the trimmed time text exactly as
            // typed.
            var date = DateBox.SelectedDate?.ToString("yyyy-MM-dd") ?? System.DateTime.Today.ToString("yyyy-MM-dd");
            var time = TimeBox.Text.Trim();

            ReservationRepository.Add(new Reservation
            {
                TableId = table.TableId,
                GuestName = name,
                Phone = PhoneBox.Text.Trim(),
                GuestCount = count,
                ReservationTime = $"{date} {time}",
                Note = NoteBox.Text.Trim()
            });

            GuestNameBox.Text = ""; PhoneBox.Text = "";
            GuestCountBox.Text = "2"; NoteBox.Text = "";
            // LoadTables resets the picker to the first table after every booking.
            LoadTables();
            LoadReservations();
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // The Reservation comes from the clicked button's DataContext, which is the grid row
            // it sits in; anything else is ignored.
            if (!(sender is Button b) || !(b.DataContext is Reservation r)) return;
            // The table id is passed along with the reservation id, and the tables are reloaded
            // afterwards so the picker shows any change the repository makes to them.
            ReservationRepository.SetStatus(r.ReservationId, r.TableId, "Zavrsena");
            LoadReservations();
            LoadTables();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.DataContext is Reservation r)) return;
            ReservationRepository.SetStatus(r.ReservationId, r.TableId, "Otkazana");
            LoadReservations();
            LoadTables();
        }
    }
}
