using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

/// <summary>
/// Zajednički upis artikla robe koji je stigao sa ERP-a (preko SQL ili API sinhronizacije).
/// Dedup po šifri + napravi/ažuriraj zapis u Ingredients + izloži u Menu-ju (tabu Šank).
/// </summary>
public static class ErpArticleImport
{
    /// <summary>Upiše ili ažurira artikal robe sa ERP-a; vraća true ako je artikal obrađen.</summary>
    public static bool UpsertTradeGood(string code, string name, double mpPrice, string? barcode,
                                       string? unit, double? vatRate, double? stock, string? kategorijaNaziv = null)
    {
        // Without a code, a name or a positive price nothing is written, and false is returned.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name) || mpPrice <= 0) return false;

        var ingredients = IngredientRepository.GetAll(null, null);
        // Codes are compared trimmed and case-insensitively. With duplicates, the first match is
        // used.
        var ing = ingredients.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.Code)
            && i.Code!.Trim().Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

        // When no rate is given, 17 is used, but no VatRateId is looked up. An existing id is then
        // kept.
        double pdv = vatRate ?? 17;
        // Stopa PDV koja postoji u VatRates tabeli, da se veza ne izgubi
        int? pdvId = vatRate.HasValue ? VatRateRepository.FindByPercent(pdv)?.VatRateId : null;

        if (ing == null)
        {
            ing = new Ingredient
            {
                Code = code.Trim(),
                Name = name.Trim(),
                Unit = string.IsNullOrWhiteSpace(unit) ? "kom" : unit.Trim(),
                Barcode = barcode?.Trim(),
                ArticleType = "Trgovacka roba",
                Department = "Šank",
                VatRate = pdv,
                VatRateId = pdvId,
                MpPrice = mpPrice,
                AvgPurchasePrice = mpPrice / (1d + pdv / 100d),
            };
            // The new id is needed for the stock change and the menu item below.
            ing.IngredientId = IngredientRepository.Add(ing);
        }
        else
        {
            ing.Name = name.Trim();
            ing.MpPrice = mpPrice;
            ing.VatRate = pdv;
            if (pdvId.HasValue) ing.VatRateId = pdvId;
            // An empty barcode or unit never clears a stored one.
            if (!string.IsNullOrWhiteSpace(barcode)) ing.Barcode = barcode.Trim();
            if (!string.IsNullOrWhiteSpace(unit)) ing.Unit = unit.Trim();
            IngredientRepository.Update(ing);
        }
        if (stock.HasValue) IngredientRepository.AdjustStock(ing.IngredientId, stock.Value, "Sinhronizacija sa ERP-om");

        // Za prodaju mora biti u MenuItems — tab Šank
        var menu = MenuItemRepository.GetAll().FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Code)
            && m.Code!.Trim().Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

        // Kategorija iz ERP-a
        int? kategorijaId = null;
        // The category is found or created even when an existing menu item will not take it.
        if (!string.IsNullOrWhiteSpace(kategorijaNaziv))
            kategorijaId = NadjiIliNapraviKategoriju(kategorijaNaziv.Trim());

        if (menu == null)
        {
            MenuItemRepository.AddTradeGood(ing.IngredientId, kategorijaId);
        }
        else
        {
            menu.SellingPrice = mpPrice;
            menu.Name = name.Trim();
            // grupu prepisuj samo ako je uključen postavkama ("sync_menja_grupe")
            if (SettingsRepository.Get("sync_menja_grupe", "0") == "1" && kategorijaId != null)
                menu.CategoryId = kategorijaId;
            MenuItemRepository.Update(menu);
        }
        return true;
    }

    /// <summary>Nađi kategoriju postojećih po nazivu, ili napravi novu ako ne postoji.</summary>
    private static int? NadjiIliNapraviKategoriju(string naziv)
    {
        var postojeca = CategoryRepository.GetAll().FirstOrDefault(k =>
            k.Name.Trim().Equals(naziv, StringComparison.OrdinalIgnoreCase));
        if (postojeca != null) return postojeca.CategoryId;
        return CategoryRepository.Add(naziv);
    }
}
