/*
 * Plain data classes for requests and responses exchanged with an API, covering items, categories,
 * tables, staff, login, table status, opening and editing orders, sending to the kitchen, payment
 * and receipts. They hold no logic. Each property initializer supplies the value used when a field
 * is left unset, and nullable members mark values that may be absent.
 */
using System.Collections.Generic;
namespace RestoranPOS.Services.Api;

public class ApiArtikal
{
    public int Id { get; set; }
    public string Sifra { get; set; } = "";
    public string Naziv { get; set; } = "";
    public int KategorijaId { get; set; }
    public decimal Cijena { get; set; }
    /// <summary>
    /// PDV defaults to the fraction 0.17, while ApiStavkaRequest.PorProc defaults to the percentage
    /// 17, so a rate moved between the two differs by a factor of 100.
    /// </summary>
    public decimal PDV { get; set; } = 0.17m;
    public bool Aktivan { get; set; } = true;
    public string Opis { get; set; } = "";
}

public class ApiKategorija
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public string Boja { get; set; } = "#2196F3";
    public string Ikona { get; set; } = "🍽️";
    public bool Aktivan { get; set; } = true;
    public int Destinacija { get; set; } = 1;
}

public class ApiStol
{
    public int Id { get; set; }
    public string Naziv { get; set; } = "";
    public int Kapacitet { get; set; }
    /// <summary>
    /// Status is free text; its default "Slobodan" is the same value YearEndService.CloseYear
    /// writes to every row of RestaurantTables.
    /// </summary>
    public string Status { get; set; } = "Slobodan";
    public int? KonobarId { get; set; }
    public string? KonobarIme { get; set; }
}

public class ApiKonobar
{
    public int Id { get; set; }
    public string KorisnickoIme { get; set; } = "";
    public string PunoIme { get; set; } = "";
    public string Uloga { get; set; } = "";
    public bool Aktivan { get; set; } = true;
}

public class ApiPrijavaRequest
{
    /// <summary>
    /// All three login fields are nullable with no defaults, so any of them may be left unset in a
    /// request.
    /// </summary>
    public string? KorisnickoIme { get; set; }
    public string? Lozinka { get; set; }
    public string? Kod { get; set; }
}

public class ApiPrijavaResponse
{
    public bool Uspjeh { get; set; }
    public string? Poruka { get; set; }
    /// <summary>
    /// Apart from Uspjeh, every member is nullable, so callers have to check for null before using
    /// them.
    /// </summary>
    public int? KorisnikId { get; set; }
    public string? KorisnickoIme { get; set; }
    public string? PunoIme { get; set; }
    public string? Uloga { get; set; }
}

public class ApiStoStatusRequest
{
    public int StolId { get; set; }
    public string Status { get; set; } = "Zauzet";
    public int? KonobarId { get; set; }
}

public class ApiOtvoriNarudzbuRequest
{
    public int StolId { get; set; }
    public int? KonobarId { get; set; }
}

public class ApiNarudzbaStavka
{
    /// <summary>
    /// OrderItemId is the key ApiUkloniStavkuRequest uses to remove a line, so two lines with the
    /// same Sifra can still be told apart.
    /// </summary>
    public int OrderItemId { get; set; }
    public string Sifra { get; set; } = "";
    public string Naziv { get; set; } = "";
    public int Kolicina { get; set; }
    /// <summary>
    /// Cijena and Ukupno are double, while the request models use decimal; converting between them
    /// can add binary rounding, since for example 0.1 has no exact double value.
    /// </summary>
    public double Cijena { get; set; }
    public bool PoslatoUKuhinju { get; set; }
}

public class ApiNarudzbaResponse
{
    public bool Uspjeh { get; set; }
    public string? Poruka { get; set; }
    public int? OrderId { get; set; }
    public double Ukupno { get; set; }
    public List<ApiNarudzbaStavka> Stavke { get; set; } = [];
}

public class ApiSinhronizujKorpuRequest
{
    public int OrderId { get; set; }
    public List<ApiKorpaStavka> Stavke { get; set; } = [];
}

public class ApiKorpaStavka
{
    public string Sifra { get; set; } = "";
    /// <summary>
    /// Kolicina is a decimal defaulting to 1, so fractional quantities fit here, whereas
    /// ApiDodajStavkuRequest.Kolicina is an int.
    /// </summary>
    public decimal Kolicina { get; set; } = 1;
}

public class ApiDodajStavkuRequest
{
    public int OrderId { get; set; }
    public string Sifra { get; set; } = "";
    public int Kolicina { get; set; } = 1;
}

public class ApiUkloniStavkuRequest
{
    public int OrderId { get; set; }
    public int OrderItemId { get; set; }
}

public class ApiPosaljiKuhinjiRequest
{
    public int OrderId { get; set; }
}

public class ApiNaplatiRequest
{
    public int OrderId { get; set; }
    /// <summary>
    /// Defaults to "Gotovina", whereas ApiRacunRequest.Nacin defaults to an empty string.
    /// </summary>
    public string NacinPlacanja { get; set; } = "Gotovina";
}

public class ApiRacunRequest
{
    public int Broj { get; set; }          // zove se Broj, ne BrojRacuna
    public string Nacin { get; set; } = ""; // zove se Nacin, ne NacinPlacanja
    public decimal PopustProc { get; set; }
    public int StolId { get; set; }
    public string NazivOdjela { get; set; } = "";
    public string StolNaziv { get; set; } = "";
    public string OpisRacuna { get; set; } = "";  // slobodan tekst (npr. "Pos0 P1-2 res0 dos2")
    public List<ApiStavkaRequest> Stavke { get; set; } = [];
}

public class ApiStavkaRequest
{
    public int ArtiklID { get; set; }      // zove se ArtiklID, ne ArtiklId
    public string Sifra { get; set; } = "";
    public string Naziv { get; set; } = "";
    public decimal Kolicina { get; set; }
    public decimal Cijena { get; set; }
    public decimal Popust { get; set; }
    /// <summary>
    /// A line sent without unit, tax group or rate goes out with "KOM", "E" and 17.
    /// </summary>
    public string JmJere { get; set; } = "KOM";
    public string PorGrupa { get; set; } = "E";
    public decimal PorProc { get; set; } = 17m;
}

public class ApiRacunResponse
{
    public bool Uspjeh { get; set; }
    public string? Poruka { get; set; }
    public int? OrderId { get; set; }
    public string? FiskalniBroj { get; set; }
}
