/*
 * Converts between JSON text and flat TableRow records keyed by session GUID, row number and a
 * separator-joined property path. JsonToTableConverter records the path and string value of every
 * leaf of the parsed tree. JsonFromTableConverter groups records by row number, rebuilds a nested
 * object from each path and merges them, returning an array with one object per row.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace CallaNor.JsonTableConverterAddons
{
  public class TableRow
  {
    public int IDN { get; set; }
    public string GUID { get; set; }
    public int Wiersz { get; set; }
    public string Parametr { get; set; }
    public string Wartosc { get; set; }

    /// <summary>
    /// These names both create the storage table and validate an existing one, so a change here
    /// affects both.
    /// </summary>
    public static string IDN_Type { get { return "int"; } }
    public static string GUID_Type { get { return "char"; } }
    public static string Wiersz_Type { get { return "int"; } }
    public static string Parametr_Type { get { return "varchar"; } }
    public static string Wartosc_Type { get { return "varchar"; } }

    public TableRow(int idn, string guid, int wiersz, string parametr, string wartosc)
    {
      IDN = idn;
      GUID = guid;
      Wiersz = wiersz;
      Parametr = parametr;
      Wartosc = wartosc;
    }

    public override string ToString()
    {
      return string.Format("{0} {1} {2} {3} {4}", IDN, GUID, Wiersz, Parametr, Wartosc);
    }
  }

  public static class JsonToTableConverter
  {
    public static List<TableRow> Convert(string json, string separator, string GUID)
    {
      try
      {
        JContainer jc = Parse(json);
        // Leaves are tokens without children, meaning scalar values and empty objects or arrays.
        // Properties are skipped because they always hold a value.
        var jTokens = jc.Descendants().Where(p => !p.HasValues);
        List<TableRow> tableRows = new List<TableRow>();

        foreach (JToken jt in jTokens)
        {
          int Wiersz = GetRowNumber(jt);
          // Dots become the separator, so "[0].address.city" with "|" gives "[0]|address|city"
          // before the RemoveNewLine and RemoveArrayBrackets extensions run.
          string ParametrName = jt.Path.Replace(".", separator).RemoveNewLine().RemoveArrayBrackets(separator);
          // A leaf empty container is stored as its JSON text, {} or [].
          string Value = jt is JValue ? jt.Value<string>() : jt.ToString(Formatting.None);

          tableRows.Add(new TableRow(0, GUID, Wiersz, ParametrName, Value));
        }
        return tableRows;
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Błąd przy konwersji do tabeli", ex);
      }
    }

    /// <summary>
    /// Only an object or array root is accepted; any other root returns null, and the Descendants
    /// call then fails inside Convert's wrapper.
    /// </summary>
    private static JContainer Parse(string json)
    {
      var jt = JToken.Parse(json);
      switch (jt.Type)
      {
        case JTokenType.Object:
          return jt as JObject;
        case JTokenType.Array:
          return jt as JArray;
        default:
          return null;
      }
    }

    private static int GetRowNumber(JToken token)
    {
      try
      {
        // Takes the leading array index of the path, so "[3].name" gives 3. A path with no leading
        // index, as under an object root, fails to parse and gives 0.
        return Int32.Parse(Regex.Match(token.Path, @"^\[(\d+)\]").Groups[1].Value);
      }
      catch (Exception)
      {
        return 0;
      }
    }
  }

  public static class JsonFromTableConverter
  {
    public static string Convert(List<TableRow> tableRows, string separator)
    {
      try
      {
        JArray completeObject = new JArray();
        List<JObject> listWithObjects = new List<JObject>();

        // Grouping by Wiersz makes each group one output object, ordered by first appearance.
        var rows = tableRows.Select(p => new { Parametr = p.Parametr, Wartosc = p.Wartosc, Wiersz = p.Wiersz }).GroupBy(s => s.Wiersz).ToList();

        foreach (var row in rows)
        {
          List<JObject> listOfObjects = new List<JObject>();
          foreach (var item in row)
          {
            // Each segment becomes a nesting level: "a|b" with value "1" yields {"a":{"b":"1"}},
            // and values are always strings.
            string[] itemParametr = item.Parametr.Split(separator.ToCharArray());
            listOfObjects.Add(GenerateJObjects(itemParametr, item.Wartosc));
          }

          JObject mergedObjects = Merge(listOfObjects, separator);
          listWithObjects.Add(mergedObjects);
        }
        if (listWithObjects.Count > 0)
        {
          completeObject.Add(listWithObjects);
          return completeObject.ToString();
        }
        else
        {
          throw new ApplicationException("Zerowa ilosc elementow");
        }
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Błąd przy konwertowaniu danych z tabeli", ex);
      }
    }

    private static JObject GenerateJObjects(string[] item, string value)
    {
      return new JObject(GenerateJProperties(item, 0, value));
    }

    private static JProperty GenerateJProperties(string[] item, int index, string value)
    {
      if (index < item.Length - 1)
      {
        // The prefix ++index passes the next position into the recursion; the last segment
        // receives the value itself.
        return new JProperty(item[index], new JObject(GenerateJProperties(item, ++index, value)));
      }
      else
      {
        return new JProperty(item[index], value);
      }
    }

    private static JObject Merge(List<JObject> listOfObjects, string separator)
    {
      // Everything merges into the first object, which always exists because each group has at
      // least one record.
      for (int i = 1; i < listOfObjects.Count; i++)
      {
        listOfObjects[0].Merge(listOfObjects[i], new JsonMergeSettings()
        {
          MergeArrayHandling = MergeArrayHandling.Merge
        });
      }
      return listOfObjects[0];
    }
  }
}
