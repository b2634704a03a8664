/*
 * A named network configuration pairs tests, which decide whether the current network matches,
 * with netlets, which act on connect and undo their actions on disconnect. Initialize builds both
 * lists from the configuration's XML element: it looks up element names in type maps and creates
 * instances through public parameterless constructors. Save and the static Load write and rebuild
 * only the netlets' state, so a configuration restored from the state file can disconnect but has
 * no tests.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace NAst.Common
{
  public class NetworkConfiguration
  {
    List<INetlet> myNetlets = new List<INetlet>();
    List<INetworkTest> myTests = new List<INetworkTest>();
    string _name;
    /// <summary>
    /// Set by Connect and cleared by Disconnect even when individual netlets fail. Save writes
    /// nothing unless it is set.
    /// </summary>
    bool _isConnected = false;

    public string Name { get { return _name; } }

    public NetworkConfiguration(string name)
    {
      _name = name;
    }

    internal bool Test()
    {
      // All tests must pass, and an exception counts as a failure. A configuration with no tests
      // passes on every network.
      foreach (var test in myTests)
      {
        try
        {
          if (!test.Test()) return false;
        }
        catch (Exception ex)
        {
          System.Diagnostics.Trace.TraceError(ex.Message);
          return false;
        }
      }
      return true;
    }

    internal List<Exception> Connect()
    {
      List<Exception> exceptions = new List<Exception>();
      // Every netlet is attempted even if earlier ones throw; the failures are returned for the
      // caller to report.
      foreach (var n in myNetlets)
      {
        try
        {
          n.Connect();
        }
        catch (Exception ex)
        {
          exceptions.Add(ex);
        }
      }
      this._isConnected = true;
      return exceptions;
    }
    internal List<Exception> Disconnect()
    {
      List<Exception> exceptions = new List<Exception>();
      // Netlets are disconnected in the same order they were connected, and each failure is
      // collected without stopping the rest.
      foreach (var n in myNetlets)
      {
        try
        {
          n.Disconnect();
        }
        catch (Exception ex)
        {
          exceptions.Add(ex);
        }
      }
      this._isConnected = false;     
      return exceptions;
    }

    internal void Initialize(XmlElement elmCurrentConfig, Dictionary<string, Type> allNetletsType, Dictionary<string, Type> allTestsType)
    {
      LoadTests(elmCurrentConfig, allTestsType);
      LoadNetlets(elmCurrentConfig, allNetletsType);
    }

    internal void LoadTests(XmlElement elmCurrentConfig, Dictionary<string, Type> allTestsType)
    {
      foreach (var node in elmCurrentConfig.SelectNodes("Tests/*"))
      {
        if (node is XmlElement)
        {
          XmlElement elmTest = node as XmlElement;
          // The element's local name selects the test type. For example, a DnsServer child under
          // Tests with an address attribute yields a DnsServerTester.
          string testName = elmTest.LocalName;

          Type testType = null;
          if (!allTestsType.TryGetValue(testName, out testType))
          {
            System.Diagnostics.Trace.TraceError("Test type " + testName + " not found!");
            continue;
          }
          // GetConstructor with EmptyTypes finds only a public parameterless constructor. Types
          // without one are traced and skipped, as are unknown names.
          ConstructorInfo cons = testType.GetConstructor(Type.EmptyTypes);
          if (cons == null)
          {
            System.Diagnostics.Trace.TraceError("No public constructor with no parameters for test " + testName);
            continue;
          }
          INetworkTest test = cons.Invoke(new object[] { }) as INetworkTest;
          test.Initialize(this._name, elmTest);
          this.myTests.Add(test);

        }
      }
    }

    internal void LoadNetlets(XmlElement elmCurrentConfig, Dictionary<string, Type> allNetletsType)
    {
      foreach (var node in elmCurrentConfig.SelectNodes("Netlets/*"))
      {
        if (node is XmlElement)
        {
          XmlElement elmNetlet = node as XmlElement;
          string netletName = elmNetlet.LocalName;

          INetlet netlet = CreateNetlet(allNetletsType, netletName);
          if (netlet == null)
            continue;
          // Each netlet receives the configuration name and its own element, from which it reads
          // its settings.
          netlet.Initialize(this._name, elmNetlet);
          this.myNetlets.Add(netlet);

        }
      }
    }

    /// <summary>
    /// Used by both LoadNetlets and Load, so the settings file and the state file resolve netlets
    /// by the same NetletAttribute names.
    /// </summary>
    private static INetlet CreateNetlet(Dictionary<string, Type> allNetletsType, string netletName)
    {
      Type netletType = null;
      if (!allNetletsType.TryGetValue(netletName, out netletType))
      {
        System.Diagnostics.Trace.TraceError("Netlet type " + netletName + " not found!");
        return null;
      }
      ConstructorInfo cons = netletType.GetConstructor(Type.EmptyTypes);
      if (cons == null)
      {
        System.Diagnostics.Trace.TraceError("No public constructor with no parameters for netlet " + netletName);
        return null;
      }
      return cons.Invoke(new object[] { }) as INetlet;
    }

    internal void Save(XmlElement currState)
    {
      // A configuration that is not connected leaves CurrentState without an activeConfiguration
      // attribute, which Load reads as nothing active.
      if (!_isConnected) return;
      currState.SetAttribute("activeConfiguration", this._name);
      foreach (var netlet in myNetlets)
      {
        object[] netletInfo = netlet.GetType().GetCustomAttributes(typeof(NetletAttribute), false);
        if (netletInfo != null && netletInfo.Length == 1)
        {
          NetletAttribute netletTag = netletInfo[0] as NetletAttribute;
          // Each netlet gets a child element named after its NetletAttribute so Load can recreate
          // the type by that name. A netlet type without exactly one attribute is left out.
          XmlElement newNode = currState.OwnerDocument.CreateElement(netletTag.Name);
          currState.AppendChild(newNode);
          netlet.SaveState(newNode);
        }
      }
    }

    internal static NetworkConfiguration Load(XmlElement currState, Dictionary<string, Type> allNetletsType)
    {
      string name = currState.GetAttribute("activeConfiguration");
      // A missing name means nothing was active when the state was saved.
      if (string.IsNullOrEmpty(name)) return null;
      NetworkConfiguration config = new NetworkConfiguration(name);
      foreach (var node in currState.SelectNodes("./*"))
      {
        if (node is XmlElement)
        {
          XmlElement elmNetlet = node as XmlElement;
          string netletName = elmNetlet.LocalName;

          INetlet netlet = CreateNetlet(allNetletsType, netletName);
          if (netlet == null)
            continue;
          // Restored netlets get LoadState instead of Initialize, so they hold only what SaveState
          // wrote, which is what Disconnect uses.
          netlet.LoadState(elmNetlet);
          config.myNetlets.Add(netlet);

        }
      }
      return config;

    }
  }
}
