/*
 * Drives GUSCustomer calls that show PobierzGUSFrm modally. A background task waits for the
 * visible form and performs the simulated user action on the form's UI thread, while the test
 * thread makes the blocking call. The tests check the XML returned and remembered after a lookup,
 * and the value left after cancelling.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using CallaNor.GUSCustomerSite;
using Xunit;

namespace CallaNor.Tests
{
    /// <summary>
    /// Okno GUS pod Xvfb, usługa GUS ze stubs/gus.py (adres w App.config)
    /// </summary>
    public class GUSCustomerTests
    {
        /// <summary>
        /// Wywołuje funkcję tak jak program, a w otwartym oknie wykonuje działanie użytkownika
        /// </summary>
        private static string WOknie(Action<PobierzGUSFrm> uzytkownik, Func<string> wywolanie)
        {
            Task okno = Task.Run(() =>
            {
                PobierzGUSFrm form = null;
                // Polls up to 300 times every 100 ms, about 30 s. If no form appears, Invoke on
                // null throws, and okno.Wait reports that failure.
                for (int i = 0; i < 300 && form == null; i++)
                {
                    Thread.Sleep(100);
                    form = Application.OpenForms.OfType<PobierzGUSFrm>().FirstOrDefault(f => f.Visible);
                }
                // Invoke runs the action on the thread that owns the form's controls.
                form.Invoke(uzytkownik, form);
            });
            // Returns only after the dialog closes; Wait then rethrows any failure from the task.
            string wynik = wywolanie();
            okno.Wait();
            return wynik;
        }

        private static void Kliknij(Form form, string przycisk)
        {
            ((Button)form.Controls[przycisk]).PerformClick();
        }

        [Fact]
        public void PobranieDanychPoNip()
        {
            // "PL 123-456-32-18" reaches the service as "1234563218".
            string xml = WOknie(f => Kliknij(f, "btnPobierz"), () => GUSCustomer.PobierzGUSNip("PL 123-456-32-18"));
            XElement dane = XElement.Parse(xml).Element("dane");
            Assert.Equal("1234563218", (string)dane.Element("Nip"));
            Assert.StartsWith("PRZEDSIĘBIORSTWO HANDLOWE \"ŻUBR\"", (string)dane.Element("Nazwa"));

            WOknie(f => Kliknij(f, "btnPobierz"), () => { GUSCustomer.PobierzGUSoknoEdycja("123 456 32 18"); return null; });
            Assert.Equal(xml, GUSCustomer.PobierzGUSwartosc());
        }

        [Fact]
        public void NieznanyNipIAnulowanie()
        {
            string komunikat = null;
            WOknie(f =>
            {
                f.txtNIP.Text = "111-111-11-11";
                Kliknij(f, "btnPobierz");
                komunikat = f.Controls["lblKomunikat"].Text;
                // A failed lookup leaves the dialog open, so Anuluj is what closes it.
                Kliknij(f, "btnAnuluj");
            }, () => { GUSCustomer.PobierzGUSokno(); return null; });

            Assert.StartsWith("Nie znaleziono podmiotu", komunikat);
            // After cancelling, the remembered value is the EXIT message instead of data.
            Assert.Equal("<GROUP><KOMUNIKAT>EXIT</KOMUNIKAT></GROUP>", GUSCustomer.PobierzGUSwartosc());
        }
    }
}
