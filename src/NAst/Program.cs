using System;
using System.Linq;
using NAst.Common;

namespace NAst
{
  /// <summary>
  /// Console start of the assistant: prints its events, switches to the configuration named on each
  /// line typed, and stops on an empty line or at the end of input. Network address changes are
  /// followed by the assistant itself meanwhile.
  /// </summary>
  static class Program
  {
    static int Main()
    {
      NetworkAwareAssistant.ConfigurationLoaded += (sender, e) =>
      {
        foreach (NetworkConfiguration cfg in NetworkAwareAssistant.Configurations)
          Console.WriteLine("Configuration loaded: " + cfg.Name);
      };
      NetworkAwareAssistant.ConfigurationChanged += (sender, e) =>
        Console.WriteLine(e.ActiveConfiguration == null ? "No configuration is active" : "Active configuration: " + e.ActiveConfiguration.Name);
      NetworkAwareAssistant.ExceptionsRaised += (sender, e) =>
      {
        Console.WriteLine(e.ErrorTitle);
        foreach (Exception ex in e.Exceptions)
          Console.WriteLine("  " + ex.Message);
      };

      try
      {
        NetworkAwareAssistant.Initialize();
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }

      string line;
      while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
      {
        string name = line.Trim();
        NetworkConfiguration cfg = NetworkAwareAssistant.Configurations.FirstOrDefault(c => c.Name == name);
        if (cfg == null)
          Console.WriteLine("Unknown configuration: " + name);
        else
          NetworkAwareAssistant.Change(cfg);
      }
      NetworkAwareAssistant.Terminate();
      return 0;
    }
  }
}
