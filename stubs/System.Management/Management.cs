// Stand-in for WMI's System.Management, which Mono does not implement and which needs the
// Windows WMI service. It serves only what ChangeDefaultPrinterNetlet uses, on Win32_Printer: the
// printers are the lines of the text file named by the environment variable WIN32_PRINTERS, one
// name a line, the default printer's line starting with '*'.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
  /// <summary>
  /// Runs the one query form the netlet sends: select * from Win32_Printer where default=1 or
  /// name="..." (WQL escapes \\ and \" undone).
  /// </summary>
  public class ManagementObjectSearcher : IDisposable
  {
    const string NamePrefix = "name=\"";
    readonly string _name;

    public ManagementObjectSearcher(string queryString)
    {
      int start = queryString.IndexOf(NamePrefix, StringComparison.OrdinalIgnoreCase);
      if (start < 0 || !queryString.Contains("default=1") || !queryString.EndsWith("\""))
        throw new ArgumentException("Unsupported query: " + queryString);
      string literal = queryString.Substring(start + NamePrefix.Length, queryString.Length - start - NamePrefix.Length - 1);
      char[] name = new char[literal.Length];
      int length = 0;
      for (int i = 0; i < literal.Length; i++)
      {
        if (literal[i] == '\\' && i + 1 < literal.Length) i++;
        name[length++] = literal[i];
      }
      _name = new string(name, 0, length);
    }

    /// <summary>
    /// One object for each printer that is the default or has the name, compared as WQL does,
    /// without regard to case.
    /// </summary>
    public ManagementObjectCollection Get()
    {
      return new ManagementObjectCollection(ManagementObject.ReadPrinters()
        .Where(p => p.IsDefault || string.Equals(p.Name, _name, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObjectCollection : IEnumerable
  {
    readonly List<ManagementObject> _objects;

    internal ManagementObjectCollection(List<ManagementObject> objects)
    {
      _objects = objects;
    }

    public IEnumerator GetEnumerator()
    {
      return _objects.GetEnumerator();
    }
  }

  /// <summary>
  /// One printer of the list.
  /// </summary>
  public class ManagementObject
  {
    internal readonly string Name;
    internal readonly bool IsDefault;

    ManagementObject(string line)
    {
      IsDefault = line.StartsWith("*");
      Name = IsDefault ? line.Substring(1) : line;
    }

    static string PrintersFile()
    {
      string file = Environment.GetEnvironmentVariable("WIN32_PRINTERS");
      if (string.IsNullOrEmpty(file))
        throw new InvalidOperationException("WIN32_PRINTERS names no printer list");
      return file;
    }

    internal static IEnumerable<ManagementObject> ReadPrinters()
    {
      return File.ReadAllLines(PrintersFile()).Where(line => line.Length > 0).Select(line => new ManagementObject(line));
    }

    public object GetPropertyValue(string propertyName)
    {
      switch (propertyName)
      {
        case "Name": return Name;
        case "Default": return IsDefault;
        default: throw new ArgumentException("Unknown property: " + propertyName);
      }
    }

    /// <summary>
    /// SetDefaultPrinter rewrites the list so that this printer alone is the default.
    /// </summary>
    public object InvokeMethod(string methodName, object[] args)
    {
      if (methodName != "SetDefaultPrinter")
        throw new ArgumentException("Unknown method: " + methodName);
      File.WriteAllLines(PrintersFile(), ReadPrinters().Select(p => (p.Name == Name ? "*" : "") + p.Name));
      return 0;
    }
  }
}
