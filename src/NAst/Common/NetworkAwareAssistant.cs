/*
 * Watches for network address changes and keeps at most one configured network configuration
 * active: the first one whose tests all pass. It switches by disconnecting the previous
 * configuration and connecting the new one. Initialize reads the XML settings, loads netlet
 * assemblies, restores the configuration saved by the last run, and makes a first selection. After
 * that, address-change events start a one-shot timer whose expiry reruns the selection. Every
 * switch writes the active configuration's netlet state to a file so a later run can undo it, and
 * errors are reported through ExceptionsRaised rather than thrown. Initialize, both Change
 * overloads and Terminate lock on the class, so a timer-driven switch cannot interleave with them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NAst.Common
{
  public static class NetworkAwareAssistant
  {
    static List<NetworkConfiguration> _confs = new List<NetworkConfiguration>();
    static NetworkConfiguration _currentConfig = null;
    /// <summary>
    /// One-second delay. With AutoReset off the timer fires once per Start, so a burst of address
    /// changes within that second leads to a single reselection.
    /// </summary>
    static System.Timers.Timer _timerUpdate = new System.Timers.Timer(1000);

    public static System.Collections.ObjectModel.ReadOnlyCollection<NetworkConfiguration> Configurations
    {
      // AsReadOnly wraps the live list, so the view reflects later Initialize or Terminate calls.
      get { return _confs.AsReadOnly(); }
    }

    static NetworkAwareAssistant()
    {
      _timerUpdate.Elapsed += new System.Timers.ElapsedEventHandler(_timerUpdate_Elapsed);
      _timerUpdate.AutoReset = false;
    }


    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Initialize()
    {
      // Clearing first lets Initialize be called again to reload the file without duplicating
      // configurations.
      _confs.Clear();
      // Throws InvalidOperationException when no settings file is found, before any event is
      // subscribed.
      XmlDocument doc = LoadConfig();

      LoadConfig(doc);

      // Removing the handler before adding it keeps repeated Initialize calls from subscribing
      // twice.
      NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
      NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);

      // The first selection runs synchronously, so a configuration is chosen by the time
      // Initialize returns.
      Change();
    }

    #region ExceptionRaised event
    /// <summary>
    /// This event is raised when an exception occurs during the change of configuration.
    /// In such a case, some task may have not been achieved (particularly task in disconnection)
    /// and the whole system may not be completely stable. A new configuration change should allow
    /// to recover.
    /// </summary>
    public static event NAAExceptionEventHandler ExceptionsRaised;
    /// <summary>
    /// Raise ExceptionRaised event
    /// </summary>
    /// <param name="exception"></param>
    private static void OnExceptionsRaised(string errorTitle, Exception exception)
    {
      OnExceptionsRaised(errorTitle, new List<Exception>(new Exception[] { exception }));
    }
    #endregion
    private static void OnExceptionsRaised(string errorTitle, Exception[] exceptions)
    {
      OnExceptionsRaised(errorTitle, new List<Exception>(exceptions));
    }
    private static void OnExceptionsRaised(string errorTitle, List<Exception> exceptions)
    {
      // Copying the delegate to a local keeps an unsubscribe between the null check and the call
      // from causing a null invocation. The sender is null because the class is static.
      NAAExceptionEventHandler eh = ExceptionsRaised;
      if (eh != null)
        eh(null, new NAAExceptionEventArgs(errorTitle, exceptions));
    }

    #region ConfigurationLoaded
    /// <summary>
    /// Raised when the configurations describes in the file are loaded
    /// </summary>
    public static event EventHandler ConfigurationLoaded;
    private static void OnConfigurationLoaded()
    {
      EventHandler eh = ConfigurationLoaded;
      if (eh != null)
        eh(null, EventArgs.Empty);
    }
    #endregion

    #region ConfigurationChanged
    /// <summary>
    /// Raised when the configuration has been changed
    /// </summary>
    public static event NAAConfigurationChangeEventHandler ConfigurationChanged;
    private static void OnConfigurationChanged(NetworkConfiguration newConfig)
    {
      NAAConfigurationChangeEventHandler nch = ConfigurationChanged;
      if (nch != null)
        nch(null, new NAAConfigurationChangeEventArgs(newConfig));
    }
    #endregion

    private static XmlDocument LoadConfig()
    {
      string fileName = FindConfigDocument();
      if (string.IsNullOrEmpty(fileName))
      {
        throw new InvalidOperationException("Please configure NetworkAwareAssistant");
      }
      XmlDocument doc = new XmlDocument();
      doc.Load(fileName);
      return doc;
    }

    private static void LoadConfig(XmlDocument doc)
    {
      // Netlet types must be known before LoadState, because restoring the saved configuration
      // recreates its netlets by name.
      Dictionary<string, Type> allNetletsType = FindNetletsType(doc);
      Dictionary<string, Type> allTestsType = FindTestsType(doc);

      // Restores the previous run's active configuration into _currentConfig, so the first Change
      // disconnects it. It is a separate object from the configurations built below.
      LoadState(allNetletsType);

      foreach (var node in doc.SelectNodes("/Config/NetworkConfiguration"))
      {
        XmlElement elmConfig = node as XmlElement;
        // Configurations keep document order, which is the priority order Change() uses.
        NetworkConfiguration config = new NetworkConfiguration(elmConfig.GetAttribute("name"));
        config.Initialize(elmConfig, allNetletsType, allTestsType);
        _confs.Add(config);
      }
      OnConfigurationLoaded();
    }

    private static Dictionary<string, Type> FindTestsType(XmlDocument doc)
    {
      Dictionary<string, Type> allTestsType = new Dictionary<string, Type>();
      allTestsType.Add("IsConnected", typeof(IsConnectedTester));
      allTestsType.Add("DhcpServer", typeof(DhcpServerTester));
      allTestsType.Add("DnsServer", typeof(DnsServerTester));
      allTestsType.Add("DnsSuffix", typeof(DnsSuffixTester));
      return allTestsType;
    }

    private static Dictionary<string, Type> FindNetletsType(XmlDocument doc)
    {
      Dictionary<string, Type> allNetletsType = new Dictionary<string, Type>();
      List<Exception> exceptions = new List<Exception>();
      // Loading each listed assembly makes its types visible to the scan of loaded assemblies
      // below. A load failure is traced and collected but does not stop the scan.
      foreach (var node in doc.SelectNodes("/Config/Assemblies/Add"))
      {
        XmlElement elmAssembly = node as XmlElement;
        string name = elmAssembly.GetAttribute("name");
        if (string.IsNullOrEmpty(name))
          continue;
        try
        {
          Assembly.Load(name);
        }
        catch (Exception ex)
        {
          System.Diagnostics.Trace.TraceError("Unable to load assembly " + name + " : " + ex.Message);
          exceptions.Add(ex);
        }
      }
      foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type[] types;
        try
        {
          types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
          // Types whose dependencies can't be loaded are skipped; the others are still scanned.
          types = Array.FindAll(ex.Types, t => t != null);
        }
        foreach (var type in types)
        {
          object[] netletInfo = type.GetCustomAttributes(typeof(NetletAttribute), false);
          if (netletInfo != null && netletInfo.Length == 1)
          {
            NetletAttribute netletTag = netletInfo[0] as NetletAttribute;
            // A type counts as a netlet only if it carries exactly one NetletAttribute. Its Name
            // becomes the element name used in the settings and the state file, and Add throws
            // ArgumentException if two types share a name.
            allNetletsType.Add(netletTag.Name, type);
          }
        }
      }
      if (exceptions.Count > 0)
      {
        // Load failures are reported together in one event, and loading continues with the netlets
        // that were found.
        OnExceptionsRaised("Some assemblies/netlets can't be found", exceptions);
      }
      return allNetletsType;
    }

    public static string FindConfigDocument()
    {
      // The file is looked for in per-user local application data, then roaming application data,
      // then the current working directory. Null means none exists.
      string fileName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      fileName = Path.Combine(fileName, "NetworkAwareAssistant\\NetworkAwareAssistant.xml");
      if (File.Exists(fileName))
        return fileName;

      fileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      fileName = Path.Combine(fileName, "NetworkAwareAssistant\\NetworkAwareAssistant.xml");
      if (File.Exists(fileName))
        return fileName;

      if (File.Exists("NetworkAwareAssistant.xml"))
        return "NetworkAwareAssistant.xml";

      return null;
    }
    private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
    {
      // Only the first change in a burst starts the timer; later ones while it is pending are
      // absorbed.
      if (!_timerUpdate.Enabled)
      {
        _timerUpdate.Start();
      }
    }

    private static void _timerUpdate_Elapsed(object sender, ElapsedEventArgs e)
    {
      // Runs on a thread-pool thread, and the Synchronized attribute on Change serializes it with
      // the other entry points.
      Change();
    }

    private static void LoadState(Dictionary<string, Type> allNetletsType)
    {
      string saveName = GetSaveFileName();
      // Without a saved file nothing is restored and _currentConfig is left as it is.
      if (!File.Exists(saveName)) return;

      XmlDocument doc = new XmlDocument();
      doc.Load(saveName);

      // Load returns null when the saved state names no active configuration.
      _currentConfig = NetworkConfiguration.Load(doc.DocumentElement, allNetletsType);

    }

    private static void SaveState()
    {
      XmlDocument doc = new XmlDocument();
      string saveName = GetSaveFileName();
      XmlElement elmState = doc.CreateElement("CurrentState");
      doc.AppendChild(elmState);

      // With no active configuration the file holds an empty CurrentState element, which LoadState
      // turns back into null.
      if (_currentConfig != null)
      {
        _currentConfig.Save(elmState);
      }

      // Creates the folder on the first save.
      Directory.CreateDirectory(Path.GetDirectoryName(saveName));
      doc.Save(saveName);

    }

    private static string GetSaveFileName()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetworkAwareAssistant\\CurrentState.dat");
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private static void Change()
    {
      bool wasChanged = false;
      try
      {
        // Configurations are tried in file order and the first whose tests all pass is chosen.
        // When none passes, Change(null) disconnects the current one and leaves nothing active.
        foreach (NetworkConfiguration cfg in _confs)
        {

          if (cfg.Test())
          {
            Change(cfg); wasChanged = true; break;
          }
        }
        if (!wasChanged)
        {
          Change(null);
        }
      }
      catch(Exception ex)
      {
        // A failure is reported through the event; nothing is thrown back to the timer or to
        // Initialize.
        OnExceptionsRaised("Errors while changing configuration", ex);
      }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Change(NetworkConfiguration cfg)
    {
      List<Exception> exceptions = new List<Exception>();     
      try
      {

        // The current configuration is disconnected and cleared first, even when cfg is the same
        // object.
        if (_currentConfig != null)
        {
          List<Exception> ex = _currentConfig.Disconnect();
          if(ex.Count>0)
            exceptions.AddRange(ex);
          _currentConfig = null;
        }
        // Because _currentConfig is null at this point, this check only skips connecting when cfg
        // is null. Selecting the already active configuration therefore disconnects and reconnects
        // it.
        if (!Object.ReferenceEquals(_currentConfig, cfg))
        {
          _currentConfig = cfg;
          if (cfg != null)
          {
            List<Exception> ex = _currentConfig.Connect();
            if(ex.Count>0)
              exceptions.AddRange(ex);
         }
        }
      }
      catch(Exception ex)
      {
        // An unexpected failure stops the switch midway but still falls through to saving and
        // reporting.
        exceptions.Add(ex);
      }
      // State is saved whatever happened, recording what _currentConfig now holds so the next run
      // can undo it.
      SaveState();
      if(exceptions.Count>0)
      {
        OnExceptionsRaised("Errors while changing configuration", exceptions);
      }
      // Fires after any error event and passes the configuration now active, which is null when
      // nothing matched.
      OnConfigurationChanged(_currentConfig);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void Terminate()
    {
      // Stops reacting to network changes. The active configuration is not disconnected, and the
      // saved state file stays in place.
      NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
      _timerUpdate.Stop();
      _confs.Clear();
    }
  }
}
