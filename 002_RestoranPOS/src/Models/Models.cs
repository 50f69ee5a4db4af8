using System.Collections.ObjectModel;

namespace RestoranPOS.Models;

public class User
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    /// <summary>Admin, Sanker, Konobar, Kuhar.</summary>
    public string Role { get; set; } = "Konobar";
    /// <summary>4-cifren kod za brzu prijavu. Prazno = nije aktivan.</summary>
    public string? LoginCode { get; set; }
}

public class Supplier
{
    public int SupplierId { get; set; }
    public string Name { get; set; } = "";
    public string? Contact { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Jib { get; set; }
    public string? PdvNumber { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Note { get; set; }
    public override string ToString() => Name;
}

public class Ingredient
{
    public int IngredientId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "kom";
    public double CurrentStock { get; set; }
    public double AvgPurchasePrice { get; set; }
    public double MinStock { get; set; }
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    /// <summary>Odjel evidencije (npr. Kuhinja).</summary>
    public string Department { get; set; } = "Kuhinja";
    /// <summary>Materijal ili Trgovačka roba.</summary>
    public string ArticleType { get; set; } = "Materijal";
    /// <summary>
    /// The comparison is exact and ordinal, against the spelling without diacritics. Any other
    /// value, including the diacritic label text, counts as Materijal.
    /// </summary>
    public bool IsTradeGood => ArticleType == "Trgovacka roba";
    public string ArticleTypeLabel => IsTradeGood ? "Trgovačka roba" : "Materijal";
    /// <summary>Stopa PDV-a u %.</summary>
    public double VatRate { get; set; } = 17;
    /// <summary>
    /// Postotak razlike u cijeni (RUC) — primjenjuje se za trgovačku robu.
    /// </summary>
    public double RucPercent { get; set; } = 0;
    /// <summary>
    /// M.P. (maloprodajna) cijena po jedinici mjere — konačna cijena
    /// (nabava + ruc + PDV).
    /// </summary>
    public double MpPrice { get; set; } = 0;
    /// <summary>Vrijednost zalihe po M.P. cijeni.</summary>
    public double StockValueMp => CurrentStock * MpPrice;
    /// <summary>
    /// Valued at average purchase price, unlike StockValueMp. For example, 4 units at 2.5 give 10.
    /// </summary>
    public double StockValue => CurrentStock * AvgPurchasePrice;
    /// <summary>
    /// Uses &lt;=, so stock exactly at the minimum counts as low. With MinStock 0, an empty stock
    /// is also flagged.
    /// </summary>
    public bool LowStock => CurrentStock <= MinStock;
    /// <summary>FK na VatRates(VatRateId); null = stoji samo VatRate (legacy/ručni unos).</summary>
    public int? VatRateId { get; set; }
    public override string ToString() => Name;
}

public class Purchase
{
    public int PurchaseId { get; set; }
    public int SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? InvoiceNumber { get; set; }
    public string? CalcNumber { get; set; }
    /// <summary>Vrsta dokumenta nabave (npr. Kalkulacija).</summary>
    public string DocType { get; set; } = "Kalkulacija";
    public string Date { get; set; } = "";
    public double TotalAmount { get; set; }
    /// <summary>Je li račun plaćen.</summary>
    public bool Placeno { get; set; }
    public string? DatumPlacanja { get; set; }
    public string? RokPlacanja { get; set; }
    public string PlacenoLabel => Placeno ? "Da" : "⚠ NE";
    public ObservableCollection<PurchaseItem> Items { get; set; } = new();
}

public class PurchaseItem
{
    public int PurchaseItemId { get; set; }
    public int PurchaseId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    public string Unit { get; set; } = "";
    /// <summary>Materijal ili Trgovačka roba (snimka šifrarnika).</summary>
    public string ArticleType { get; set; } = "Materijal";
    /// <summary>Stopa PDV-a u %.</summary>
    public double VatRate { get; set; } = 17;
    public int? VatRateId { get; set; }
    public double MpPriceWithVat { get; set; }
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }

    /// <summary>
    /// The value chain, for example: Quantity 10 × UnitPrice 2 = 20 invoice. Adding DependentCost 5
    /// gives 25 purchase value. RucPercent 20 adds 5, for a VAT base of 30. VatRate 17 adds 5.1,
    /// for an MP value of 35.1.
    /// </summary>
    public double InvoiceValue => Quantity * UnitPrice;

    /// <summary>
    /// Zavisni trošak nabave (prijevoz, dažbine i sl.) — upisuje se ručno
    /// i ulazi u nabavnu vrijednost.
    /// </summary>
    public double DependentCost { get; set; }

    /// <summary>
    /// Postotak razlike u cijeni (RUC).
    /// Popunjava se za trgovačku robu.
    /// </summary>
    public double RucPercent { get; set; } = 0;

    /// <summary>Nabavna vrijednost po ovoj stavci: racun + ovisni troškovi.</summary>
    public double PurchaseValue => InvoiceValue + DependentCost;

    /// <summary>Iznos ruca u novcu.</summary>
    public double RucAmount => PurchaseValue * RucPercent / 100.0;

    /// <summary>
    /// Porezna osnovica za robu: nabavna vrijednost + ruc.
    /// </summary>
    public double VatBase => PurchaseValue + RucAmount;

    /// <summary>PDV za ovu stavku prema stopi artikla.</summary>
    public double VatAmount => VatBase * VatRate / 100.0;

    /// <summary>Vrijednost u maloprodaji = nabava + ruc + PDV.</summary>
    public double MpValue => VatBase + VatAmount;

    /// <summary>
    /// Zero quantity gives 0 instead of dividing. In the example, 25 / 10 = 2.5.
    /// </summary>
    public double PurchaseUnitPrice => Quantity != 0 ? PurchaseValue / Quantity : 0;

    /// <summary>
    /// In the example, 35.1 / 10 = 3.51 per unit.
    /// </summary>
    public double CalculatedMpUnitPrice => Quantity != 0 ? MpValue / Quantity : 0;

    /// <summary>Obrnuti izračun: iz zadane MP jedinične cijene s PDV-om natrag do postotka ruca.</summary>
    public double RucFromMpPrice(double mpUnitPriceWithVat)
    {
        // Inverse of the chain above. 3.51 / 1.17 = 3.0 net. Then 3.0 / 2.5 − 1 = 0.2, which gives
        // 20%.
        double nettoSell = mpUnitPriceWithVat / (1.0 + VatRate / 100.0);
        // With no positive purchase unit price (zero quantity or zero value), no percentage can be
        // derived, so 0 is returned.
        if (PurchaseUnitPrice <= 0) return 0;
        return (nettoSell / PurchaseUnitPrice - 1.0) * 100.0;
    }

    /// <summary>Ukupno za ovu stavku (fakturna vrijednost).</summary>
    public double LineTotal => InvoiceValue;
}

public class VatRate
{
    public int VatRateId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Postotak PDV-a (npr. 17.0).</summary>
    public double Percent { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public override string ToString() => $"{Name} ({Percent:0.##}%)";
}

public class Category
{
    public int CategoryId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Boja pločice u hex formatu (npr. #3B82F6). Prazno = zadana siva.</summary>
    public string? Color { get; set; }
    /// <summary>Putanja slike pločice u programu. Prazno = koristi se boja.</summary>
    public string? ImagePath { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Boja za prikaz — vlastita ili zadana siva.</summary>
    public string DisplayColor => !string.IsNullOrWhiteSpace(Color) ? Color! : "#6B7280";
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
    public override string ToString() => Name;
}

public class MenuItem
{
    public int MenuItemId { get; set; }
    public string Name { get; set; } = "";
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public double SellingPrice { get; set; }
    public double CostPrice { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Odjel (npr. Kuhinja).</summary>
    public string Department { get; set; } = "Kuhinja";
    public string? Code { get; set; }
    /// <summary>GP (gotov proizvod) ili Trgovacka roba.</summary>
    public string ItemType { get; set; } = "GP";
    public bool IsTradeGood => ItemType == "Trgovacka roba";
    public string ItemTypeLabel => IsTradeGood ? "Trgovačka roba" : "Gotov proizvod";
    /// <summary>Putanja slike pločice u programu.</summary>
    public string? ImagePath { get; set; }
    /// <summary>Boja pločice u hex (#RRGGBB).
    /// Prazno = boja kategorije.</summary>
    public string? Color { get; set; }
    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);
    /// <summary>Boja pozadine — artikl prazno nasljeđuje od kategorije; inače
    /// bijela.</summary>
    public string DisplayColor => string.IsNullOrWhiteSpace(Color)
        ? (string.IsNullOrWhiteSpace(CategoryColor) ? "#FFFFFF" : CategoryColor!)
        : Color!;
    /// <summary>
    /// Margin relative to the selling price, not the cost. For example, selling 10 and costing 6
    /// gives 40. A zero or negative selling price gives 0.
    /// </summary>
    public double MarginPercent => SellingPrice > 0
        ? (SellingPrice - CostPrice) / SellingPrice * 100.0
        : 0;
    /// <summary>Boja kategorije (za badge).</summary>
    public string? CategoryColor { get; set; }
    public override string ToString() => Name;
}

public class Recipe
{
    public int RecipeId { get; set; }
    public int MenuItemId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double IngredientPrice { get; set; }
    /// <summary>
    /// For example, 0.2 × 10 = 2. This is the per-ingredient part summed by
    /// MenuItemRepository.RecalculateCostPrice.
    /// </summary>
    public double LineCost => Quantity * IngredientPrice;
}

public class RestaurantTable
{
    public int TableId { get; set; }
    /// <summary>Naziv/broj stola.</summary>
    public string Name { get; set; } = "";
    /// <summary>Slobodan, Rezervisan ili Zauzet.</summary>
    public string Status { get; set; } = "Slobodan";
    public int Capacity { get; set; }
    public double PosX { get; set; }
    public double PosY { get; set; }
    /// <summary>Pridruženi konobar.</summary>
    public int? AssignedUserId { get; set; }
    /// <summary>Ime pridruženog konobara za prikaz na tlocrtu.</summary>
    public string? AssignedUserName { get; set; }
    /// <summary>Je li konobar pridružen stolu (za prikaz na tlocrtu).</summary>
    public bool HasAssignedUser => AssignedUserId.HasValue && !string.IsNullOrWhiteSpace(AssignedUserName);
    /// <summary>True za virtualne stolove.</summary>
    public bool IsVirtual { get; set; }
}

public class Reservation
{
    public int ReservationId { get; set; }
    public int TableId { get; set; }
    public string TableName { get; set; } = "";
    public string GuestName { get; set; } = "";
    public string? Phone { get; set; }
    public int GuestCount { get; set; } = 2;
    public string ReservationTime { get; set; } = "";
    /// <summary>Aktivna, Zavrsena ili Otkazana.</summary>
    public string Status { get; set; } = "Aktivna";
    public string? Note { get; set; }
}

public class Order
{
    public int OrderId { get; set; }
    public int TableId { get; set; }
    public string TableName { get; set; } = "";
    public int? UserId { get; set; }
    /// <summary>Vrsta narudžbe (npr. Sto).</summary>
    public string OrderType { get; set; } = "Sto";
    public string OpenedAt { get; set; } = "";
    public string? ClosedAt { get; set; }
    /// <summary>Otvoren, Zatvoren ili Stornirano.</summary>
    public string Status { get; set; } = "Otvoren";
    public double TotalAmount { get; set; }
    public ObservableCollection<OrderItem> Items { get; set; } = new();

    /// <summary>Je li račun storniran.</summary>
    public bool Storniran { get; set; }
    public string? StornoDate { get; set; }
    public string? StornoNote { get; set; }
    /// <summary>Ime kupca. Prazno ako nije postavljeno.</summary>
    public string? CustomerName { get; set; }
    /// <summary>Telefon kupca.</summary>
    public string? CustomerPhone { get; set; }
    /// <summary>Adresa dostave.</summary>
    public string? CustomerAddress { get; set; }
    /// <summary>Vrijeme dostave.</summary>
    public string? DeliveryTime { get; set; }
    public int? KomitentId { get; set; }
    public string? KomitentName { get; set; }
}

public class OrderItem
{
    public int OrderItemId { get; set; }
    public int OrderId { get; set; }
    public int MenuItemId { get; set; }
    public string MenuItemName { get; set; } = "";
    /// <summary>
    /// An integer, so LineTotal counts whole portions only.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public double UnitPrice { get; set; }
    /// <summary>Je li stavka poslana u kuhinju/šank.</summary>
    public bool SentToKitchen { get; set; }
    public double LineTotal => Quantity * UnitPrice;
}

public class StockMovement
{
    public int MovementId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    /// <summary>Ulaz ili Izlaz.</summary>
    public string MovementType { get; set; } = "Ulaz";
    public string MovementDate { get; set; } = "";
    public string? Note { get; set; }
    /// <summary>"Purchase" ili "Inventory".</summary>
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    public double Value => Quantity * UnitPrice;
    // Ulaz = +količina, Izlaz = −količina.
    public double SignedQuantity => MovementType == "Ulaz" ? Quantity : -Quantity;
    /// <summary>Stanje nakon ovog kretanja (za robnu knjigu).</summary>
    public double RunningBalance { get; set; }
}

/// <summary>Redak knjige zaliha za jednu namirnicu.</summary>
public class BookLine
{
    public string IngredientName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double OpeningStock { get; set; }
    public double StockIn { get; set; }
    public double StockOut { get; set; }
    public double UnitPrice { get; set; }
    /// <summary>Stanje količine = Pr.st. + Ulaz − Izlaz.</summary>
    public double ClosingStock => OpeningStock + StockIn - StockOut;
    public double OpeningValue => OpeningStock * UnitPrice;
    public double InValue => StockIn * UnitPrice;
    public double OutValue => StockOut * UnitPrice;
    public double ClosingValue => ClosingStock * UnitPrice;
}

/// <summary>Unos u TKM knjigu — evidencija maloprodajne vrijednosti zaliha.</summary>
public class TkmEntry
{
    public int TkmId { get; set; }
    public string EntryDate { get; set; } = "";
    /// <summary>Referentna oznaka dokumenta (npr. "PRM-2024-001", šifra nabave).</summary>
    public string? DocNumber { get; set; }
    /// <summary>Vrsta dokumenta: npr. "Nabava dobavljač", "Popis", "Prodaja", "Otprema".</summary>
    public string DocType { get; set; } = "";
    public string? Description { get; set; }
    public double DebitMp { get; set; }
    public double CreditMp { get; set; }
    public string? Note { get; set; }
    /// <summary>"Purchase" ili "Inventory".</summary>
    public string? RefType { get; set; }
    public int? RefId { get; set; }
    /// <summary>Kumulativno stanje M.P. zaliha.</summary>
    public double Balance { get; set; }
}

public class LastPriceInfo
{
    public double UnitPrice { get; set; }
    public double DependentCost { get; set; }
    public double RucPercent { get; set; }
    public double VatRate { get; set; } = 17;
    public int? VatRateId { get; set; }
    public double MpPrice { get; set; }
    public string? Date { get; set; }
    public string? SupplierName { get; set; }
    public string? CalcNumber { get; set; }
    public bool Found { get; set; }
}

public class CompanyInfo
{
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? City { get; set; }
    /// <summary>JIB ili OIB subjekta.</summary>
    public string? Jib { get; set; }
    /// <summary>PDV broj subjekta.</summary>
    public string? PdvNumber { get; set; }
    public string? StoreName { get; set; }
    public double DefaultVatRate { get; set; } = 17;
    public string? Iban { get; set; }
    public string? BankName { get; set; }
}

public class InventoryDoc
{
    public int InventoryId { get; set; }
    public string Date { get; set; } = "";
    public string? DocNumber { get; set; }
    public string? Department { get; set; }
    public string? ArticleType { get; set; }
    public string? Note { get; set; }
}
