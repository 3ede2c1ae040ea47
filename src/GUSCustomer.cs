using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using CallaNor.GUSCustomerSite;
using System.Threading;

namespace CallaNor
{
    /// <summary>
    /// Klasa służąca do inicjacji pobierania danych z systemu GUS funkcją oraz edycją kontrahenta na podstawie danych z GUS i tym podobnych
    /// </summary>
    public static class GUSCustomer
    {
        /// <summary>
        /// A ThreadStatic initializer runs only on the first thread that uses the class. On other
        /// threads, the field starts as null until a method assigns it.
        /// </summary>
        [ThreadStatic]
        private static string XmlDoc = "<GROUP><KOMUNIKAT>EXIT</KOMUNIKAT></GROUP>";

        /// <summary>
        /// Wewnętrzna klasa wykonująca właściwe zadania w osobnym wątku
        /// </summary>
        private class GUSCustomerInnerThread
        {
            /// <summary>
            /// These fields are written on the helper STA thread and read back on the calling
            /// thread after Join.
            /// </summary>
            private volatile string _XmlDoc = null;
            private volatile string _nip = null;

            public string PobierzGUSNip(string nip)
            {
                // The EXIT message is returned whenever the dialog closes without OK.
                string XmlDoc = "<GROUP><KOMUNIKAT>EXIT</KOMUNIKAT></GROUP>";
                _nip = nip;

                try
                {
                    using (PobierzGUSFrm GUSForm = new PobierzGUSFrm())
                    {
                        // With a null or empty NIP, the form opens with the field blank.
                        if (!string.IsNullOrEmpty(_nip))
                        {
                            GUSForm.txtNIP.Text = GUSForm.OczyscNip(_nip);
                        }
                        if (GUSForm.ShowDialog() == DialogResult.OK)
                        {
                            XmlDoc = GUSForm.XmlDoc;
                        }
                        else
                        {
                            XmlDoc = "<GROUP><KOMUNIKAT>EXIT</KOMUNIKAT></GROUP>";
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception from creating or showing the form is turned into an XML
                    // message, so callers always get a document back.
                    XmlDoc = "<GROUP><KOMUNIKAT>Podano niepoprawne dane kontrahenta.</KOMUNIKAT></GROUP>";
                }

                return XmlDoc;
            }

            public string PobierzGUSNipSTA(string nip)
            {
                _XmlDoc = null;
                _nip = nip;

                // Windows Forms dialogs need a single-threaded apartment. On an MTA caller, the
                // dialog runs on its own STA thread.
                if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                {
                    Thread WinFormsThread = new Thread(new ThreadStart(PobierzGUSNipThreadMethod));
#pragma warning disable CA1416 // Ta wartość wywołania jest uszkodzona na platformie: „Linux”
                    WinFormsThread.SetApartmentState(ApartmentState.STA);
#pragma warning restore CA1416 // Ta wartość wywołania jest uszkodzona na platformie: „Linux”
                    WinFormsThread.Start();
                    // Join blocks the caller until the user closes the dialog, so the call stays
                    // synchronous.
                    WinFormsThread.Join();
                }
                else
                {
                    // If the caller is already STA, the dialog runs inline on this thread.
                    PobierzGUSNipThreadMethod();
                }
                // This value is set by PobierzGUSNipThreadMethod, whether it ran on the helper
                // thread or inline.
                return _XmlDoc;
            }

            private void PobierzGUSNipThreadMethod()
            {
                _XmlDoc = PobierzGUSNip(_nip);
            }
        }

        /// <summary>
        /// Funkcja pobiera dane podmiotu z systemu REGON GUS na podstawie NIP
        /// </summary>
        /// <param name="nip">NIP podmiotu</param>
        /// <returns>dane zwracane w formacie XML</returns>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        public static string PobierzGUSNip([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]string nip)
        {
            try
            {
                // A new inner object is used for each call, so its fields are not shared between
                // concurrent calls.
                XmlDoc = new GUSCustomerInnerThread().PobierzGUSNipSTA(nip);
            }
            catch (Exception)
            {
                XmlDoc = "<GROUP><KOMUNIKAT>Podano niepoprawne dane kontrahenta.</KOMUNIKAT></GROUP>";
            }

            return XmlDoc;
        }

        /// <summary>
        /// Otwiera okno pobierania danych z GUS bez podanego NIP i zapamiętuje wynik
        /// </summary>
        public static void PobierzGUSokno()
        {
            // Passing null opens the dialog with no NIP filled in.
            XmlDoc = GUSCustomer.PobierzGUSNip(null);
        }

        /// <summary>
        /// Otwiera okno pobierania danych z GUS dla podanego NIP i zapamiętuje wynik
        /// </summary>
        public static void PobierzGUSoknoEdycja(string nip)
        {
            XmlDoc = GUSCustomer.PobierzGUSNip(nip);
        }

        /// <summary>
        /// Funkcja zwraca ostatnio pobrane dane w formacie XML
        /// </summary>
        /// <returns>dane w formacie XML</returns>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        public static string PobierzGUSwartosc()
        {
            // Returns the last result stored on the calling thread only.
            return XmlDoc;
        }
    }
}
