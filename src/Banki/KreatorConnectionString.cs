/*
 * Builds a SQL Server connection string with SqlConnectionStringBuilder, either from a packed
 * comma-separated text or from four separate values. Both paths keep the parts in the public
 * properties and leave the result in ConnectionString. Windows integrated security is used when no
 * user is given, and SQL login otherwise.
 */
using System;
using System.Data.SqlClient;

namespace CallaNor.Banki
{
  public class KreatorConnectionString
  {
    public string Serwer { get; set; }
    public string BazaDanych { get; set; }
    public string Uzytkownik { get; set; }
    public string Haslo { get; set; }
    public string ConnectionString { get; set; }
    public SqlConnectionStringBuilder ConnStringBuilder { get; set; }

    public KreatorConnectionString(string connString)
		{
      try
      {
        // Only the text before the first ';' is used, and it must hold at least four
        // comma-separated parts: server, database, user, password. For example "SRV1,DB1,," splits
        // into four parts with an empty user, so integrated security is chosen. Fewer parts raise
        // an index error, which becomes the ApplicationException below.
        string[] db = connString.Split(';');
        string[] arr = db[0].Split(',');
        Serwer = arr[0];
        BazaDanych = arr[1];
        Uzytkownik = arr[2];
        Haslo = arr[3];
        ConnStringBuilder = new SqlConnectionStringBuilder();
        if (string.IsNullOrEmpty(Uzytkownik))
        {
          //Uwierzytelnienie standardowe
          ConnStringBuilder.DataSource = Serwer;
          ConnStringBuilder.InitialCatalog = BazaDanych;
          ConnStringBuilder.ApplicationName = "CallaNor";
          ConnStringBuilder.IntegratedSecurity = true;
        }
        else
        {
          //Uwierzytelnienie przekazane w argumentach
          ConnStringBuilder.DataSource = Serwer;
          ConnStringBuilder.InitialCatalog = BazaDanych;
          ConnStringBuilder.UserID = Uzytkownik;
          ConnStringBuilder.Password = Haslo;
          ConnStringBuilder.ApplicationName = "CallaNor";
        }
        ConnectionString = ConnStringBuilder.ConnectionString;
      }
      catch (Exception)
      {
        // Every failure, a null argument included, surfaces with this one message and no inner
        // exception.
        throw new ApplicationException("Błędny connection string");
      }
    }

    public KreatorConnectionString(string serwer, string bazaDanych, string uzytkownik, string haslo)
		{
      Serwer = serwer;
      BazaDanych = bazaDanych;
      Uzytkownik = uzytkownik;
      Haslo = haslo;
      Generuj(Serwer, BazaDanych, Uzytkownik, Haslo);
    }

    private void Generuj(string serwer, string bazaDanych, string uzytkownik, string haslo)
    {
      if (string.IsNullOrEmpty(bazaDanych) || string.IsNullOrEmpty(serwer))
      {
        throw new ApplicationException("Brak nazwy serwera i bazy danych");
      }

      SqlConnectionStringBuilder cs = new SqlConnectionStringBuilder();
      cs.DataSource = serwer;
      cs.InitialCatalog = bazaDanych;

      // Unlike the packed-text constructor, this path uses integrated security when either the
      // user or the password is empty. It sets no ApplicationName and leaves ConnStringBuilder
      // unset.
      if (string.IsNullOrEmpty(haslo) || string.IsNullOrEmpty(uzytkownik))
      {
        cs.IntegratedSecurity = true;
      }
      else
      {
        cs.UserID = uzytkownik;
        cs.Password = haslo;
        cs.IntegratedSecurity = false;
      }
      ConnectionString = cs.ConnectionString;
    }
  }
}
