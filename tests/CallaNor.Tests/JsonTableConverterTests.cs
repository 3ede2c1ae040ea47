/*
 * Round-trips JSON through a SQL Server table: ConvertJSONtoTable flattens an array of objects
 * into rows tagged with a guid using separator "|", and ConvertTableToJSON rebuilds it. An empty
 * string means success. Random table names keep runs from colliding, and the connection string
 * comes from PobierzBankiTests.
 */
using System;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CallaNor.Tests
{
    public class JsonTableConverterTests
    {
        private static string NowaNazwa(string poczatek)
        {
            // Format "N" gives 32 hex digits without dashes; the first 8 make a short unique
            // suffix, e.g. "Json_" plus 8 characters.
            return poczatek + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void JsonDoTabeliIZPowrotem()
        {
            string tabela = NowaNazwa("Json_");
            string guid = Guid.NewGuid().ToString();
            string json = @"[{""a"":{""b"":""x"",""c"":""1""},""e"":{},""f"":[]},{""a"":{""b"":""żółw""},""items"":[{""name"":""n""}]}]";

            Assert.Equal("", JsonTableConverter.ConvertJSONtoTable(PobierzBankiTests.Polaczenie, guid, json, tabela, "|"));
            string wynik = JsonTableConverter.ConvertTableToJSON(PobierzBankiTests.Polaczenie, guid, "", tabela, "|");

            // Pusty obiekt i pusta tablica wracają jako tekst JSON.
            // Indeksy tablic wewnątrz wiersza nie są zapisywane: items[0].name wraca jako items.name
            JToken oczekiwany = JToken.Parse(@"[{""a"":{""b"":""x"",""c"":""1""},""e"":""{}"",""f"":""[]""},{""a"":{""b"":""żółw""},""items"":{""name"":""n""}}]");
            Assert.True(JToken.DeepEquals(oczekiwany, JToken.Parse(wynik)), wynik);
        }

        [Fact]
        public void BledyTabeliIArgumentow()
        {
            // Text-returning errors: a missing table gives "ERROR Nie istnieje tabela", and JSON
            // "[1]" with separator "||" gives an argument error.
            Assert.StartsWith("ERROR Nie istnieje tabela", JsonTableConverter.ConvertTableToJSON(PobierzBankiTests.Polaczenie, "g", "", NowaNazwa("Brak_"), "|"));
            Assert.StartsWith("Niewłaściwy argument funkcji", JsonTableConverter.ConvertJSONtoTable(PobierzBankiTests.Polaczenie, "g", "[1]", NowaNazwa("Json_"), "||"));

            string innaTabela = NowaNazwa("Inna_");
            using (SqlConnection conn = new SqlConnection(new Banki.KreatorConnectionString(PobierzBankiTests.Polaczenie).ConnectionString))
            {
                conn.Open();
                // Pre-creates a table with an unrelated column so both directions hit a definition
                // mismatch. ConvertJSONtoTable returns the message bare, while ConvertTableToJSON
                // prefixes "ERROR ".
                new SqlCommand("CREATE TABLE " + innaTabela + " (Kolumna int)", conn).ExecuteNonQuery();
            }
            Assert.Equal("Różnice w definicji tabeli", JsonTableConverter.ConvertJSONtoTable(PobierzBankiTests.Polaczenie, "g", @"[{""a"":""1""}]", innaTabela, "|"));
            Assert.Equal("ERROR Różnice w definicji tabeli", JsonTableConverter.ConvertTableToJSON(PobierzBankiTests.Polaczenie, "g", "", innaTabela, "|"));
        }
    }
}
