/*
 * Plain data record for one payment on an order: method, amount, time stamps kept as strings, and
 * fiscal status, number, note and storno number.
 */
namespace RestoranPOS.Models
{
    public class Payment
    {
        public int    PaymentId         { get; set; }
        public int    OrderId           { get; set; }
        public string Method            { get; set; } = "Gotovina";
        public double Amount            { get; set; }
        public string PaidAt            { get; set; } = "";
        public string FiscalStatus      { get; set; } = "Nema";
        public string FiscalNumber      { get; set; }
        public string FiscalNote        { get; set; }
        /// <summary>
        /// A new payment starts marked as paid unless the caller sets Uplaceno to false.
        /// </summary>
        public bool Uplaceno  { get; set; } = true;
        public string?FiscalStornoNumber { get; set; }
        public string?DatumUplate { get; set; }
    }
}
