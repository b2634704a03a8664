/*
 * Passes when at least one network interface reports exactly the configured DNS suffix.
 */
using System;
using NAst.Common;
using System.Xml;
using System.Net.NetworkInformation;

namespace NAst.Common
{
  class DnsSuffixTester : INetworkTest
  {
    #region INetworkTest Members
    string _expectedSuffix = "";
    
    public void Initialize(string configurationName, XmlElement config)
    {
      // Reads "suffix" and falls back to "value". Test compares ordinally and case-sensitively, so
      // "Example.lan" does not match "example.lan".
      _expectedSuffix = config.GetAttribute("suffix");
      if(string.IsNullOrEmpty(_expectedSuffix))
        _expectedSuffix = config.GetAttribute("value");
    }

    public bool Test()
    {
      foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
      {
        IPInterfaceProperties props = iface.GetIPProperties();
        if (props != null && string.Equals(props.DnsSuffix, _expectedSuffix))        
        {
          return true;
        }
      }
      return false;
    }

    #endregion
  }
}
