/*
 * Tests HandleException: program names looked up by number, a response XML for an error message,
 * and writes to the Application event log. An unknown number gives an empty name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CallaNor.Tests
{
    public class HandleExceptionTests
    {
        [Fact]
        public void NazwaProgramuIXmlBledu()
        {
            Assert.Equal("RALSAVEL Mag", HandleException.GetProgramName(3));
            Assert.Equal("", HandleException.GetProgramName(8));

            // The message contains < and &, and parsing it back proves they were escaped in the
            // generated XML.
            XElement xml = XElement.Parse(HandleException.GenerujErrorXml("Błąd <zapisu> & inne"));
            Assert.Equal("response", xml.Name.LocalName);
            Assert.Equal("Błąd <zapisu> & inne", (string)xml.Element("statusDescription"));
            Assert.Equal("error", (string)xml.Element("statusCode"));
        }

        [Fact]
        public void ZapisDoDziennikaZdarzen()
        {
            // Dziennik zdarzeń Mono w katalogu: MONO_EVENTLOG_TYPE=local:<katalog>
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            string tekst = "Wpis testowy " + Guid.NewGuid();
            HandleException.SaveToEventLog(tekst, EventLogEntryType.Warning);
            // Bez zarządzanego programu startowego (tu: xunit) GetEntryAssembly() daje null
            HandleException.SaveToEventLog(new InvalidOperationException("Błąd testowy"));

            using (EventLog dziennik = new EventLog("Application"))
            {
                // Entries are read in write order: the plain text first, the exception second.
                EventLogEntry[] wpisy = dziennik.Entries.Cast<EventLogEntry>().ToArray();
                Assert.Equal(2, wpisy.Length);
                Assert.Equal(tekst, wpisy[0].Message);
                Assert.Equal("CallaNor", wpisy[0].Source);
                Assert.Equal(EventLogEntryType.Warning, wpisy[0].EntryType);
                // Exception entries start with "Opis problemu:" and the exception message, and
                // they are written as Error.
                Assert.StartsWith("Opis problemu:\nBłąd testowy", wpisy[1].Message);
                Assert.Equal(EventLogEntryType.Error, wpisy[1].EntryType);
            }
        }
    }
}
