/*
 * Loads optional settings from an INI file at most once per process and serves them through static
 * read-only properties. Every getter calls ReadFromFile first; the first call searches for and
 * parses the file, later calls return the cached fields. If no file exists or parsing throws, each
 * setting keeps its default: logging Off, flags false, update channel empty. Single lookups fall
 * back to those same defaults when a key is missing or its value cannot be parsed.
 */
using System;
using System.IO;
using IniParser;
using IniParser.Model;

namespace ConnectivitySender.Tools
{
  class ExtConfig
  {
    public static NLog.LogLevel DesktopLogLevel {
      get {
        ReadFromFile();
        return desktopLogLevel;
      }
    }

    public static NLog.LogLevel ConsoleLogLevel {
      get {
        ReadFromFile();
        return consoleLogLevel;
      }
    }

    public static NLog.LogLevel GraylogLogLevel {
      get {
        ReadFromFile();
        return graylogLogLevel;
      }
    }

    public static bool HwAccelAfterReset {
      get {
        ReadFromFile();
        return hwAccelAfterReset;
      }
    }

    public static string UpdateChannel {
      get {
        ReadFromFile();
        return updateChannel;
      }
    }

    public static bool UseHevcCodec {
      get {
        ReadFromFile();
        return useHevcCodec;
      }
    }

    public static bool UseOggCodec {
      get {
        ReadFromFile();
        return useOggCodec;
      }
    }

    private static NLog.LogLevel desktopLogLevel = NLog.LogLevel.Off;
    private static NLog.LogLevel consoleLogLevel = NLog.LogLevel.Off;
    private static NLog.LogLevel graylogLogLevel = NLog.LogLevel.Off;
    private static bool hwAccelAfterReset = false;
    private static string updateChannel = "";
    private static bool useHevcCodec = false;
    private static bool useOggCodec = false;
    private static bool readDone = false;

    private static void ReadFromFile()
    {
			// readDone is set in the finally block, so a missing file or a failed parse is never
			// retried on later property reads.
			if(readDone)
				return;

      try {
        // The Personal folder is checked first; only if no file is there is ExtConfig.ini tried in
        // a LocalApplicationData subfolder named after the executing assembly.
        string iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ConnectivitySender.ini");
        if(!File.Exists(iniFile)) {
          iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, "ExtConfig.ini");
          if(!File.Exists(iniFile))
            return;
        }
        var parser = new FileIniDataParser();
        IniData data = parser.ReadFile(iniFile);

        desktopLogLevel = ReadLogLevel(data, "desktop");
        consoleLogLevel = ReadLogLevel(data, "console");
        graylogLogLevel = ReadLogLevel(data, "graylog");
        hwAccelAfterReset = ReadBoolValue(data, "config", "HwAccelAfterReset");
				updateChannel = ReadStringValue(data, "config", "UpdateChannel");
				useHevcCodec = ReadBoolValue(data, "config", "UseHevc");
				useOggCodec = ReadBoolValue(data, "config", "UseOgg");
      } catch(Exception) {
        return;
      } finally {
				readDone = true;
			}
    }

    private static NLog.LogLevel ReadLogLevel(IniData data, string type)
    {
      try {
        // Reads the key from the [log] section, ignoring the value's case: desktop=warn gives
        // Warn. Unknown words give Off, and a missing section or key throws here and is caught,
        // also giving Off.
        switch(data["log"][type].ToUpper()) {
        case "FATAL": return NLog.LogLevel.Fatal;
        case "ERROR": return NLog.LogLevel.Error;
        case "WARN": return NLog.LogLevel.Warn;
        case "INFO": return NLog.LogLevel.Info;
        case "DEBUG": return NLog.LogLevel.Debug;
        case "TRACE": return NLog.LogLevel.Trace;
        }
        return NLog.LogLevel.Off;
      } catch(Exception) {
        return NLog.LogLevel.Off;
      }
    }

    private static bool ReadBoolValue(IniData data, string sec, string val)
    {
      try {
        // bool.Parse accepts only True or False, ignoring case and surrounding white space; any
        // other text, or a missing key, lands in the catch and yields false.
        bool r = bool.Parse(data[sec][val]);
        return r;
      } catch(Exception) {
        return false;
      }
    }

    private static string ReadStringValue(IniData data, string sec, string val)
    {
      try {
        // An exception during the lookup, such as a missing section, yields an empty string.
        return data[sec][val];
      } catch(Exception) {
        return "";
      }
    }
  }
}
