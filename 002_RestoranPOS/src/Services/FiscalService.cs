using RestoranPOS.Models;
using RestoranPOS.Repositories;

namespace RestoranPOS.Services;

/// <summary>
/// Fiskalizacija može da padne (mreža, drajver...) i to se odmah zabilježi uz
/// plaćanje, sa statusom i porukom greške.
/// </summary>
public static class FiscalService
{
    public static IFiskalniUredjaj TrenutniUredjaj()
    {
        string sistem = SettingsRepository.Get("fiskalni_sistem", "NEMA");
        return sistem == "TRING" ? new TringUredjaj() : new BezFiskalizacije();
    }

    public static (bool ok, string? fiskalniBroj, string? greska) Fiskaliziraj(
        int orderId, int paymentId, Order order, Payment payment, List<OrderItem> items)
    {
        var uredjaj = TrenutniUredjaj();
        if (uredjaj is BezFiskalizacije)
        {
            // Nema fiskalnog sistema — bez poziva uređaja.
            PaymentRepository.SetFiscalResult(paymentId, "Nema", null, null);
            return (true, null, null);
        }

        double pdvStopa = CompanyRepository.Get().DefaultVatRate;
        try
        {
            string? broj = uredjaj.FiskalizirajRacun(order, payment, items, pdvStopa);
            PaymentRepository.SetFiscalResult(paymentId, "Uspjesno", broj, null);
            return (true, broj, null);
        }
        catch (Exception ex)
        {
            PaymentRepository.SetFiscalResult(paymentId, "Neuspjesno", null, ex.Message);
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Storno na fiskalnom uređaju (reklamirani račun).
    /// Vraća ok=false ako uređaj odbije.
    /// </summary>
    public static (bool ok, string? fiskalniStorno, string? greska) Storniraj(
        int paymentId, Order order, Payment payment, List<OrderItem> items)
    {
        if (string.IsNullOrWhiteSpace(payment.FiscalNumber))
        {
            // Nije fiskaliziran originalni račun — nema šta da se storna na uređaju.
            return (true, null, null);
        }

        var uredjaj = TrenutniUredjaj();
        if (uredjaj is BezFiskalizacije)
            return (true, null, null);

        double pdvStopa = CompanyRepository.Get().DefaultVatRate;
        try
        {
            string? broj = uredjaj.StornirajRacun(order, payment, items, pdvStopa);
            PaymentRepository.SetFiscalStornoResult(paymentId, broj);
            return (true, broj, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }
}
