using System;
using System.Collections.Generic;
using System.Linq;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
namespace RestoranPOS.Services.Api;

public static class ApiOrderService
{
    /// <summary>
    /// Prima račun od mobilne aplikacije i odmah ga zaključi:
    ///   - mapira sifre artikala u lokalni MenuItem (po Code, pa po imenu kao fallback),
    ///   - automatski napravi stol "Mobilni-{StolId}" ako ne postoji,
    ///   - otvori narudžbu, doda stavke i naplati je (OrderRepository.PayAndClose),
    ///   - šalje stavke u kuhinju/šank kao i narudžba sa kase.
    /// </summary>
    public static ApiRacunResponse CreateAndPay(ApiRacunRequest req)
    {
        string stolNaziv = string.IsNullOrWhiteSpace(req.StolNaziv) ? $"Mobilni-{req.StolId}" : req.StolNaziv.Trim();

        var postojeci = TableRepository.GetAll(false).FirstOrDefault(t =>
            string.Equals(t.Name, stolNaziv, StringComparison.OrdinalIgnoreCase));

        var menu = MenuItemRepository.GetAll();

        // Prvi prolaz: sve stavke se mapiraju prije bilo kakve promjene u bazi,
        // da nepoznat artikal ne ostavi otvorenu djelimičnu narudžbu.
        var mapirano = new List<(MenuItem mi, int qty, double cijena)>();
        var nepoznato = new List<string>();
        foreach (var s in req.Stavke)
        {
            // Items with an empty Code are skipped, so a missing Sifra cannot match them through
            // null equality.
            var mi = menu.FirstOrDefault(m =>
                         !string.IsNullOrWhiteSpace(m.Code) &&
                         string.Equals(m.Code, s.Sifra, StringComparison.OrdinalIgnoreCase))
                  ?? menu.FirstOrDefault(m => string.Equals(m.Name, s.Naziv, StringComparison.OrdinalIgnoreCase));

            if (mi is null) { nepoznato.Add(string.IsNullOrWhiteSpace(s.Sifra) ? s.Naziv : s.Sifra); continue; }
            // Fractional quantities round away from zero and never drop below 1, so 2.5 becomes 3
            // and 0.4 or a negative value becomes 1.
            int qty = (int)Math.Max(1, Math.Round(s.Kolicina, MidpointRounding.AwayFromZero));
            // Popust stavke i popust računa (u %) umanjuju lokalnu cijenu, kao na računu sa telefona.
            double cijena = Math.Round(mi.SellingPrice * (1 - (double)s.Popust / 100) * (1 - (double)req.PopustProc / 100), 2, MidpointRounding.AwayFromZero);
            // The two discounts multiply rather than add: 10.00 with a 10% item discount and a 5%
            // bill discount gives 10 × 0.9 × 0.95 = 8.55, not 8.50.
            mapirano.Add((mi, qty, cijena));
        }

        if (nepoznato.Count > 0)
            return new ApiRacunResponse { Uspjeh = false, Poruka = "Artikal(i) nisu nađeni u RestoranPOS šifarniku (provjeri sinhronizaciju): " + string.Join(", ", nepoznato) };

        // A new table always gets capacity 4.
        int stolDbId = postojeci?.TableId ?? TableRepository.Add(new RestaurantTable { Name = stolNaziv, Capacity = 4 });
        int orderId = OrderRepository.OpenOrder(stolDbId, null);
        var orderItems = new List<OrderItem>();
        foreach (var (mi, qty, cijena) in mapirano)
        {
            OrderRepository.AddItem(orderId, mi.MenuItemId, qty, cijena);
            orderItems.Add(new OrderItem
            {
                MenuItemId = mi.MenuItemId, MenuItemName = mi.Name,
                Quantity = qty, UnitPrice = cijena
            });
        }

        // Stavke idu u kuhinju/šank (kao da je konobar poslao narudžbu)
        var greskeKuhinje = KitchenPrintService.SendToKitchen(stolNaziv, "Mobilna narudžba", orderItems, false);

        // Any other value, including null, is charged as cash.
        string nacin = req.Nacin switch { "Kartica" => "Kartica", "Virman" => "Virman", _ => "Gotovina" };
        (bool ok, string? fiskalniBroj, string? fiskalnaGreska) = OrderRepository.PayAndClose(orderId, nacin);

        // Success stays true even if fiscalization fails, because the order is already paid and
        // closed. Kitchen errors are only reported when a printer is configured.
        return new ApiRacunResponse
        {
            Uspjeh = true,
            Poruka = (ok ? "Račun primljen i naplaćen." : "Račun primljen i naplaćen, ali fiskalizacija nije uspjela: " + fiskalnaGreska)
                + (greskeKuhinje.Count > 0 && KitchenPrintService.StampacPodesen ? " Kuhinja/šank: " + string.Join("; ", greskeKuhinje) : ""),
            OrderId = orderId,
            FiskalniBroj = fiskalniBroj
        };
    }
}
