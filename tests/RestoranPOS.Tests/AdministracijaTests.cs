/*
 * Calls the repositories and services directly and checks the results through them, using the
 * TestBaza helpers Sto, Narudzba, Artikal, Kalkulacija and Danas. The assertions rely on seeded
 * data such as the user konobar1, the tables Sto 1 and Sto 2 and the articles GP004 and TR001.
 * They also rely on there being no reservations at the start.
 */
using RestoranPOS.Data;
using RestoranPOS.Models;
using RestoranPOS.Repositories;
using RestoranPOS.Services;

namespace RestoranPOS.Tests;

// Stolovi, rezervacije, korisnici, podaci firme, zaključenje godine i licenca — kroz repozitorije i servise
// koje zovu TablesView, ReservationsView, UsersDialog, CompanyDialog, YearEndDialog, ArchiveBrowserDialog i MainWindow.
public class AdministracijaTests : TestBaza
{
    [Fact]
    public void Sto_dodavanje_izmjena_konobar_i_brisanje_samo_bez_istorije()
    {
        int id = TableRepository.Add(new RestaurantTable { Name = "Bašta 1", Capacity = 4 });
        TableRepository.Update(new RestaurantTable { TableId = id, Name = "Bašta 2", Capacity = 6 });
        var konobar = UserRepository.GetAll().First(u => u.Username == "konobar1");
        TableRepository.SetAssignedUser(id, konobar.UserId);
        Assert.Equal(("Bašta 2", 6, konobar.FullName), (Sto("Bašta 2").Name, Sto("Bašta 2").Capacity, Sto("Bašta 2").AssignedUserName));
        TableRepository.SetAssignedUser(id, null);
        Assert.False(Sto("Bašta 2").HasAssignedUser);

        // A new table without history can be deleted.
        TableRepository.Delete(id);
        Assert.DoesNotContain(TableRepository.GetAll(), t => t.TableId == id);

        // Once Sto 1 has an order, Delete throws, and afterwards GetAll still lists no virtual
        // tables.
        Narudzba("Sto 1", ("GP004", 1));
        Assert.ThrowsAny<Exception>(() => TableRepository.Delete(Sto("Sto 1").TableId));
        Assert.DoesNotContain(TableRepository.GetAll(), t => t.IsVirtual);
    }

    [Fact]
    public void Rezervacija_zauzima_sto_a_zavrsena_ili_otkazana_ga_oslobadja()
    {
        var sto = Sto("Sto 2");
        // A new reservation makes the table Rezervisan, and finishing or cancelling that
        // reservation makes it Slobodan again.
        int prva = ReservationRepository.Add(new Reservation { TableId = sto.TableId, GuestName = "Hodžić", ReservationTime = "2026-12-31 20:00" });
        Assert.Equal("Rezervisan", Sto("Sto 2").Status);
        // Single() also requires that this is the only reservation in the database.
        Assert.Equal("Sto 2", ReservationRepository.GetAll().Single().TableName);
        ReservationRepository.SetStatus(prva, sto.TableId, "Zavrsena");
        Assert.Equal("Slobodan", Sto("Sto 2").Status);

        int druga = ReservationRepository.Add(new Reservation { TableId = sto.TableId, GuestName = "Begić", ReservationTime = "2026-12-31 21:00" });
        ReservationRepository.SetStatus(druga, sto.TableId, "Otkazana");
        Assert.Equal("Slobodan", Sto("Sto 2").Status);

        // Druga aktivna rezervacija drži sto rezervisanim, a gosti za stolom ga drže zauzetim.
        int treca = ReservationRepository.Add(new Reservation { TableId = sto.TableId, GuestName = "Kovač", ReservationTime = "2026-12-31 22:00" });
        int cetvrta = ReservationRepository.Add(new Reservation { TableId = sto.TableId, GuestName = "Pašić", ReservationTime = "2026-12-31 23:00" });
        ReservationRepository.SetStatus(treca, sto.TableId, "Otkazana");
        Assert.Equal("Rezervisan", Sto("Sto 2").Status);
        int orderId = Narudzba("Sto 2", ("GP004", 1));
        ReservationRepository.Add(new Reservation { TableId = sto.TableId, GuestName = "Mujić", ReservationTime = "2027-01-02 20:00" });
        Assert.Equal("Zauzet", Sto("Sto 2").Status);
        ReservationRepository.SetStatus(cetvrta, sto.TableId, "Zavrsena");
        Assert.Equal("Zauzet", Sto("Sto 2").Status);
        // Payment frees the table, but the reservation added while guests were seated is still
        // active, so the status returns to Rezervisan rather than Slobodan.
        OrderRepository.PayAndClose(orderId, "Gotovina");
        Assert.Equal("Rezervisan", Sto("Sto 2").Status);
    }

    [Fact]
    public void Korisnici_dodavanje_izmjena_brisanje_i_isto_ime_odbijeno()
    {
        int id = UserRepository.Add(new User { Username = "sanker", Password = "1", FullName = "Šanker", Role = "Sanker" });
        var u = UserRepository.GetAll().Single(x => x.UserId == id);
        u.Password = "2";
        UserRepository.Update(u);
        Assert.NotNull(UserRepository.Login("sanker", "2"));
        // A second user with an existing username is rejected with an exception.
        Assert.ThrowsAny<Exception>(() => UserRepository.Add(new User { Username = "sanker", Password = "3" }));

        UserRepository.Delete(id);
        Assert.Null(UserRepository.Login("sanker", "2"));
    }

    [Fact]
    public void Podaci_firme_se_snimaju_i_citaju()
    {
        // A DefaultVatRate of 0 must be stored and read back as 0.0.
        CompanyRepository.Save(new CompanyInfo { Name = "Ćevabdžinica d.o.o.", City = "Brčko", Jib = "4201", DefaultVatRate = 0, Iban = "BA39" });
        SettingsRepository.Set("nacin_prijave", "KOD");

        var c = CompanyRepository.Get();
        Assert.Equal(("Ćevabdžinica d.o.o.", "Brčko", "4201", 0.0, "BA39"), (c.Name, c.City, c.Jib, c.DefaultVatRate, c.Iban));
        Assert.Equal("KOD", SettingsRepository.Get("nacin_prijave"));
    }

    [Fact]
    public void Zakljucenje_godine_arhivira_bazu_i_otvara_pocetno_stanje()
    {
        int godina = DateTime.Today.Year;
        // 10 units of TR001 come in and 4 are sold, leaving 6 for the opening state of the next
        // year.
        Kalkulacija(Danas, ("TR001", 10, 1.0, 0));
        OrderRepository.PayAndClose(Narudzba("Sto 1", ("TR001", 4)), "Gotovina");

        string arhiva = YearEndService.CloseYear(godina);

        Assert.True(File.Exists(arhiva));
        // After closing, the live database keeps 1 article in stock, no orders and no kalkulacije,
        // and the stock of 6.
        var (artikliNaZalihi, _, racuni, kalkulacije) = YearEndService.GetPreview();
        Assert.Equal((1, 0, 0, 6.0), (artikliNaZalihi, racuni, kalkulacije, Artikal("TR001").CurrentStock));
        string novaGodina = $"{godina + 1}-01-01";
        var pocetno = Assert.Single(IngredientRepository.GetMovements(novaGodina, novaGodina));
        Assert.Equal(("PocetnoStanje", 6.0), (pocetno.RefType!, pocetno.Quantity));
        // 6 * 1.17 = 7.02, compared to 6 decimal places.
        Assert.Equal(6 * 1.17, TkmRepository.GetEntries(novaGodina, novaGodina).Single().DebitMp, 6);

        // The archive still holds the one paid order, and CloseYear throws while an archive is
        // open.
        Database.SwitchToArchive(arhiva, "arhiva");
        Assert.Equal(1, YearEndService.GetPreview().orders);
        Assert.Throws<InvalidOperationException>(() => YearEndService.CloseYear(godina));
        Database.SwitchToLive();
        Assert.Equal(0, YearEndService.GetPreview().orders);
        Assert.Contains(YearEndService.GetArchives(), a => a.FilePath == arhiva);
    }

    [Fact]
    public void Licenca_probni_rad_pa_istek_meko_tvrdo_i_blokada()
    {
        // Testovi licencu samo pooštravaju (prošli datum, blokada) — nikad je ne aktiviraju.
        Assert.Equal(StatusLicence.Ok, LicencaService.Status());
        Assert.StartsWith("ℹ Probni rad", LicencaService.Poruka());

        // 5 days past the date gives the soft state and 31 days gives the hard one.
        SettingsRepository.Set("licenca_aktivna_do", DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"));
        Assert.Equal(StatusLicence.IsteklaMeko, LicencaService.Status());
        SettingsRepository.Set("licenca_aktivna_do", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
        Assert.Equal(StatusLicence.IsteklaTvrdo, LicencaService.Status());

        // With no date but the block flag set, the status is hard-expired.
        SettingsRepository.Set("licenca_aktivna_do", "");
        SettingsRepository.Set("licenca_blokirano", "1");
        Assert.Equal(StatusLicence.IsteklaTvrdo, LicencaService.Status());
    }
}
