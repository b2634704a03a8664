/*
 * Passes when any network interface on the machine lists the configured DNS server among its DNS
 * addresses.
 */
using System;
using NAst.Common;
using System.Xml;
using System.Net.NetworkInformation;
using System.Net;

namespace NAst.Common
{
  class DnsServerTester : INetworkTest
  {
    private IPAddress _dnsServerAddress;
    #region INetworkTest Members

    public void Initialize(string configurationName, XmlElement config)
    {
      // The address comes from the "address" attribute, or from "value" when that is empty. If
      // both are empty the field stays null, and Test then matches no interface. IPAddress.Parse
      // throws on a malformed address.
      string dnsServerAsStr = config.GetAttribute("address");
      if(string.IsNullOrEmpty(dnsServerAsStr)) dnsServerAsStr = config.GetAttribute("value");
      if (!string.IsNullOrEmpty(dnsServerAsStr))
      {
        this._dnsServerAddress = IPAddress.Parse(dnsServerAsStr);
      }
    }

    public bool Test()
    {
      foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
      {
        IPInterfaceProperties props = iface.GetIPProperties();
        if (props != null)
        {
          foreach (IPAddress dnsAddr in props.DnsAddresses)
          {
            if (dnsAddr.Equals(_dnsServerAddress))
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    #endregion
  }
}
