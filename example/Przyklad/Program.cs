/*
 * Reads tab-separated lines from standard input until it ends and treats the first field as
 * Class.Method inside the CallaNor namespace of the assembly that holds ExportExcel. It calls the
 * first public static overload whose parameters are all strings and whose count matches the
 * remaining fields, then prints any non-void result. Blank lines are skipped, and a line that
 * resolves to no method prints a message before the loop continues.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Przyklad
{
  /// <summary>
  /// Przykładowy program-gospodarz: czyta ze standardowego wejścia wiersze
  /// "Klasa.Metoda&lt;TAB&gt;argument&lt;TAB&gt;...", wywołuje publiczną metodę statyczną CallaNor.Klasa
  /// o tylu parametrach tekstowych i wypisuje to, co zwraca.
  /// </summary>
  class Program
  {
    [STAThread]
    static void Main()
    {
      Assembly biblioteka = typeof(CallaNor.ExportExcel).Assembly;
      string wiersz;
      while ((wiersz = Console.ReadLine()) != null)
      {
        if (wiersz.Trim().Length == 0)
          continue;
        string[] czesci = wiersz.Split('\t');
        string[] argumenty = czesci.Skip(1).ToArray();
        int kropka = czesci[0].LastIndexOf('.');
        // The split is at the last dot, so "GUSCustomerSite.GUSCustomer.PobierzGUSokno" gives type
        // CallaNor.GUSCustomerSite.GUSCustomer and method PobierzGUSokno; with no dot the type
        // stays null.
        Type klasa = kropka < 0 ? null : biblioteka.GetType("CallaNor." + czesci[0].Substring(0, kropka));
        MethodInfo metoda = klasa == null ? null : klasa.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
          m.Name == czesci[0].Substring(kropka + 1) &&
          m.GetParameters().Length == argumenty.Length &&
          m.GetParameters().All(p => p.ParameterType == typeof(string)));
        if (metoda == null)
        {
          Console.WriteLine("Brak metody " + czesci[0] + " o " + argumenty.Length + " parametrach tekstowych");
          continue;
        }
        object wynik = metoda.Invoke(null, argumenty);
        if (metoda.ReturnType != typeof(void))
          Console.WriteLine(wynik);
      }
    }
  }
}
