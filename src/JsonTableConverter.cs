/*
 * Provides two string-returning entry points, marshalled as ANSI strings, that move JSON into and
 * out of a SQL Server table of key/value rows. Writing parses the packed connection text with
 * KreatorConnectionString and ensures the five-column table exists, creating it when absent. It
 * then flattens the JSON through JsonToTableConverter and inserts the rows in one transaction.
 * Reading checks the table, loads the rows of one session GUID and rebuilds JSON with
 * JsonFromTableConverter. Failures inside are ApplicationExceptions, returned to the caller as
 * message text rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Runtime.InteropServices;

namespace CallaNor
{
  public static class JsonTableConverter
  {
    /// <summary>
    /// Returns an empty string on success and the exception message on any failure, so callers must
    /// treat a non-empty result as an error.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPStr)]
    public static string ConvertJSONtoTable(string connectionString, string sessionGUID, string json, string tableName, string separator)
    {
      try
      {
        // Rejects null or empty arguments and a separator longer than one character; tableName is
        // not checked here.
        if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(sessionGUID) || string.IsNullOrEmpty(json) || string.IsNullOrEmpty(separator) || separator.Length > 1)
        {
          throw new ApplicationException("Niewłaściwy argument funkcji, akceptuje niezerowe parametry oraz jeden znak separatora");
        }

        Banki.KreatorConnectionString cs = new Banki.KreatorConnectionString(connectionString);

        if (!TableExists(cs.ConnectionString, tableName))
        {
          CreateTable(cs.ConnectionString, tableName);
        }

        var result = JsonTableConverterAddons.JsonToTableConverter.Convert(json, separator, sessionGUID);

        // JSON that yields no leaf values writes nothing, though the table may already have been
        // created above.
        if (result.Count > 0)
        {
          AddToTable(cs.ConnectionString, tableName, result);
        }
      }
      catch (Exception ex)
      {
        return ex.Message;
      }
      return "";
    }

    /// <summary>
    /// Returns the JSON text on success and the message prefixed with "ERROR " on failure, which is
    /// how callers tell the two apart.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPStr)]
    public static string ConvertTableToJSON(string connectionString, string sessionGUID, string json, string tableName, string separator)
    {
      try
      {
        if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(sessionGUID) || string.IsNullOrEmpty(separator) || separator.Length > 1)
        {
          throw new ApplicationException("Niewłaściwy argument funkcji, akceptuje niezerowe parametry oraz jeden znak separatora");
        }

        Banki.KreatorConnectionString kcs = new Banki.KreatorConnectionString(connectionString);
        if (TableExists(kcs.ConnectionString, tableName))
        {
          List<JsonTableConverterAddons.TableRow> tableData = ReadFromTable(kcs.ConnectionString, tableName, sessionGUID, separator);
          return JsonTableConverterAddons.JsonFromTableConverter.Convert(tableData, separator);
        }
        else
        {
          throw new ApplicationException("Nie istnieje tabela z której próbowano czytać dane");
        }
      }
      catch (Exception ex)
      {
        return "ERROR " + ex.Message;
      }
    }

    /// <summary>
    /// Makes a bracket-delimited identifier and doubles any closing bracket, so "a]b" becomes
    /// "[a]]b]" and a null name gives "[]".
    /// </summary>
    private static string QuoteTableName(string tableName)
    {
      return "[" + (tableName ?? "").Replace("]", "]]") + "]";
    }

    private static bool TableExists(string connectionString, string tableName)
    {
      try
      {
        using (SqlConnection conn = new SqlConnection(connectionString))
        {
          conn.Open();
          // OBJECT_ID yields NULL for an unknown name. ExecuteScalar then returns DBNull, whose
          // ToString is empty, so the method returns false.
          string query = "SELECT OBJECT_ID(@tableName)";

          SqlCommand command = new SqlCommand(query, conn);
          command.Parameters.AddWithValue("@tableName", tableName);

          string result = command.ExecuteScalar().ToString();

          if (!string.IsNullOrEmpty(result))
          {
            // An existing table with a different layout is rejected rather than used, so reads and
            // writes never run against unexpected columns.
            if (!TableDefinitionOK(conn, tableName))
            {
              throw new ApplicationException("Różnice w definicji tabeli");
            }
            return true;
          }
          return false;
        }
      }
      catch (ApplicationException)
      {
        // ApplicationException from the layout check passes through unchanged; other errors are
        // wrapped with a context message.
        throw;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Błąd przy sprawdzaniu czy tabela istnieje", ex);
      }
    }

    private static bool TableDefinitionOK(SqlConnection connection, string tableName)
    {
      // Columns are matched by TABLE_NAME only, so the check finds them only for a bare name
      // without brackets or schema prefix.
      string query = @"SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.columns WHERE TABLE_NAME = @tableName ORDER BY ORDINAL_POSITION";
      SqlCommand command = new SqlCommand(query, connection);
      command.Parameters.AddWithValue("@tableName", (object)tableName ?? DBNull.Value);
      SqlDataReader reader = command.ExecuteReader();
      Dictionary<string, string> tableStructure = new Dictionary<string, string>();
      while (reader.Read())
      {
        tableStructure.Add(reader.GetString(0), reader.GetString(1));
      }
      reader.Close();

      // Needs exactly five columns whose DATA_TYPE equals the TableRow type constants. DATA_TYPE
      // holds the base type without a length, so char(40) and varchar(MAX) from CreateTable
      // compare equal to "char" and "varchar".
      if (tableStructure.Count == 5)
      {
        if (tableStructure["IDN"] == JsonTableConverterAddons.TableRow.IDN_Type &&
          tableStructure["GUID"] == JsonTableConverterAddons.TableRow.GUID_Type &&
          tableStructure["Wiersz"] == JsonTableConverterAddons.TableRow.Wiersz_Type &&
          tableStructure["Parametr"] == JsonTableConverterAddons.TableRow.Parametr_Type &&
          tableStructure["Wartosc"] == JsonTableConverterAddons.TableRow.Wartosc_Type)
        {
          return true;
        }
      }
      return false;
    }

    private static void CreateTable(string connectionString, string tableName)
    {
      try
      {
        using (SqlConnection conn = new SqlConnection(connectionString))
        {
          conn.Open();
          // Type names come from TableRow so the new table passes TableDefinitionOK. IDN is an
          // identity key, which is why inserts leave it out.
          string query = @"CREATE TABLE " + QuoteTableName(tableName) + @" 
(
 IDN      " + JsonTableConverterAddons.TableRow.IDN_Type + @" NOT NULL PRIMARY KEY IDENTITY, 
 GUID     " + JsonTableConverterAddons.TableRow.GUID_Type + @"(40)  NOT NULL, 
 Wiersz   " + JsonTableConverterAddons.TableRow.Wiersz_Type + @"  NOT NULL, 
 Parametr " + JsonTableConverterAddons.TableRow.Parametr_Type + @"(MAX)  NOT NULL, 
 Wartosc  " + JsonTableConverterAddons.TableRow.Wartosc_Type + @"(MAX)  NOT NULL);";

          SqlCommand command = new SqlCommand(query, conn);
          command.ExecuteNonQuery();
        }
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Błąd przy tworzeniu tabeli", ex);
      }
    }

    private static int AddToTable(string connectionString, string tableName, List<JsonTableConverterAddons.TableRow> items)
    {
      using (SqlConnection conn = new SqlConnection(connectionString))
      {
        SqlTransaction transaction = null;
        try
        {
          conn.Open();
          string query = @"INSERT INTO " + QuoteTableName(tableName) + @"(GUID,Wiersz,Parametr,Wartosc) VALUES (@GUID,@Wiersz,@Parametr,@Wartosc)";
          // All rows share one transaction, so either every flattened value is stored or, after a
          // rollback, none is.
          transaction = conn.BeginTransaction();

          int rowsAffected = 0;
          foreach (var item in items)
          {
            SqlCommand command = new SqlCommand(query, conn);
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@GUID", item.GUID);
            command.Parameters.AddWithValue("@Wiersz", item.Wiersz);
            command.Parameters.AddWithValue("@Parametr", item.Parametr);
            command.Parameters.AddWithValue("@Wartosc", item.Wartosc);
            rowsAffected += command.ExecuteNonQuery();
          }
          transaction.Commit();
          return rowsAffected;
        }
        catch (Exception ex)
        {
          // The ApplicationException thrown after a successful rollback is rethrown as is by the
          // next catch. Only an exception from Rollback itself reaches the last catch and gets the
          // partial-write message.
          try
          {
            transaction?.Rollback();
            throw new ApplicationException("Bład zapisu do tabeli, cofnięto transakcję", ex);
          }
          catch (ApplicationException)
          {
            throw;
          }
          catch (Exception exc)
          {
            throw new ApplicationException("Błąd zapisu do tabeli, częściowo zapisano rekordy, nie cofnięto transakcji", exc);
          }
        }
      }
    }

    private static List<JsonTableConverterAddons.TableRow> ReadFromTable(string connectionString, string tableName, string sessionGUID, string separator)
    {
      List<JsonTableConverterAddons.TableRow> tableRows = new List<JsonTableConverterAddons.TableRow>();
      try
      {
        using (SqlConnection conn = new SqlConnection(connectionString))
        {
          conn.Open();
          // Rows are filtered by session GUID alone; one table can hold rows of many sessions side
          // by side.
          string query = "SELECT IDN, GUID, Wiersz, Parametr, Wartosc FROM " + QuoteTableName(tableName) + " WHERE GUID=@GUID;";
          SqlCommand command = new SqlCommand(query, conn);
          command.Parameters.AddWithValue("@GUID", sessionGUID);
          SqlDataReader reader = command.ExecuteReader();
          while (reader.Read())
          {
            // Reader columns follow the SELECT order, which matches the TableRow constructor: IDN,
            // GUID, Wiersz, Parametr, Wartosc.
            tableRows.Add(new JsonTableConverterAddons.TableRow(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4)));
          }
          reader.Close();

          // An unknown GUID is an error rather than an empty JSON array.
          if (tableRows.Count == 0)
          {
            throw new ApplicationException("Brak danych dla wybranego GUID");
          }
        }
      }
      catch (ApplicationException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Błąd przy odczycie danych z tabeli", ex);
      }

      return tableRows;
    }
  }
}
