/*
 * Tests PobierzBanki, which imports a bank list into dbo.BANKI through a
 * "server,database,user,password" connection string, parses the tab-separated list, and validates
 * that string through KreatorConnectionString.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace CallaNor.Tests
{
    public class PobierzBankiTests
    {
        /// <summary>
        /// Baza stand-in z stubs/sqlserver.py (stubs/run), adres pliku rejestru ustawiony w ADRESY_WEBSERVICE_SLOWNIK
        /// </summary>
        internal const string Polaczenie = "localhost,CallaNor,sa,haslo";

        [Fact]
        public void AktualizacjaListyBankow()
        {
            // Running the update twice must succeed both times, and the table holds 5 rows
            // afterwards.
            Assert.Equal("", PobierzBanki.AktualizujTabeleBankow(Polaczenie));
            Assert.Equal("", PobierzBanki.AktualizujTabeleBankow(Polaczenie));

            using (SqlConnection conn = new SqlConnection(new Banki.KreatorConnectionString(Polaczenie).ConnectionString))
            {
                conn.Open();
                Assert.Equal(5, new SqlCommand("SELECT COUNT(*) FROM dbo.BANKI", conn).ExecuteScalar());
                SqlDataReader bank = new SqlCommand("SELECT NAZWA, MIEJSCOWOSC, SWIFT FROM dbo.BANKI WHERE NUMER_BANKU = '40500061'", conn).ExecuteReader();
                Assert.True(bank.Read());
                Assert.Equal("Bank Gospodarczy Śląsk S.A.", bank.GetString(0));
                Assert.Equal("Żywiec", bank.GetString(1));
                Assert.Equal("BGSLPLPK", bank.GetString(2));
            }
        }

        [Fact]
        public void BledneDaneWejsciowe()
        {
            // Builds one line of 32 fields, "pole0" to "pole31".
            string wiersz = string.Join("\t", Enumerable.Range(0, 32).Select(i => "pole" + i));
            // The settlement number comes from field 4. A short line after a full one is skipped,
            // so exactly one bank results.
            Assert.Equal("pole4", PobierzBanki.ParsujListeBankow(wiersz + "\r\nkrótki\twiersz\r\n").Single().NumerRozliczeniowy);
            // A short first line makes the whole parse throw instead.
            ApplicationException ex = Assert.Throws<ApplicationException>(() => PobierzBanki.ParsujListeBankow("Nagłówek\tpliku\r\n" + wiersz + "\r\n"));
            Assert.Equal("Błąd parsowania, nie zgadza się ilość kolumn", ex.Message);

            // Only two parts: the update returns the message as text instead of throwing.
            Assert.Equal("Błędny connection string", PobierzBanki.AktualizujTabeleBankow("localhost,CallaNor"));
            ex = Assert.Throws<ApplicationException>(() => new Banki.KreatorConnectionString("", "CallaNor", "sa", "haslo"));
            Assert.Equal("Brak nazwy serwera i bazy danych", ex.Message);
            // Empty user and password switch to integrated security.
            Assert.True(new Banki.KreatorConnectionString("localhost,CallaNor,,").ConnStringBuilder.IntegratedSecurity);
        }
    }
}
