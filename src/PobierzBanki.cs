/*
 * Refreshes a bank list table from a downloaded tab-separated file. AktualizujTabeleBankow runs
 * the steps in order. It reads the file address from a database lookup row, then downloads and
 * decodes the file. Each 32-column line becomes a BankDane, and the export then empties
 * dbo.BANKI_IMP, inserts selected fields and runs dbo.SynchronizujListeBankow. Every step raises
 * ApplicationException with a short message, which the entry point returns as text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace CallaNor
{
  public static class PobierzBanki
  {
    /// <summary>
    /// Shared static state, which each update call overwrites with the address read from the
    /// database before downloading.
    /// </summary>
    private static string url = "https://ewib.nbp.pl/plewibnra?dokNazwa=plewibnra.txt";

    /// <summary>
    /// Returns an empty string when the whole chain succeeds and the failure message otherwise.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPStr)]
    public static string AktualizujTabeleBankow(string connectionString)
    {
      try
      {
        Banki.KreatorConnectionString cs = new Banki.KreatorConnectionString(connectionString);
        url = PobierzAktualnyAdresPliku(cs.ConnectionString);
        // The bytes are decoded with code page 852 rather than the platform default.
        string banki = PobierzPlik(url, Encoding.GetEncoding(852));
        List<Banki.BankDane> banksList = ParsujListeBankow(banki);
        EksportujDoTabeli(banksList, cs.ConnectionString);
        return "";
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
    }

    public static string PobierzAktualnyAdresPliku(string connectionString)
    {
      if (string.IsNullOrEmpty(connectionString))
      {
        throw new ApplicationException("Błędne dane do połączenia z bazą danych");
      }

      try
      {
        using (SqlConnection conn = new SqlConnection(connectionString))
        {
          conn.Open();
          string query = @"SELECT URL 
FROM ADRESY_WEBSERVICE_SLOWNIK 
WHERE KOD_ADRESU='BANKI_LISTA';";

          SqlCommand cmd = new SqlCommand(query, conn);
          // ExecuteScalar returns null when no row has KOD_ADRESU 'BANKI_LISTA'; with several
          // rows, only the first row's URL is used.
          Object fileUrl = cmd.ExecuteScalar();
          if (fileUrl != null)
          {
            return (string)fileUrl;
          }
          else
          {
            throw new ApplicationException("Brak adresu url w bazie danych");
          }
        }
      }
      catch (Exception)
      {
        // This catch also receives the missing-address exception above, so every failure here
        // reaches the caller as this one message.
        throw new ApplicationException("Błąd pobierania adresu url z bazy danych");
      }
    }

    public static string PobierzPlik(string url, Encoding encoding)
    {
      string result = "";
      try
      {
        // Setting this .NET Framework switch to false lets the HTTPS request use the operating
        // system's default TLS versions.
        AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
        HttpClient client = new HttpClient();
        // Blocks the calling thread until the download completes, and rethrows a failure directly
        // rather than wrapped.
        byte[] byteArray = client.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        result = encoding.GetString(byteArray);
      }
      catch (Exception)
      {
        throw new ApplicationException("Błąd pobierania danych z serwera ewib");
      }
      return result;
    }

    public static List<Banki.BankDane> ParsujListeBankow(string banki)
    {
      string[] rowsDelimiter = { "\r\n" };
      string[] partsDelimiter = { "\t" };
      List<Banki.BankDane> BankList = new List<Banki.BankDane>();
      // Lines end with CRLF and columns are tab-separated, so a file ending in CRLF yields a final
      // empty line.
      string[] lines = banki.Split(rowsDelimiter, StringSplitOptions.None);
      if (lines.Length > 0)
      {
        foreach (string line in lines)
        {
          string[] parts = line.Split(partsDelimiter, StringSplitOptions.None);
          // Lines with 32 or more columns are mapped, and extra columns are ignored.
          if (parts.Length >= 32)
          {

            Banki.BankDane bank = new Banki.BankDane()
            {
              NumerInstytucji = parts[0].Trim(),
              NazwaInstytucji = parts[1].Trim(),
              NazwaInstytucjiKrotka = parts[2].Trim(),
              WykorzystaneWyrozniki = parts[3].Trim(),
              NumerRozliczeniowy = parts[4].Trim(),
              NazwaOddzialu = parts[5].Trim(),
              TypOddzialu = parts[6].Trim(),
              Miejscowosc = parts[7].Trim(),
              Ulica = parts[8].Trim(),
              KodPocztowy = parts[9].Trim(),
              Poczta = parts[10].Trim(),
              NumerSkrytkiPocztowej = parts[11].Trim(),
              KodPocztowy2 = parts[12].Trim(),
              NieOpisano1 = parts[13].Trim(),
              Telefon = parts[14].Trim(),
              Telefon2 = parts[15].Trim(),
              Fax = parts[16].Trim(),
              Fax2 = parts[17].Trim(),
              DataZalozenia = parts[18].Trim(),
              BIC = parts[19].Trim(),
              BICSEPA = parts[20].Trim(),
              AdresInternetowy = parts[21].Trim(),
              Wojewodztwo = parts[22].Trim(),
              Powiat = parts[23].Trim(),
              KorespondencyjnyMiejscowosc = parts[24].Trim(),
              KorespondencyjnyUlica = parts[25].Trim(),
              KorespondencyjnyKodPocztowy = parts[26].Trim(),
              KorespondencyjnyMiejscowosc2 = parts[27].Trim(),
              NieOpisano2 = parts[28].Trim(),
              KorespondencyjnyKodPocztowy2 = parts[29].Trim(),
              NieOpisano3 = parts[30].Trim(),
              NieOpisano4 = parts[31].Trim()
            };
            BankList.Add(bank);
          }
          else if (BankList.Count == 0 & parts.Length < 32)
          {
            // Reached only for a short line before any bank was parsed, such as a shorter header.
            // Short lines after that, like the empty final line, are skipped.
            throw new ApplicationException("Błąd parsowania, nie zgadza się ilość kolumn");
          }
        }
      }
      else
      {
        throw new ApplicationException("Bląd parsowania, brak danych");
      }
      return BankList;
    }

    private static void EksportujDoTabeli(List<Banki.BankDane> data, string connectionString)
    {
      if (string.IsNullOrEmpty(connectionString))
      {
        throw new ApplicationException("Błędne dane do połączenia z bazą danych");
      }

      // An empty list is refused before truncation, so the existing rows stay in place.
      if (data.Count > 0)
      {
        try
        {
          using (SqlConnection conn = new SqlConnection(connectionString))
          {
            conn.Open();
            // The import table is emptied first, so after the inserts it holds only the freshly
            // downloaded list for the procedure below.
            string query = "TRUNCATE TABLE dbo.BANKI_IMP";
            SqlCommand cmd = new SqlCommand(query, conn);
            cmd.ExecuteNonQuery();



            string queryInsert = @"INSERT INTO dbo.BANKI_IMP([NAZWA], [NUMER_BANKU], [MIEJSCOWOSC], [ULICA_LOKAL], [KOD_POCZTOWY], [TEL], [ADRES_WWW], [SWIFT])
            VALUES (@nazwa,@numer,@miejscowosc,@ulica,@kod,@tel,@www,@swift);";

            foreach (var item in data)
            {
              cmd = new SqlCommand(queryInsert, conn);
              // Each value is cut to a fixed maximum, so a 120-character name keeps its first 100.
              // The fields are never null, because ParsujListeBankow fills them from trimmed split
              // parts.
              cmd.Parameters.AddWithValue("@nazwa", item.NazwaInstytucji.Length > 100 ? item.NazwaInstytucji.Substring(0, 100) : item.NazwaInstytucji);
              cmd.Parameters.AddWithValue("@numer", item.NumerRozliczeniowy.Length > 8 ? item.NumerRozliczeniowy.Substring(0, 8) : item.NumerRozliczeniowy);
              cmd.Parameters.AddWithValue("@miejscowosc", item.Miejscowosc.Length > 50 ? item.Miejscowosc.Substring(0, 50) : item.Miejscowosc);
              cmd.Parameters.AddWithValue("@ulica", item.Ulica.Length > 50 ? item.Ulica.Substring(0, 50) : item.Ulica);
              cmd.Parameters.AddWithValue("@kod", item.KodPocztowy.Length > 20 ? item.KodPocztowy.Substring(0, 20) : item.KodPocztowy);
              cmd.Parameters.AddWithValue("@tel", item.Telefon.Length > 50 ? item.Telefon.Substring(0, 50) : item.Telefon);
              cmd.Parameters.AddWithValue("@www", item.AdresInternetowy.Length > 50 ? item.AdresInternetowy.Substring(0, 50) : item.AdresInternetowy);
              cmd.Parameters.AddWithValue("@swift", item.BIC.Length > 20 ? item.BIC.Substring(0, 20) : item.BIC);
              cmd.ExecuteNonQuery();
            }

            cmd = new SqlCommand();
            cmd.Connection = conn;
            // The procedure runs only after every row is inserted, on the same open connection.
            cmd.CommandText = "dbo.SynchronizujListeBankow";
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
          }
        }
        catch (Exception)
        {
          // Any database error in the truncate, the inserts or the procedure call surfaces as this
          // single message, without the original exception.
          throw new ApplicationException("Błąd dodawania nowych danych do bazy danych");
        }
      }
      else
      {
        throw new ApplicationException("Brak danych do zapisu");
      }
    }
  }
}
