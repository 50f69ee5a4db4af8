/*
 * Covers stock articles, write-offs, inventory, article cards, department books, purchase
 * calculations, TKM entries, VAT rates and menu items through their repositories. Purchases are
 * built with TestBaza.Kalkulacija at 17% VAT, so the retail prices asserted here follow cost × (1
 * + RUC/100) × 1.17. Kretanja lists every movement of an article from an early fixed date up to
 * today, which lets the tests check the reference type and quantity each operation booked. Several
 * tests book on both Jucer and Danas so that opening balances and period filters can be checked.
 */
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Tests;

// Artikli i zalihe, inventura, kartica artikla, knjige, kalkulacije, TKM i meni — kroz repozitorije koje
// zovu IngredientsView, InventoryDialog, ArticleCardDialog, BooksView, PurchasesView, TkmView i MenuItemsView.
public class MagacinTests : TestBaza
{
    /// <summary>
    /// Uses the same yyyy-MM-dd format as Danas.
    /// </summary>
    private static string Jucer => DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

    /// <summary>
    /// The start date lies before any test data, so the card holds every movement.
    /// </summary>
    private static List<StockMovement> Kretanja(int ingredientId)
        => IngredientRepository.GetArticleCard(ingredientId, "2000-01-01", Danas).Promene;

    [Fact]
    public void Artikal_se_dodaje_i_mijenja_a_popis_otpis_i_visak_knjize_kretanje()
    {
        int id = IngredientRepository.Add(new Ingredient { Name = "Brašno", Unit = "kg", Code = "M100", ArticleType = "Materijal" });
        var brasno = IngredientRepository.GetById(id)!;
        brasno.MinStock = 5;
        IngredientRepository.Update(brasno);
        Assert.Equal(5, IngredientRepository.GetById(id)!.MinStock);

        IngredientRepository.AdjustStock(id, 10, "popis");
        IngredientRepository.WriteOff(id, 3, "kvar");
        IngredientRepository.AddSurplus(id, 1, "pronađeno");

        // 10 in, 3 out and 1 in give a stock of 8.
        Assert.Equal(8, IngredientRepository.GetById(id)!.CurrentStock, 6);
        Assert.Equal(new[] { ("Popis", "Ulaz", 10.0), ("Otpis", "Izlaz", 3.0), ("Visak", "Ulaz", 1.0) },
            Kretanja(id).Select(m => (m.RefType!, m.MovementType, m.Quantity)));
    }

    [Fact]
    public void Otpis_nikad_vise_od_zalihe_a_bez_zalihe_nista()
    {
        int id = Artikal("M003").IngredientId;
        IngredientRepository.AdjustStock(id, 2, "popis");
        // A write-off of 5 against a stock of 2 books only 2, which leaves 0.
        IngredientRepository.WriteOff(id, 5, "kvar");
        Assert.Equal(0, IngredientRepository.GetById(id)!.CurrentStock, 6);

        IngredientRepository.AdjustStock(id, -4, "minus");
        // With the stock already negative, the write-off books nothing. Stock stays at −4, and
        // only the first Otpis movement exists.
        IngredientRepository.WriteOff(id, 1, "kvar");
        Assert.Equal(-4, IngredientRepository.GetById(id)!.CurrentStock, 6);
        Assert.Single(Kretanja(id), m => m.RefType == "Otpis");
    }

    [Fact]
    public void Inventura_knjizi_samo_razlike_i_ostaje_u_pregledu()
    {
        int sir = Artikal("M007").IngredientId, luk = Artikal("M003").IngredientId;
        IngredientRepository.AdjustStock(sir, 10, "popis");
        IngredientRepository.AdjustStock(luk, 5, "popis");
        var redovi = InventoryRepository.LoadLines("Kuhinja", "Materijal");
        // Only the cheese gets a different count, 8 against 10. The onion line is left as loaded,
        // so the only posting is a 2-unit outflow for the cheese.
        redovi.Single(l => l.IngredientId == sir).CountedQty = 8;

        int id = InventoryRepository.Commit("Kuhinja", "Materijal", "mjesečna", redovi);

        Assert.Equal(8, IngredientRepository.GetById(sir)!.CurrentStock, 6);
        Assert.Equal(5, IngredientRepository.GetById(luk)!.CurrentStock, 6);
        var red = Assert.Single(InventoryRepository.GetLines(id));
        Assert.Equal((sir, "Izlaz", 2.0), (red.IngredientId, red.MovementType, red.Quantity));
        // Inventory document numbers start at "1", and the next number offered is "2".
        Assert.Equal(("1", "mjesečna"), InventoryRepository.GetAll().Select(d => (d.DocNumber!, d.Note!)).Single());
        Assert.Equal("2", InventoryRepository.GetNextDocNumber());
    }

    [Fact]
    public void Kartica_artikla_i_knjiga_sanka_za_period_sa_nabavkom_i_prodajom()
    {
        Kalkulacija(Jucer, ("TR001", 24, 1.0, 50));
        Kalkulacija(Danas, ("TR001", 6, 1.0, 50));
        int orderId = Narudzba("Sto 1", ("TR001", 2));
        OrderRepository.PayAndClose(orderId, "Gotovina");
        int coca = Artikal("TR001").IngredientId;

        // Today's opening stock is yesterday's 24. Today's purchase of 6 and sale of 2 bring the
        // running balance to 30 and then 28.
        var (pocetno, promjene) = IngredientRepository.GetArticleCard(coca, Danas, Danas);
        Assert.Equal(24, pocetno, 6);
        Assert.Equal(new[] { (6.0, 30.0), (-2.0, 28.0) }, promjene.Select(m => (m.SignedQuantity, m.RunningBalance)));

        var knjiga = ReportRepository.GetDepartmentBook("Šank", Danas, Danas).Single(l => l.IngredientName == "Coca-Cola 0.25l");
        Assert.Equal((24.0, 6.0, 2.0, 28.0, 1.0), (knjiga.OpeningStock, knjiga.StockIn, knjiga.StockOut, knjiga.ClosingStock, knjiga.UnitPrice));
        // Coca-Cola belongs only to Šank, so the kitchen book leaves it out.
        Assert.DoesNotContain(ReportRepository.GetDepartmentBook("Kuhinja", Danas, Danas), l => l.IngredientName == "Coca-Cola 0.25l");
        Assert.Equal(2, ReportRepository.GetSalesByDepartment("Šank", Danas, Danas).Single().QuantitySold);
        // Two purchases and one sale over the two days give three movements.
        Assert.Equal(3, IngredientRepository.GetMovements(Jucer, Danas, "Šank").Count);
    }

    [Fact]
    public void Kalkulacija_povecava_zalihu_racuna_prosjecnu_cijenu_i_tkm_a_storno_vraca_sve()
    {
        int pivo = Artikal("TR002").IngredientId;
        Kalkulacija(Jucer, ("TR002", 10, 1.0, 0));
        int druga = Kalkulacija(Danas, ("TR002", 30, 2.0, 50));

        var a = IngredientRepository.GetById(pivo)!;
        // The average is weighted: (10 × 1.0 + 30 × 2.0) / 40 = 1.75.
        Assert.Equal((40.0, 1.75), (a.CurrentStock, a.AvgPurchasePrice));
        // The MP price follows the latest purchase: 2.0 × 1.5 for 50% RUC × 1.17 for VAT = 3.51.
        Assert.Equal(2.0 * 1.5 * 1.17, a.MpPrice, 6);
        Assert.Equal(2.0, PurchaseRepository.GetLastPriceInfo(pivo).UnitPrice);
        // The TKM debit is each purchase at retail value: 10 × 1.17 plus 30 × 3.51.
        Assert.Equal(10 * 1.17 + 30 * 2.0 * 1.5 * 1.17, TkmRepository.GetEntries(Jucer, Danas).Sum(t => t.DebitMp), 6);
        Assert.Equal(2, Kretanja(pivo).Count(m => m.RefType == "Purchase"));

        PurchaseRepository.SetPlaceno(druga, true);
        Assert.True(PurchaseRepository.GetById(druga)!.Placeno);

        PurchaseRepository.DeletePurchase(druga);
        a = IngredientRepository.GetById(pivo)!;
        // Deleting the second calculation reverses its stock, average price, MP price and TKM
        // entry, back to the values from the first purchase alone.
        Assert.Equal((10.0, 1.0, 1.17), (a.CurrentStock, a.AvgPurchasePrice, Math.Round(a.MpPrice, 6)));
        Assert.Equal(10 * 1.17, TkmRepository.GetEntries(Jucer, Danas).Sum(t => t.DebitMp), 6);

        // Ulaz na zalihu u minusu: prosječna cijena je cijena nove nabavke.
        IngredientRepository.AdjustStock(pivo, -5, "minus");
        Kalkulacija(Danas, ("TR002", 10, 3.0, 0));
        a = IngredientRepository.GetById(pivo)!;
        // Starting from −5, adding 10 gives 5. The average becomes the new price 3.0 rather than a
        // weighted mix with the negative quantity.
        Assert.Equal((5.0, 3.0), (a.CurrentStock, a.AvgPurchasePrice));
    }

    [Fact]
    public void Ispravka_placene_kalkulacije_zadrzava_placanje()
    {
        int id = Kalkulacija(Jucer, ("M001", 5, 20, 0));
        PurchaseRepository.SetPlaceno(id, true);
        var ispravka = PurchaseRepository.GetById(id)!;
        ispravka.Items[0].Quantity = 6;

        // UpdatePurchase returns a new id, and the corrected calculation takes the place of the
        // old one.
        int novi = PurchaseRepository.UpdatePurchase(id, ispravka);

        var p = PurchaseRepository.GetById(novi)!;
        // Paid status survives the correction, the payment date is today, and the total is 6 × 20
        // = 120.
        Assert.Equal((true, Danas, 120.0), (p.Placeno, p.DatumPlacanja, p.TotalAmount));
        Assert.Equal(6, Artikal("M001").CurrentStock, 6);

        // Rok plaćanja se snima i ostaje kroz ispravku (forma ga ne nosi).
        p.RokPlacanja = "2027-01-15";
        novi = PurchaseRepository.UpdatePurchase(novi, p);
        var bezRoka = PurchaseRepository.GetById(novi)!;
        bezRoka.RokPlacanja = null;
        novi = PurchaseRepository.UpdatePurchase(novi, bezRoka);
        // Passing a null RokPlacanja in an update keeps the due date already stored.
        Assert.Equal("2027-01-15", PurchaseRepository.GetById(novi)!.RokPlacanja);

        // Ispravka koja ne može da se snimi vraća staru kalkulaciju sa zalihom.
        var losa = PurchaseRepository.GetById(novi)!;
        losa.Items[0].IngredientId = 99999;
        // An unknown ingredient id makes the save throw. The earlier calculation, its number and
        // the stock all remain as they were.
        Assert.ThrowsAny<Exception>(() => PurchaseRepository.UpdatePurchase(novi, losa));
        var stara = PurchaseRepository.GetAll().Single();
        // The calculation number stays "1" through every correction.
        Assert.Equal(("1", 120.0, "2027-01-15"), (stara.CalcNumber, stara.TotalAmount, stara.RokPlacanja));
        Assert.Equal(6, Artikal("M001").CurrentStock, 6);

        // Broj nove kalkulacije ne ponavlja postojeći ni kad je neka obrisana.
        Kalkulacija(Danas, ("M002", 1, 1, 0));
        PurchaseRepository.DeletePurchase(stara.PurchaseId);
        // Numbers "1" and "2" have been issued, and deleting "1" still leaves the next number at
        // "3".
        Assert.Equal("3", PurchaseRepository.GetNextCalcNumber());
    }

    [Fact]
    public void Tkm_period_sa_tekucim_saldom_i_rucni_unos()
    {
        Kalkulacija(Jucer, ("TR003", 10, 1.0, 0));
        TkmRepository.Add(new TkmEntry { EntryDate = Danas, DocType = "Nivelacija", DebitMp = 5, CreditMp = 0, RefType = "Manual" });
        TkmRepository.Add(new TkmEntry { EntryDate = Danas, DocType = "Prodaja", CreditMp = 3 });

        // Yesterday's purchase at retail value, 10 × 1.0 × 1.17, is today's opening balance.
        Assert.Equal(11.7, TkmRepository.GetOpeningBalance(Danas), 6);
        // The running balance goes 11.7 + 5 debit = 16.7, then − 3 credit = 13.7.
        Assert.Equal(new[] { 16.7, 13.7 }, TkmRepository.GetEntries(Danas, Danas).Select(t => Math.Round(t.Balance, 6)));
    }

    [Fact]
    public void Pdv_stope_dodavanje_izmjena_i_deaktivacija()
    {
        int id = VatRateRepository.Add(new VatRate { Name = "Snižena", Percent = 10, SortOrder = 3 });
        var stopa = VatRateRepository.GetById(id)!;
        stopa.Percent = 7;
        VatRateRepository.Update(stopa);
        VatRateRepository.Deactivate(id);

        // Deactivation keeps the rate, with IsActive false, and only hides it from the active
        // list.
        Assert.Equal((7.0, false), (VatRateRepository.GetById(id)!.Percent, VatRateRepository.GetById(id)!.IsActive));
        Assert.DoesNotContain(VatRateRepository.GetAll(activeOnly: true), v => v.VatRateId == id);
    }

    [Fact]
    public void Meni_kategorija_normativ_i_trgovacka_roba_iz_magacina()
    {
        int kat = CategoryRepository.Add("Roštilj");
        int cevapi = MenuItemRepository.Add(new MenuItem { Name = "Ćevapi", CategoryId = kat, SellingPrice = 8, Code = "GP010" });
        Kalkulacija(Danas, ("M001", 10, 20, 0), ("M003", 10, 2, 0));
        RecipeRepository.AddOrUpdate(cevapi, Artikal("M001").IngredientId, 0.25);
        RecipeRepository.AddOrUpdate(cevapi, Artikal("M003").IngredientId, 0.05);

        Assert.Equal("Roštilj", Jelo("GP010").CategoryName);
        // The cost comes from the recipe at purchase prices: 0.25 × 20 + 0.05 × 2 = 5.1.
        Assert.Equal(0.25 * 20 + 0.05 * 2, Jelo("GP010").CostPrice, 6);

        int voda = Artikal("TR003").IngredientId;
        Kalkulacija(Danas, ("TR003", 12, 1.0, 100));
        int meniId = MenuItemRepository.AddTradeGood(voda, kat);
        // A trade good's menu price is its MP price: 1.0 × 2 for 100% RUC × 1.17 = 2.34.
        Assert.Equal(2.34, MenuItemRepository.GetAll().Single(m => m.MenuItemId == meniId).SellingPrice, 6);
        int orderId = OrderRepository.OpenOrder(Sto("Sto 5").TableId, null);
        OrderRepository.AddItem(orderId, meniId, 3, 2.34);
        OrderRepository.PayAndClose(orderId, "Gotovina");
        // Selling 3 of the 12 bought leaves 9. The trade good's stock is reduced directly, with no
        // recipe involved.
        Assert.Equal(9, IngredientRepository.GetById(voda)!.CurrentStock, 6);
    }
}
