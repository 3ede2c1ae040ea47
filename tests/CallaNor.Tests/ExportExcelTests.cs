/*
 * Tests of the static ExportExcel API, which keeps a current file and sheet between calls. Each
 * test creates a temporary .xlsx with a sheet "Dane", runs its writes and saves. It then reopens
 * the file with EPPlus, so the asserts check what was actually persisted. Coordinates, values and
 * flags are all passed as strings. The tests cover text and number cells, font and colour styles,
 * a chart, and rejected input that leaves the sheet untouched.
 */
using System;
using System.IO;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Xunit;

namespace CallaNor.Tests
{
    public class ExportExcelTests
    {
        /// <summary>
        /// Tworzy skoroszyt z arkuszem "Dane" tak, jak robi to program, i czyta zapisany plik
        /// </summary>
        private static ExcelWorksheet ZapiszIOdczytaj(Action wypelnij)
        {
            // A random file name keeps tests from sharing a file.
            string sciezka = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            // An empty string means the file was created.
            Assert.Equal("", ExportExcel.UtworzPlikExcel(sciezka));
            ExportExcel.UtworzArkuszExcel("Dane");
            wypelnij();
            ExportExcel.ZapiszArkuszExcel();
            return new ExcelPackage(new FileInfo(sciezka)).Workbook.Worksheets["Dane"];
        }

        [Fact]
        public void SkoroszytZTekstemILiczbami()
        {
            ExcelWorksheet arkusz = ZapiszIOdczytaj(() =>
            {
                // Arguments are row, column, value and bold flag; " Nazwa " is stored trimmed and
                // "1" makes it bold.
                ExportExcel.ZapiszDaneDoKomorkiTekst("1", "1", " Nazwa ", "1");
                // "6600" is stored as the double 6600 with format "0.00"; flag "0" leaves it not
                // bold.
                ExportExcel.ZapiszDaneDoKomorkiLiczba("2", "1", "6600", "0.00", "0");
                // "brak" is not a number, so it is stored as text, and it is still bold because of
                // flag "1".
                ExportExcel.ZapiszDaneDoKomorkiLiczba("2", "2", "brak", "0.00", "1");
                // Drugi arkusz w tym samym skoroszycie, potem powrót do pierwszego
                ExportExcel.UtworzArkuszExcel("Drugi");
                ExportExcel.ZapiszDaneDoKomorkiTekst("1", "1", "Drugi", "0");
                // Switches back to the existing "Dane" sheet, so row 3 lands there and not in
                // "Drugi".
                ExportExcel.IniciujNowyArkusz("Dane");
                ExportExcel.ZapiszDaneDoKomorkiTekst("3", "1", "Koniec", "0");
            });
            Assert.Equal("Nazwa", arkusz.Cells[1, 1].Value);
            Assert.True(arkusz.Cells[1, 1].Style.Font.Bold);
            Assert.Equal(6600d, arkusz.Cells[2, 1].Value);
            Assert.Equal("0.00", arkusz.Cells[2, 1].Style.Numberformat.Format);
            Assert.False(arkusz.Cells[2, 1].Style.Font.Bold);
            Assert.Equal("brak", arkusz.Cells[2, 2].Value);
            Assert.True(arkusz.Cells[2, 2].Style.Font.Bold);
            Assert.Equal("Koniec", arkusz.Cells[3, 1].Value);
            Assert.Equal("Drugi", arkusz.Workbook.Worksheets["Drugi"].Cells[1, 1].Value);
        }

        [Fact]
        public void StyleIKolory()
        {
            ExcelWorksheet arkusz = ZapiszIOdczytaj(() =>
            {
                ExportExcel.UstawKursyweNaKomorce("1", "1");
                ExportExcel.UstawPodkreslenieNaKomorce("1", "2");
                ExportExcel.UstawPogrubienieNaKomorce("1", "3");
                // "0x11ABCD" is stored as ARGB "FF11ABCD" with an opaque alpha added.
                ExportExcel.UstawKolorTlaNaKomorce("2", "1", "0x11ABCD");
                ExportExcel.UstawKolorCzcionkiNaKomorce("2", "2", "0x11ABCD");
                // Arguments are top row, left column, bottom row and right column; the asserts
                // check the corner cells [3,1] and [4,2].
                ExportExcel.UstawKolorTlaNaZakresie("3", "1", "4", "2", "0x00FF00");
                ExportExcel.UstawKolorCzcionkiNaZakresie("3", "1", "4", "2", "0xFF0000");
            });
            Assert.True(arkusz.Cells[1, 1].Style.Font.Italic);
            Assert.True(arkusz.Cells[1, 2].Style.Font.UnderLine);
            Assert.True(arkusz.Cells[1, 3].Style.Font.Bold);
            Assert.Equal("FF11ABCD", arkusz.Cells[2, 1].Style.Fill.BackgroundColor.Rgb);
            Assert.Equal("FF11ABCD", arkusz.Cells[2, 2].Style.Font.Color.Rgb);
            Assert.Equal("FF00FF00", arkusz.Cells[3, 1].Style.Fill.BackgroundColor.Rgb);
            Assert.Equal("FF00FF00", arkusz.Cells[4, 2].Style.Fill.BackgroundColor.Rgb);
            Assert.Equal("FFFF0000", arkusz.Cells[4, 2].Style.Font.Color.Rgb);
        }

        [Fact]
        public void Wykres()
        {
            // RysujWykres takes no arguments and writes its own data, e.g. 1770 in B3, next to a
            // stacked bar chart "TestWykresu" over A2:A6 and B2:B6.
            ExcelWorksheet arkusz = ZapiszIOdczytaj(ExportExcel.RysujWykres);
            ExcelBarChart wykres = (ExcelBarChart)arkusz.Drawings["TestWykresu"];
            Assert.Equal(eChartType.BarStacked, wykres.ChartType);
            Assert.Equal("TytulWykresuKS", wykres.Title.Text);
            Assert.EndsWith("$B$2:$B$6", wykres.Series[0].Series);
            Assert.EndsWith("$A$2:$A$6", wykres.Series[0].XSeries);
            Assert.Equal(1770d, arkusz.Cells[3, 2].Value);
        }

        [Fact]
        public void BledneDaneNieZmieniajaArkusza()
        {
            // Each hex pair becomes a decimal: 0x11=17, 0xAB=171, 0xCD=205; too few digits or
            // non-hex digits give null.
            Assert.Equal(new[] { 17, 171, 205 }, ExportExcel.PodajTabliceRGB("0x11ABCD"));
            Assert.Null(ExportExcel.PodajTabliceRGB("0x11AB"));
            Assert.Null(ExportExcel.PodajTabliceRGB("0x11ABZZ"));

            ExcelWorksheet arkusz = ZapiszIOdczytaj(() =>
            {
                // A non-numeric row, a non-numeric column and a short colour are each rejected
                // without writing; a null Dimension means no cell was touched.
                ExportExcel.ZapiszDaneDoKomorkiTekst("A", "1", "tekst", "1");
                ExportExcel.ZapiszDaneDoKomorkiLiczba("1", "x", "5", "0.00", "0");
                ExportExcel.UstawKolorTlaNaKomorce("1", "1", "0x11AB");
            });
            Assert.Null(arkusz.Dimension);
        }
    }
}
