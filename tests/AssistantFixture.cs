using System;
using System.Collections.Generic;
using System.IO;
using NAst.Common;
using Xunit;

// NetworkAwareAssistant is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NAst.Tests
{
  /// <summary>
  /// Gives each test its own LocalApplicationData, ApplicationData and working directory under a
  /// temporary folder, and drives NetworkAwareAssistant as the program does: a config file,
  /// Initialize, the events, then Change(null) and Terminate.
  /// </summary>
  public abstract class AssistantFixture : IDisposable
  {
    protected readonly string Root;
    protected readonly List<NAAExceptionEventArgs> Errors = new List<NAAExceptionEventArgs>();
    protected NetworkConfiguration Active;
    protected int Changes;
    protected const string NotConnected = "<IsConnected value=\"false\"/>";

    protected AssistantFixture()
    {
      Root = Path.Combine(Path.GetTempPath(), "nast-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Root);
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
      Environment.CurrentDirectory = Root;
      NetworkAwareAssistant.ExceptionsRaised += OnExceptionsRaised;
      NetworkAwareAssistant.ConfigurationChanged += OnConfigurationChanged;
    }

    void OnExceptionsRaised(object sender, NAAExceptionEventArgs e) { Errors.Add(e); }
    void OnConfigurationChanged(object sender, NAAConfigurationChangeEventArgs e) { Active = e.ActiveConfiguration; Changes++; }

    /// <summary>
    /// Writes the config file into the working directory and starts the assistant.
    /// </summary>
    protected void Start(string configurations, string assemblies = "<Add name=\"NAstNetlets\"/>")
    {
      File.WriteAllText(Path.Combine(Root, "NetworkAwareAssistant.xml"),
        "<Config><Assemblies>" + assemblies + "</Assemblies>" + configurations + "</Config>");
      NetworkAwareAssistant.Initialize();
    }

    /// <summary>
    /// Starts with one configuration "c" holding the given tests; returns the active name or null.
    /// </summary>
    protected string Pick(string tests)
    {
      Start(Config("", tests));
      return Active == null ? null : Active.Name;
    }

    /// <summary>
    /// One configuration, named "c" unless given a name, with the given netlets and tests.
    /// </summary>
    protected static string Config(string netlets, string tests = "", string name = "c")
    {
      return "<NetworkConfiguration name=\"" + name + "\"><Tests>" + tests + "</Tests><Netlets>" + netlets + "</Netlets></NetworkConfiguration>";
    }

    protected string Folder(string name)
    {
      return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    }

    public void Dispose()
    {
      NetworkAwareAssistant.Change(null);
      NetworkAwareAssistant.Terminate();
      NetworkAwareAssistant.ExceptionsRaised -= OnExceptionsRaised;
      NetworkAwareAssistant.ConfigurationChanged -= OnConfigurationChanged;
      Environment.CurrentDirectory = Path.GetTempPath();
      Directory.Delete(Root, true);
    }
  }
}
