using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace CallaNor
{
  /// <summary>
  /// Static logging helper; every write path swallows its own exceptions so logging can never break
  /// the caller.
  /// </summary>
  class HandleException
  {
    #region Atrybuty

    // producent log
    private static string logEventSource = null;

    // nazwa log
    private static string logEventName = "Application";

    //dodatkowe dane do zapisania w logu, przygotowywane przez duża aplikację po zalogowaniu (Id user, operator DMS, itp.)
    private static string logEventAppendInfo = "";

    /// <summary>
    /// Właściwość producenta wpisu w rejestrze zdarzeń
    /// </summary>
    public static string LogEventSource
    {
      get
      {
        // Resolved lazily once; if the assembly has no title attribute the source stays null and
        // each call retries.
        if (logEventSource == null)
        {
          // Jako producent zdarzenia domyślnie ustawiany jest tytuł assembly
          object[] obj = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
          if (obj != null && obj.Length > 0)
            logEventSource = ((AssemblyTitleAttribute)obj[0]).Title;
        }
        return logEventSource;
      }
      set
      {
        logEventSource = value;
      }
    }

    /// <summary>
    /// Właściwość pliku log w rejestrze zdarzeń 
    /// </summary>
    public static string LogEventName
    {
      get
      {
        return logEventName;
      }
      set
      {
        logEventName = value;
      }
    }

    /// <summary>
    /// Właściwość dodatkowych informacji w rejestrze zdarzeń
    /// </summary>
    public static string LogEventAppendInfo
    {
      get
      {
        return logEventAppendInfo;
      }
      set
      {
        logEventAppendInfo = value;
      }
    }

    #endregion

    public static string GetProgramName(int prgCode)
    {
      string programName = "";

      switch (prgCode)
      {
        case 1: // Fk
          programName = "RALSAVEL Fakir";
          break;

        case 2: // Kp
          programName = "RALSAVEL Kaper";
          break;

        case 3: // Ks
          programName = "RALSAVEL Mag";
          break;

        case 4: // Bs
          programName = "RALSAVEL Best";
          break;

        case 5: // Kl
          programName = "RALSAVEL Gang";
          break;

        case 6: // Analizy
          programName = "RALSAVEL Analizy";
          break;

        case 7: // Mobile
          programName = "RALSAVEL Mobile";
          break;

        case 9: // Aukcje
          programName = "RALSAVEL Aukcje";
          break;

        case 10: // JPK
          programName = "RALSAVEL JPK";
          break;

        case 11:
          programName = "RALSAVEL Fakturka";
          break;

      }

      return programName;
    }

    /// <summary>
    /// Zapis Errora do rejestru zdarzeń Windows z wskazaniem programu RALSAVELFk i rodzaju pliku Application
    /// </summary>
    /// <param name="message"></param>
    /// <param name="type"></param>
    public static void SaveToEventLog(string message, EventLogEntryType type = EventLogEntryType.Information)
    {
      try
      {
        // Creating an event source needs administrative rights; without them this throws and the
        // entry is silently dropped.
        if (!EventLog.SourceExists(LogEventSource))
          EventLog.CreateEventSource(LogEventSource, LogEventName);

        using (EventLog eventLog = new EventLog(LogEventName))
        {
          eventLog.Source = LogEventSource;
          // Event id is always 1, so entries are distinguished only by source and text.
          eventLog.WriteEntry(message, type, 1);
        }
      }
      catch (Exception) { /* Wyjątek nie może pójść dalej, aby nie zakłócić działania programu */ }
    }

    /// <summary>
    /// Zapis do Windows Event Log - wersja tylko dla Ralsavel Kadry
    /// </summary>
    /// <param name="logEventSource"></param>
    /// <param name="message"></param>
    /// <param name="type"></param>
    public static void SaveToEventLog(string logEventSource, string message, EventLogEntryType type = EventLogEntryType.Information)
    {
      try
      {
        // Same as the overload above, but the source comes from the caller and the cached
        // LogEventSource is neither read nor changed.
        if (!EventLog.SourceExists(logEventSource))
          EventLog.CreateEventSource(logEventSource, LogEventName);

        using (EventLog eventLog = new EventLog(LogEventName))
        {
          eventLog.Source = logEventSource;
          eventLog.WriteEntry(message, type, 1);
        }
      }
      catch (Exception) { /* Wyjątek nie może pójść dalej, aby nie zakłócić działania programu */ }
    }

    public static void SaveToEventLog(Exception exception)
    {
      // The SQL section is empty unless the exception itself is a SqlException; a SqlException
      // wrapped as an inner exception gets only the generic text.
      SaveToEventLog(GetExceptionText(exception) + GetExceptionText(exception as SqlException) +
                "Wersja produktu: " + Assembly.GetEntryAssembly()?.GetName().Version + "\n" +
                LogEventAppendInfo + "\nZaładowane moduły:\n" + GetLoadedModulesInfo(),
                EventLogEntryType.Error);
    }

    protected static string GetExceptionText(Exception exception)
    {
      // Recurses down the InnerException chain, so each nested exception adds its own message,
      // stack trace and source block.
      return (exception == null) ?
        ""
        :
        "Opis problemu:\n" + exception.Message +
        "\nStos wywołań:\n" + exception.StackTrace +
        "\nŻródło: " + exception.Source + "\n" +
        ((exception.InnerException != null) ?
          GetExceptionText(exception.InnerException)
          :
         "");
    }

    protected static string GetExceptionText(SqlException exception)
    {
      string result = "";

      if (exception != null)
      {
        result += "Błąd SQL (" + exception.ErrorCode + ") na " + exception.Server + "\n";
        foreach (var item in exception.Errors)
          result += "   " + item + "\n";
      }

      return result;
    }

    protected static string GetExceptionText(OleDbException exception)
    {
      string result = "";

      if (exception != null)
      {
        result += "Błąd OLE DB (" + exception.ErrorCode + ")\n";
        foreach (var item in exception.Errors)
          result += "   " + item + "\n";
      }

      return result;
    }

    /// <summary>
    /// Odczyt i zapis do logu wersji bibliotenk dll załadowanych
    /// </summary>
    /// <returns></returns>
    protected static string GetLoadedModulesInfo()
    {
      string loadedModules = "";

      // Lists every module in the process with its product version, so one error entry can be
      // long.
      foreach (ProcessModule currentProcessModule in Process.GetCurrentProcess().Modules)
        loadedModules += "   " + currentProcessModule.ModuleName + " " + currentProcessModule.FileVersionInfo.ProductVersion + "\n";

      return loadedModules;
    }

    public static string GenerujErrorXml(string blad)
    {
      // Builds an error response of the form
      // <response><statusDescription>text</statusDescription><statusCode>error</statusCode></response>.
      XElement resultXml = new XElement("response",
                                        new XElement("statusDescription", blad),
                                        new XElement("statusCode", "error"));

      return resultXml.ToString();
    }
  }
}
