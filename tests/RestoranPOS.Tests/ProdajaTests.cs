/*
 * Checks login, table sales, takeaway and delivery, storno and reports through the repositories
 * the sales screens call. Orders are built with TestBaza.Narudzba at each menu item's selling
 * price and closed with PayAndClose. The tests then assert on the payment, table status, stock and
 * TKM entries that closing produced. The worked totals rest on the seeded prices GP002 3.5, TR001
 * 2.5, GP004 1.5, TR002 3.0 and GP001 18.
 */
using RestoranPOS.Data;
using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Tests;

// Prijava, prodaja za stolom, ponesi/dostava, storno i izvještaji — kroz repozitorije koje zovu
// LoginWindow, PosWindow, TakeawayWindow i ReportsView.
public class ProdajaTests : TestBaza
{
    [Fact]
    public void Prijava_lozinkom_i_kodom_a_pogresna_lozinka_ne_prolazi()
    {
        var konobar = UserRepository.GetAll().First(u => u.Username == "konobar1");
        konobar.LoginCode = "4711";
        UserRepository.Update(konobar);

        Assert.Equal("Admin", UserRepository.Login("admin", "admin123")?.Role);
        Assert.Equal("konobar1", UserRepository.LoginByCode("4711")?.Username);
        Assert.Null(UserRepository.Login("admin", "pogresna"));
        // An empty code never logs anyone in.
        Assert.Null(UserRepository.LoginByCode(""));

        // Lozinke se ne čuvaju kao čist tekst; izmjena bez nove lozinke je ne mijenja,
        // a lozinka iz starije baze prelazi u hash pri pokretanju.
        Assert.DoesNotContain(UserRepository.GetAll(), u => u.Password is "admin123" or "1234");
        Assert.NotNull(UserRepository.Login("konobar1", "1234"));
        // Writes a plain-text password straight into the table, as an older database would have
        // it.
        using (var conn = Database.GetConnection())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE Users SET Password = 'stara' WHERE Username = 'konobar1'";
            cmd.ExecuteNonQuery();
        }
        // Initialize replaces the plain-text password it finds, and logging in with that old
        // password still succeeds afterwards.
        Database.Initialize();
        Assert.NotEqual("stara", UserRepository.GetAll().First(u => u.Username == "konobar1").Password);
        Assert.NotNull(UserRepository.Login("konobar1", "stara"));
    }

    [Fact]
    public void Naplata_stola_pravi_uplatu_oslobadja_sto_i_skida_zalihu_po_normativu()
    {
        var krompir = Artikal("M002");
        // The recipe uses 0.3 of potato per GP002 portion.
        RecipeRepository.AddOrUpdate(Jelo("GP002").MenuItemId, krompir.IngredientId, 0.3);
        IngredientRepository.AdjustStock(krompir.IngredientId, 10, "početno");
        int orderId = Narudzba("Sto 1", ("GP002", 2), ("TR001", 1));
        Assert.Equal("Zauzet", Sto("Sto 1").Status);

        var (ok, _, _) = OrderRepository.PayAndClose(orderId, "Gotovina");

        Assert.True(ok);
        var uplata = PaymentRepository.GetByOrderId(orderId)!;
        // 2 × 3.5 + 2.5 = 9.5.
        Assert.Equal(2 * 3.5 + 2.5, uplata.Amount, 6);
        Assert.Equal("Gotovina", uplata.Method);
        Assert.Equal("Slobodan", Sto("Sto 1").Status);
        // The recipe deducts 10 − 2 × 0.3 = 9.4. TR001 starts with no stock and goes to −1.
        Assert.Equal(9.4, Artikal("M002").CurrentStock, 6);
        Assert.Equal(-1, Artikal("TR001").CurrentStock, 6);
        // Of the two items sold, only TR001 appears as a Prodaja TKM credit, at its sale value.
        Assert.Equal(2.5, TkmRepository.GetEntries(Danas, Danas).Single(t => t.DocType == "Prodaja").CreditMp, 6);
    }

    [Fact]
    public void Prodaja_bez_zalihe_je_odbijena_kad_minus_nije_dozvoljen()
    {
        SettingsRepository.Set("dozvoli_minus_zalihu", "0");
        int orderId = Narudzba("Sto 2", ("TR002", 2));

        // The check reports a single shortage line, for TR002. Payment then throws and records
        // nothing.
        Assert.Single(OrderRepository.ProveriDovoljnostZaliheZaRacun(orderId));
        Assert.Throws<InvalidOperationException>(() => OrderRepository.PayAndClose(orderId, "Gotovina"));
        Assert.Null(PaymentRepository.GetByOrderId(orderId));
        Assert.Equal(0, Artikal("TR002").CurrentStock);
    }

    [Fact]
    public void Dostava_sa_podacima_kupca_je_na_listi_dok_se_ne_naplati()
    {
        // A delivery order opens on the virtual table named Dostava rather than on a real table.
        int orderId = OrderRepository.OpenOrder(TableRepository.GetVirtualTableId("Dostava"), null);
        OrderRepository.SetCustomerInfo(orderId, "Dostava", "Amra", "061 222 333", "Titova 5", "19:30");
        OrderRepository.AddItem(orderId, Jelo("GP003").MenuItemId, 1, 4.5);

        var naListi = OrderRepository.GetOpenTakeawayOrders().Single();
        Assert.Equal(("Amra", "Titova 5", 4.5), (naListi.CustomerName, naListi.CustomerAddress, naListi.TotalAmount));

        OrderRepository.PayAndClose(orderId, "Gotovina");
        Assert.Empty(OrderRepository.GetOpenTakeawayOrders());
    }

    [Fact]
    public void Storno_vraca_zalihu_i_tkm_a_drugi_storno_je_odbijen()
    {
        int orderId = Narudzba("Sto 3", ("TR002", 2));
        OrderRepository.PayAndClose(orderId, "Gotovina");
        Assert.Equal(-2, Artikal("TR002").CurrentStock, 6);

        var (ok, _, _) = OrderRepository.StornoOrder(orderId, "greška konobara");

        Assert.True(ok);
        Assert.Equal(0, Artikal("TR002").CurrentStock, 6);
        Assert.True(OrderRepository.GetById(orderId)!.Storniran);
        // The storno puts the sale value, 2 × 3.0, back as a TKM debit.
        Assert.Equal(6.0, TkmRepository.GetEntries(Danas, Danas).Single(t => t.DocType == "Storno").DebitMp, 6);
        Assert.Throws<InvalidOperationException>(() => OrderRepository.StornoOrder(orderId, null));
        // An unpaid order cannot be stornoed either.
        Assert.Throws<InvalidOperationException>(() => OrderRepository.StornoOrder(Narudzba("Sto 4", ("GP004", 1)), null));
    }

    [Fact]
    public void Izvjestaji_za_period_sa_vise_racuna()
    {
        var konobar = UserRepository.GetAll().First(u => u.Username == "konobar1");
        int prvi = OrderRepository.OpenOrder(Sto("Sto 1").TableId, konobar.UserId);
        OrderRepository.AddItem(prvi, Jelo("GP004").MenuItemId, 2, 1.5);
        OrderRepository.PayAndClose(prvi, "Gotovina");
        int drugi = Narudzba("Sto 2", ("GP004", 1), ("TR002", 1));
        OrderRepository.PayAndClose(drugi, "Kartica");
        int treci = Narudzba("Sto 3", ("GP001", 1));
        OrderRepository.PayAndClose(treci, "Virman");

        // Espresso sells 2 in the first order and 1 in the second, for 3 pieces and 4.5.
        Assert.Equal((3, 4.5), ReportRepository.GetSalesReport(Danas, Danas).Where(l => l.MenuItemName == "Espresso").Select(l => (l.QuantitySold, l.Revenue)).Single());
        Assert.Equal(3 + 4.5 + 18, ReportRepository.GetTotalRevenue(Danas, Danas), 6);
        // Three orders with an average of 25.5 / 3 = 8.5.
        Assert.Equal((3, (3 + 4.5 + 18) / 3), ReportRepository.GetOrderStats(Danas, Danas));
        // Cash is 3.0 and card is 4.5. The Virman sale appears in neither figure.
        Assert.Equal((3.0, 4.5), ReportRepository.GetRevenueByMethod(Danas, Danas));
        Assert.Equal(3.0, ReportRepository.GetSalesByUser(Danas, Danas).Single(l => l.MenuItemName == konobar.FullName).Revenue, 6);
        Assert.Equal(0, ReportRepository.GetStorniranoCount(Danas, Danas));
        OrderRepository.StornoOrder(drugi, null);
        Assert.Equal(1, ReportRepository.GetStorniranoCount(Danas, Danas));
        // Orders opened without a waiter are grouped under "Nepoznat". After the storno, only the
        // third order's 18 remains there.
        Assert.Equal(18.0, ReportRepository.GetSalesByUser(Danas, Danas).Single(l => l.MenuItemName == "Nepoznat").Revenue, 6);

        // Virman se plaća kasnije: ručno se označava kao uplaćen.
        var virman = PaymentRepository.GetByOrderId(treci)!;
        Assert.False(virman.Uplaceno);
        PaymentRepository.SetUplaceno(virman.PaymentId, true);
        // Marking a Virman payment as paid stamps today as its payment date.
        Assert.Equal(Danas, PaymentRepository.GetById(virman.PaymentId)!.DatumUplate);
    }

    [Fact]
    public void Komitent_se_dodaje_mijenja_i_postavlja_na_racun_a_dobavljac_sa_nabavkom_se_ne_brise()
    {
        int id = SupplierRepository.Add(new Supplier { Name = "Firma d.o.o.", Jib = "4200000000001" });
        var k = SupplierRepository.GetAll().Single(s => s.SupplierId == id);
        k.City = "Tuzla";
        SupplierRepository.Update(k);
        int orderId = Narudzba("Sto 1", ("GP001", 1));
        OrderRepository.SetKomitent(orderId, id);

        Assert.Equal("Tuzla", SupplierRepository.GetAll().Single(s => s.SupplierId == id).City);
        Assert.Equal("Firma d.o.o.", OrderRepository.GetById(orderId)!.KomitentName);

        Kalkulacija(Danas, ("M001", 1, 10, 0));
        // This is the supplier Kalkulacija just used for a purchase, so deleting it throws.
        Assert.ThrowsAny<Exception>(() => SupplierRepository.Delete(SupplierRepository.GetAll()[0].SupplierId));
    }
}
