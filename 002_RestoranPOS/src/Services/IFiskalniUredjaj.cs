using System.Collections.Generic;
using RestoranPOS.Models;

namespace RestoranPOS.Services;

/// <summary>
/// Interfejs za sve vrste fiskalnih uređaja.
/// </summary>
public interface IFiskalniUredjaj
{
    /// <summary>
    /// Both operations below return null on failure, otherwise a fiscal number or QR link.
    /// </summary>
    string Naziv { get; }

    /// <summary>Vrati fiskalni broj / QR link / null ako ne uspije.</summary>
    string? FiskalizirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate);

    /// <summary>Storno fiskalnog računa.</summary>
    string? StornirajRacun(Order order, Payment payment, List<OrderItem> stavke, double vatRate);
}
