/*
 * Looks up one entity by NIP in three SOAP calls: log in with the configured key to get a session
 * id, search with that id, and log out in a finally block. Wywolaj builds a SOAP 1.2 envelope with
 * To and Action addressing headers and posts it synchronously through one shared HttpClient. It
 * then cuts the envelope out of a possibly multipart body and returns the text of the element
 * named after the operation plus "Result". The address falls back to the public endpoint when the
 * setting is missing; the key has no fallback.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CallaNor.GUSCustomerSite
{
    /// <summary>
    /// Klient usługi BIR1 rejestru REGON GUS (SOAP 1.2 z nagłówkami WS-Addressing).
    /// Adres usługi i klucz użytkownika są ustawieniami programu (appSettings): GUSAdresUslugi, GUSKluczUzytkownika.
    /// </summary>
    public class UslugaBIR
    {
        private const string DomyslnyAdres = "https://wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc";
        private static readonly XNamespace ns = "http://CIS/BIR/PUBL/2014/07";
        private static readonly XNamespace nsDane = "http://CIS/BIR/PUBL/2014/07/DataContract";
        private static readonly XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace wsa = "http://www.w3.org/2005/08/addressing";
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Settings are read once per instance, when it is constructed.
        /// </summary>
        private readonly string adres = ConfigurationManager.AppSettings["GUSAdresUslugi"] ?? DomyslnyAdres;
        private readonly string klucz = ConfigurationManager.AppSettings["GUSKluczUzytkownika"];

        /// <summary>
        /// Pobiera dane podmiotu o podanym NIP
        /// </summary>
        /// <returns>dane podmiotu w formacie XML zwróconym przez usługę</returns>
        public string SzukajPoNip(string nip)
        {
            // Login sends no sid header; an empty or missing result stops before any search.
            string sid = Wywolaj("Zaloguj", new XElement(ns + "pKluczUzytkownika", klucz), null);
            if (string.IsNullOrEmpty(sid))
            {
                throw new ApplicationException("Usługa GUS odrzuciła klucz użytkownika");
            }

            try
            {
                // The result text is itself an XML document, so it is parsed a second time here.
                string dane = Wywolaj("DaneSzukajPodmioty", new XElement(ns + "pParametryWyszukiwania", new XElement(nsDane + "Nip", nip)), sid);
                // An ErrorCode element in no namespace anywhere in the data counts as a failure.
                // Its sibling ErrorMessagePl supplies the message, or else "Błąd usługi GUS"
                // followed by the code.
                XElement blad = XDocument.Parse(dane).Descendants("ErrorCode").FirstOrDefault();
                if (blad != null)
                {
                    throw new ApplicationException((string)blad.Parent.Element("ErrorMessagePl") ?? "Błąd usługi GUS " + blad.Value);
                }
                return dane;
            }
            finally
            {
                // Runs whether the search returned or threw, so the session is closed in both
                // cases.
                Wywolaj("Wyloguj", new XElement(ns + "pIdentyfikatorSesji", sid), sid);
            }
        }

        private string Wywolaj(string operacja, XElement parametr, string sid)
        {
            XElement koperta = new XElement(soap + "Envelope",
                new XElement(soap + "Header",
                    new XElement(wsa + "To", adres),
                    new XElement(wsa + "Action", ns.NamespaceName + "/IUslugaBIRzewnPubl/" + operacja)),
                new XElement(soap + "Body", new XElement(ns + operacja, parametr)));

            using (HttpRequestMessage zadanie = new HttpRequestMessage(HttpMethod.Post, adres))
            {
                zadanie.Content = new StringContent(koperta.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
                if (sid != null)
                {
                    zadanie.Headers.Add("sid", sid);
                }
                // Blocks on the async call; ConfigureAwait(false) keeps the continuation off the
                // caller's synchronization context, so waiting from the UI thread does not
                // deadlock. The HTTP status is not checked here; it only appears in the error
                // below.
                HttpResponseMessage odpowiedz = client.SendAsync(zadanie).ConfigureAwait(false).GetAwaiter().GetResult();
                string tekst = Encoding.UTF8.GetString(odpowiedz.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult());

                // Usługa opakowuje odpowiedź w MTOM (multipart), więc koperta jest wyjmowana z treści.
                Match m = Regex.Match(tekst, @"<(\w+:)?Envelope[\s\S]*</(\w+:)?Envelope>");
                // The pattern matches, with any prefix, from the first Envelope start tag to the
                // last end tag. The result element is then found by local name only, e.g.
                // DaneSzukajPodmiotyResult.
                XElement wynik = m.Success ? XDocument.Parse(m.Value).Descendants().FirstOrDefault(e => e.Name.LocalName == operacja + "Result") : null;
                if (wynik == null)
                {
                    throw new ApplicationException("Brak poprawnej odpowiedzi usługi GUS (" + (int)odpowiedz.StatusCode + ")");
                }
                return wynik.Value;
            }
        }
    }
}
