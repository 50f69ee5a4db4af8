using System.Collections.Generic;
using RestoranPOS.Models;

namespace RestoranPOS.Services
{
    /// <summary>Uređaj kad je fiskalizacija isključena: vraća prazan odgovor bez greške.</summary>
    public class BezFiskalizacije : IFiskalniUredjaj
    {
        public string Naziv => "NEMA";
        /// <summary>
        /// Every argument is ignored, so even null order or payment still returns an empty string.
        /// </summary>
        public string FiskalizirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate) => "";
        public string StornirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate) => "";
    }
}
