using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using OfficeOpenXml;
using System.IO;
using System.Data.SqlTypes;
using OfficeOpenXml.Drawing.Chart;
using System.Drawing;
using System.Windows.Forms;

namespace CallaNor
{
    /// <summary>
    /// Shared per-thread state for building one workbook. Calls must follow this order on one
    /// thread: UtworzPlikExcel, then UtworzArkuszExcel, then cell and chart writes, then
    /// ZapiszArkuszExcel.
    /// </summary>
    public static class ExportExcel
    {
        //specyficzne zmienne wymagane do obsługnia Excela
        [ThreadStatic]
        public static ExcelWorksheet workBook;
        /// <summary>
        /// With ThreadStatic, each thread sees its own copy of these fields. A workbook started on
        /// one thread is invisible to calls made from another thread.
        /// </summary>
        [ThreadStatic]
        public static FileInfo newFile;
        [ThreadStatic]
        public static ExcelPackage package;
        [ThreadStatic]
        public static ExcelWorksheet workSheet;

        /// <summary>
        /// Tworzy wewnątrz skoroszytu arkusz o wskaznaej nazwie
        /// </summary>
        /// <param name="nazwaArkusza">nazwa tworzonego arkusza</param>
        public static void UtworzArkuszExcel(string nazwaArkusza)
        {
            try
            {
                // A further sheet of the same file goes into the package already open for it.
                if (package == null || package.File != newFile)
                {
                    package = new ExcelPackage(newFile);
                }
                workBook = package.Workbook.Worksheets.Add(nazwaArkusza);
                // After this line, workBook and workSheet point to the same sheet. The cell
                // writers use workBook, while the chart methods use workSheet.
                workSheet = package.Workbook.Worksheets[nazwaArkusza];

                package.Workbook.Properties.Title = "Eksport danych z RALSAVEL Mag";
                package.Workbook.Properties.Subject = "Eksport danych z RALSAVEL Mag";
                package.Workbook.Properties.Comments = "Dane zostały przygotowane z systemu RALSAVEL Mag marki RALSAVEL ERP www.erp.example";
                package.Workbook.Properties.Company = "Syvafen Business Solutions S.A. - RALSAVEL ERP";
                package.Workbook.Properties.HyperlinkBase = new Uri(@"http://www.erp.example");
            }
            catch
            {
                // A failure here only shows a warning. The static fields may then still hold a
                // previous package or sheet.
                MessageBox.Show("Nie udało się utworzyć arkusza na dysku.", "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Ustawia nowy arkusz jako aktywny - zmienia obiekty workSheet i workBook
        /// </summary>
        /// <param name="nazwaArkusza">nwa arkusza do ustawienia </param>
        public static void IniciujNowyArkusz(string nazwaArkusza)
        {
            try
            {
                // Both change here, so the cell writers and the chart methods use the new sheet.
                workSheet = package.Workbook.Worksheets[nazwaArkusza];
                workBook = workSheet;
            }
            catch
            {
                MessageBox.Show("Nie udało się zainicjować nowego arkusza w skoroszycie.", "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Tworzy pusty (lub nadpisuje istniejący) plik XLSX
        /// </summary>
        /// <param name="sciezka">ścieżka do pliku</param>
        /// <returns>pusty tekst lub komunikat błędu</returns>
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string UtworzPlikExcel([MarshalAs(UnmanagedType.LPStr)]string sciezka)
        {
            try
            {
                // The path is only stored here. The file itself is written later, by package.Save
                // in ZapiszArkuszExcel.
                newFile = new FileInfo(sciezka);
                if (newFile.Exists)
                {
                    newFile.Delete();  // ensures we create a new workbook
                }
                // An empty string means success. Any other text is the error message to show the
                // caller.
                return "";
            }
            catch
            {
                return "Nie udało się utworzyć arkusza na dysku.";
            }
        }

        /// <summary>
        /// Zapisuje do komórki tekst w formacie standardowym
        /// </summary>
        public static void ZapiszDaneDoKomorkiTekst(string adresWiersza, string adresKolumny, string wartoscKomorki, string czyBold)
        {
            try
            {
                // Row and column come as decimal text and are 1-based. Text that is not a number
                // throws, and the catch below skips the write with no message.
                var komorka = workBook.Cells[Convert.ToInt32(adresWiersza), Convert.ToInt32(adresKolumny)];
                // A null value throws on Trim, so the cell is left unchanged.
                komorka.Value = wartoscKomorki.Trim();
                // Only the exact text "1" turns bold on. Any other value, including null, turns it
                // off.
                if (czyBold == "1")
                {
                    komorka.Style.Font.Bold = true;
                }
                else
                {
                    komorka.Style.Font.Bold = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Zapisuje do wskazanej komórki tekst jako wartość liczbową i formatuje ją
        /// </summary>
        public static void ZapiszDaneDoKomorkiLiczba(string adresWiersza, string adresKolumny, string wartoscKomorki, string formatKomorki, string czyBold)
        {
            try
            {
                wartoscKomorki = wartoscKomorki.Trim();
                decimal number;
                var komorka = workBook.Cells[Convert.ToInt32(adresWiersza), Convert.ToInt32(adresKolumny)];
                // TryParse uses the current culture. Under a Polish culture, "1,5" becomes 1.5,
                // and "1 234,50" may fail and be stored as text.
                if (decimal.TryParse(wartoscKomorki, out number))
                {
                    komorka.Value = number;
                }
                else
                {
                    // Text that does not parse is still written, as a string cell.
                    komorka.Value = wartoscKomorki;
                }
                // The number format is applied even when the value was stored as text. It has no
                // visible effect on text.
                komorka.Style.Numberformat.Format = formatKomorki;
                if (czyBold == "1")
                {
                    komorka.Style.Font.Bold = true;
                }
                else
                {
                    komorka.Style.Font.Bold = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Ustawia pogrubienie w wybranej komórce
        /// </summary>
        public static void UstawPogrubienieNaKomorce(string adresWiersza, string adresKolumny)
        {
            try
            {
                var komorka = workBook.Cells[Convert.ToInt32(adresWiersza), Convert.ToInt32(adresKolumny)];
                komorka.Style.Font.Bold = true;
            }
            catch { }
        }

        /// <summary>
        /// Ustawia kursywę w wybranej komórce
        /// </summary>
        public static void UstawKursyweNaKomorce(string adresWiersza, string adresKolumny)
        {
            try
            {
                var komorka = workBook.Cells[Convert.ToInt32(adresWiersza), Convert.ToInt32(adresKolumny)];
                komorka.Style.Font.Italic = true;
            }
            catch { }
        }

        /// <summary>
        /// Ustawia podkreślenie w wybranej komórce
        /// </summary>
        public static void UstawPodkreslenieNaKomorce(string adresWiersza, string adresKolumny)
        {
            try
            {
                var komorka = workBook.Cells[Convert.ToInt32(adresWiersza), Convert.ToInt32(adresKolumny)];
                komorka.Style.Font.UnderLine = true;
            }
            catch { }
        }

        /// <summary>
        /// Ustawia kolor tła dla wskazanej komórki w notacji RGB (0x112233)
        /// </summary>
        public static void UstawKolorTlaNaKomorce(string adresWiersza, string adresKolumny, string kolorTla)
        {
            try
            {
                int intAdresWiersza = Convert.ToInt32(adresWiersza);
                int intAdresKolumny = Convert.ToInt32(adresKolumny);
                // PodajTabliceRGB returns null on bad input. Indexing rgb then throws, and the
                // catch leaves the cell unchanged.
                int[] rgb = PodajTabliceRGB(kolorTla);
                Color kolor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                // A four-argument range with equal start and end addresses one single cell.
                using (ExcelRange komorka = workBook.Cells[intAdresWiersza, intAdresKolumny, intAdresWiersza, intAdresKolumny])
                {
                    // The fill pattern is set to Solid before the colour. EPPlus does not accept a
                    // background colour on a cell with no fill pattern.
                    komorka.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    komorka.Style.Fill.BackgroundColor.SetColor(kolor);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ustawia kolor tła dla obszaru komórek w notacji RGB (0x112233)
        /// </summary>
        public static void UstawKolorTlaNaZakresie(string adresWierszaPoczatek, string adresKolumnyPoczatek, string adresWierszaKoniec, string adresKolumnyKoniec, string kolorTla)
        {
            try
            {
                int intAdresWierszaPoczatek = Convert.ToInt32(adresWierszaPoczatek);
                int intAdresKolumnyPoczatek = Convert.ToInt32(adresKolumnyPoczatek);
                int intAdresWierszaKoniec = Convert.ToInt32(adresWierszaKoniec);
                int intAdresKolumnyKoniec = Convert.ToInt32(adresKolumnyKoniec);
                // The colour is parsed once and applied to every cell of the rectangle.
                int[] rgb = PodajTabliceRGB(kolorTla);
                Color kolor = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
                using (ExcelRange komorka = workBook.Cells[intAdresWierszaPoczatek, intAdresKolumnyPoczatek, intAdresWierszaKoniec, intAdresKolumnyKoniec])
                {
                    komorka.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    komorka.Style.Fill.BackgroundColor.SetColor(kolor);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ustawia kolor czcionki dla wskazanej komórki
        /// </summary>
        public static void UstawKolorCzcionkiNaKomorce(string adresWiersza, string adresKolumny, string kolorCzcionki)
        {
            try
            {
                int intAdresWiersza = Convert.ToInt32(adresWiersza);
                int intAdresKolumny = Convert.ToInt32(adresKolumny);
                // A colour that cannot be parsed leaves the font colour unchanged, for the same
                // reason as the fill methods.
                int[] rgb = PodajTabliceRGB(kolorCzcionki);
                using (ExcelRange komorka = workBook.Cells[intAdresWiersza, intAdresKolumny, intAdresWiersza, intAdresKolumny])
                {
                    komorka.Style.Font.Color.SetColor(Color.FromArgb(rgb[0], rgb[1], rgb[2]));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ustawia kolor czcionki dla wskazanego zakresu komórek
        /// </summary>
        public static void UstawKolorCzcionkiNaZakresie(string adresWierszaPoczatek, string adresKolumnyPoczatek, string adresWierszaKoniec, string adresKolumnyKoniec, string kolorTla)
        {
            try
            {
                int intAdresWierszaPoczatek = Convert.ToInt32(adresWierszaPoczatek);
                int intAdresKolumnyPoczatek = Convert.ToInt32(adresKolumnyPoczatek);
                int intAdresWierszaKoniec = Convert.ToInt32(adresWierszaKoniec);
                int intAdresKolumnyKoniec = Convert.ToInt32(adresKolumnyKoniec);
                int[] rgb = PodajTabliceRGB(kolorTla);
                using (ExcelRange komorka = workBook.Cells[intAdresWierszaPoczatek, intAdresKolumnyPoczatek, intAdresWierszaKoniec, intAdresKolumnyKoniec])
                {
                    komorka.Style.Font.Color.SetColor(Color.FromArgb(rgb[0], rgb[1], rgb[2]));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pomocnicza funkcja do przekonwertowania wartości łańcuchowej koloru w formacie RRGGBB do przestrzeni kollorów RGB
        /// </summary>
        /// <param name="kolor">Notacja heksadecymalna np. 0x11ABCD</param>
        /// <returns>tablica składowych R, G, B lub null</returns>
        public static int[] PodajTabliceRGB(string kolor)
        {
            int[] zwrotka = null;

            try
            {
                // Every "0x" is removed, so "0x11ABCD" becomes "11ABCD", giving R=0x11=17,
                // G=0xAB=171 and B=0xCD=205. Characters after the first six are ignored.
                kolor = kolor.Replace("0x", "");
                // Input shorter than six hex digits, or non-hex characters, throws. The method
                // then returns null.
                int R = int.Parse(kolor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                int G = int.Parse(kolor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                int B = int.Parse(kolor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                zwrotka = new int[] { R, G, B };
            }
            catch
            { }

            return zwrotka;
        }

        /// <summary>
        /// Dodaje wykres słupkowy do wskazanego arkusza
        /// </summary>
        /// <param name="nazwaArkusza">nazwa arkusza z wykresem</param>
        /// <param name="nazwaWykresu">nazwa wykresu</param>
        /// <param name="tytulWykresu">tytuł wykresu</param>
        public static void DodajWykres(string nazwaArkusza, string nazwaWykresu, string tytulWykresu, string pixeleOdGory, string pixeleOdLewej)
        {
            // The chart sheet replaces workSheet for the rest of the thread, not only for this
            // call.
            workSheet = package.Workbook.Worksheets[nazwaArkusza];

            // dodajemy wykres
            var chart = workSheet.Drawings.AddChart(nazwaWykresu, OfficeOpenXml.Drawing.Chart.eChartType.BarStacked);

            // The ranges are fixed: labels in column 1 and values in column 2, both in rows 2 to
            // 6. This matches the layout written by RysujWykres.
            DodajSerieWykresu(chart, "1", "6", "2", "6");

            // EPPlus reads these two numbers as the top and left offsets in pixels.
            chart.SetPosition(Convert.ToInt32(pixeleOdGory), Convert.ToInt32(pixeleOdLewej));
            chart.Title.Text = tytulWykresu;
            
        }

        /// <summary>
        /// Dodaje serię danych do wykresu
        /// </summary>
        /// <param name="chart">wykres</param>
        /// <param name="nrKolumnySeria">numer kolumny z etykietami serii</param>
        /// <param name="maxWierszDanychSeria">ostatni wiersz etykiet</param>
        /// <param name="nrKolumnyDane">numer kolumny z danymi</param>
        /// <param name="maxWierszDanych">ostatni wiersz danych</param>
        public static void DodajSerieWykresu(ExcelChart chart, string nrKolumnySeria, string maxWierszDanychSeria, string nrKolumnyDane, string maxWierszDanych)
        {         
            int intNrKolumnySeria = Convert.ToInt32(nrKolumnySeria);
            int intNrKolumnyDanych = Convert.ToInt32(nrKolumnyDane);
            int intMaxWierszDanychSeria = Convert.ToInt32(maxWierszDanychSeria);
            int intMaxWierszDanychDane = Convert.ToInt32(maxWierszDanych);
            
            //pobierz zakres danych - 
            var serieDane = workSheet.Cells[2, intNrKolumnySeria, intMaxWierszDanychSeria, intNrKolumnySeria];
            // Both ranges start at row 2, so the header in row 1 is kept out of the series.
            var seriaZakres = workSheet.Cells[2, intNrKolumnyDanych, intMaxWierszDanychDane, intNrKolumnyDanych];

            //dodaj serię
            chart.Series.Add(seriaZakres, serieDane);
            // The chart holds only the series just added, so index 0 is that series.
            chart.Series[0].Header = "Seria1";
        }

        /// <summary>
        /// Wypełnia pierwszy arkusz danymi testowymi i rysuje na nim wykres
        /// </summary>
        public static void RysujWykres()
        {
            // In this EPPlus collection, index 1 is the first sheet in the workbook.
            ExcelWorksheet wSheet = package.Workbook.Worksheets[1];

            IniciujNowyArkusz(wSheet.Name);

            // Row 1 holds bold headers. Data starts in row 2, where DodajSerieWykresu begins its
            // ranges.
            ZapiszDaneDoKomorkiTekst("1", "1", "Nag1", "1");
            ZapiszDaneDoKomorkiTekst("1", "2", "Nag2", "1");

            // "A" and "B" are not decimals, so they are stored as text labels for the chart.
            ZapiszDaneDoKomorkiLiczba("2", "1", "A", "0.00", "0");
            ZapiszDaneDoKomorkiLiczba("3", "1", "A", "0.00", "0");
            ZapiszDaneDoKomorkiLiczba("4", "1", "B", "0.00", "0");

            // These values parse as decimals, so they are stored as numbers and shown as 6600.00,
            // 1770.00 and 1088.00.
            ZapiszDaneDoKomorkiLiczba("2", "2", "6600", "0.00", "0");
            ZapiszDaneDoKomorkiLiczba("3", "2", "1770", "0.00", "0");
            ZapiszDaneDoKomorkiLiczba("4", "2", "1088", "0.00", "0");

            DodajWykres(wSheet.Name, "TestWykresu", "TytulWykresuKS", "10", "50");
        }

        /// <summary>
        /// Finalizuje tworzenie skoroszytu Excel i zapisuje plik do dysku
        /// </summary>
        public static void ZapiszArkuszExcel()
        {
            // Save writes to the path from UtworzPlikExcel. Dispose follows so the package is
            // released only after a successful save.
            try
            {
                package.Save();
                package.Dispose();
            }
            catch
            {
                // The likely cause covered by this message is the file being open in another
                // program, such as Excel.
                System.Windows.Forms.MessageBox.Show("Nie można zapisać pliku.\r\nUpewnij się, że plik nie jest używany przez użytkownika.", "Ostrzeżenie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
