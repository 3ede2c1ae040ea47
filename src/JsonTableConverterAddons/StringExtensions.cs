using System;
using System.Text.RegularExpressions;

namespace CallaNor.JsonTableConverterAddons
{
  public static class StringExtensions
  {
    public static string RemoveNewLine(this string text)
    {
      return text.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// Usuwa indeksy tablic [n] oraz separator, który indeks zostawia na początku ścieżki,
    /// np. [0]|items[1]|name daje items|name; nazwa w nawiasach, np. ['a b'], zostaje.
    /// </summary>
    public static string RemoveArrayBrackets(this string text, string separator)
    {
      return Regex.Replace(text, @"^(\[\d+\])+" + Regex.Escape(separator) + @"|\[\d+\]", string.Empty);
    }
  }
}
