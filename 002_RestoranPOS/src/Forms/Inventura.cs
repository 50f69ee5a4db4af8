using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RestoranPOS.Data;
using RestoranPOS.Models;
using NumberStyles = System.Globalization.NumberStyles;

namespace RestoranPOS.Models
{
    /// <summary>Jedan red inventure.</summary>
    public class InventoryLine : INotifyPropertyChanged
    {
        public int    IngredientId { get; set; }
        public string Name         { get; set; } = "";
        public string Unit         { get; set; } = "";
        public double UnitPrice    { get; set; }
        public double ExpectedQty  { get; set; }

        private double _countedQty;
        public double CountedQty
        {
            get => _countedQty;
            set
            {
                _countedQty = value;
                Raise(nameof(CountedQty));
                Raise(nameof(Difference));
                Raise(nameof(DifferenceValue));
                Raise(nameof(DifferenceLabel));
            }
        }

        public double Difference      => Math.Round(CountedQty - ExpectedQty, 4);
        public double DifferenceValue => Difference * UnitPrice;

        public string DifferenceLabel
        {
            get
            {
                var d = Difference;
                if (d > 0) return $"+{d:0.###} (višak)";
                if (d < 0) return $"{d:0.###} (manjak)";
                return "—";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
