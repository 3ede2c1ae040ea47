/*
 * Holds one bank branch record as 32 strings. PobierzBanki.ParsujListeBankow fills it column by
 * column from one tab-separated line, and its export step writes part of it to the database.
 */
namespace CallaNor.Banki
{
  /// <summary>
  /// Property order follows the column index used in ParsujListeBankow, from NumerInstytucji at 0
  /// to NieOpisano4 at 31. Every value is stored trimmed and unparsed, dates and numbers included.
  /// </summary>
  public class BankDane
  {
    public string NumerInstytucji { get; set; }
    public string NazwaInstytucji { get; set; }
    public string NazwaInstytucjiKrotka { get; set; }
    public string WykorzystaneWyrozniki { get; set; }
    /// <summary>
    /// Exported to NUMER_BANKU, cut to its first 8 characters when longer.
    /// </summary>
    public string NumerRozliczeniowy { get; set; }
    public string NazwaOddzialu { get; set; }
    public string TypOddzialu { get; set; }
    public string Miejscowosc { get; set; }
    public string Ulica { get; set; }
    public string KodPocztowy { get; set; }
    public string Poczta { get; set; }
    public string NumerSkrytkiPocztowej { get; set; }
    public string KodPocztowy2 { get; set; }
    public string NieOpisano1 { get; set; }
    public string Telefon { get; set; }
    public string Telefon2 { get; set; }
    public string Fax { get; set; }
    public string Fax2 { get; set; }
    public string DataZalozenia { get; set; }
    public string BIC { get; set; }
    public string BICSEPA { get; set; }
    public string AdresInternetowy { get; set; }
    public string Wojewodztwo { get; set; }
    public string Powiat { get; set; }
    public string KorespondencyjnyMiejscowosc { get; set; }
    public string KorespondencyjnyUlica { get; set; }
    public string KorespondencyjnyKodPocztowy { get; set; }
    public string KorespondencyjnyMiejscowosc2 { get; set; }
    public string NieOpisano2 { get; set; }
    public string KorespondencyjnyKodPocztowy2 { get; set; }
    public string NieOpisano3 { get; set; }
    public string NieOpisano4 { get; set; }
  }
}
