/*
 * Opens a TCP or UDP port in the Windows Firewall through its COM objects while its configuration
 * is active, and closes it again on disconnect. It closes only a port it opened itself, as tracked
 * by _hasBeenOpened. That flag is persisted with the port and protocol so a restored instance can
 * still close the port.
 */
using System;
using System.Collections.Generic;
using NAst.Common;
using System.Xml;
using NetFwTypeLib;

namespace NAstNetlets
{
  [Netlet("OpenFirewallPort")]
  public class WindowsFirewallChangerNetlet : INetlet
  {
    private bool _hasBeenOpened = false;
    private int _port = 0;
    private NET_FW_IP_PROTOCOL_ _protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

    public void Initialize(string configurationName, XmlElement config)
    {
      // Port and protocol are required. A non-numeric port, or a protocol other than tcp or udp in
      // any letter case, throws ArgumentException out of configuration loading.
      string portAsStr = config.GetAttribute("port");
      if(!int.TryParse(portAsStr, out _port))
      {
        throw new ArgumentException("invalid port : " + portAsStr);
      }
      switch(config.GetAttribute("protocol").ToLower())
      {
        default:
          throw new ArgumentException("invalid protocol : " + config.GetAttribute("protocol"));
        // GetAttribute returns an empty string for a missing attribute, which lands here.
        case "":
          throw new ArgumentException("please specify tcp or udp protocol");
        case "udp": _protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP; break;
        case "tcp": _protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP; break;
      }
    }

    public void Connect()
    {
      // On OS major version 6 or later this returns without opening anything, leaving
      // _hasBeenOpened false so Disconnect also does nothing.
      if (Environment.OSVersion.Version.Major >= 6) return;
      
      Type fwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
      INetFwMgr fwManager = Activator.CreateInstance(fwMgrType) as INetFwMgr;

      object isEnabled, ruleExists;
      fwManager.IsPortAllowed(null, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, _port, null, _protocol, out isEnabled, out ruleExists);

      // When the port is already allowed, nothing is added and the flag stays false, so Disconnect
      // leaves that existing opening alone.
      if (isEnabled is bool && ((bool)isEnabled))
        return;
      // port already opened
      INetFwProfile fwProfile = fwManager.LocalPolicy.CurrentProfile;


      Type fwOpenPortType = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
      INetFwOpenPort fwOpenPort = Activator.CreateInstance(fwOpenPortType) as INetFwOpenPort;

      fwOpenPort.Port = _port;
      fwOpenPort.Protocol = _protocol;
      fwOpenPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
      fwOpenPort.Enabled = true;
      fwOpenPort.Name = "Network openend port " + _port;

      // The port is added to the current profile's globally open ports, for all scopes, under a
      // name containing the port number.
      fwProfile.GloballyOpenPorts.Add(fwOpenPort);

      _hasBeenOpened = true;
    }

    public void Disconnect()
    {
      if (!_hasBeenOpened) return;
      Type fwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
      INetFwMgr fwManager = Activator.CreateInstance(fwMgrType) as INetFwMgr;

      INetFwProfile fwProfile = fwManager.LocalPolicy.CurrentProfile;

      // Removal is by port and protocol in the current profile.
      fwProfile.GloballyOpenPorts.Remove(_port, _protocol);
      _hasBeenOpened = false;
    }

    public void SaveState(XmlElement elmToSaveTo)
    {
      elmToSaveTo.SetAttribute("hasBeenOpened", _hasBeenOpened.ToString());
      // Protocol is stored as "tcp" or "udp", the same spelling that Initialize and LoadState
      // accept.
      elmToSaveTo.SetAttribute("protocol", _protocol == NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP? "tcp" : "udp");
      elmToSaveTo.SetAttribute("port", _port.ToString());
    }

    public void LoadState(XmlElement elmToLoadFrom)
    {
      _hasBeenOpened = false;
      // The flag and port start from false and 0, so a missing or unparsable attribute yields
      // those values. An unknown or missing protocol keeps the existing value, which is TCP for a
      // new instance.
      bool.TryParse(elmToLoadFrom.GetAttribute("hasBeenOpened"), out _hasBeenOpened);
      _port = 0;
      int.TryParse(elmToLoadFrom.GetAttribute("port"), out _port);
      switch (elmToLoadFrom.GetAttribute("protocol").ToLower())
      {
        default: return;
        case "":
          return;
        case "udp": _protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP; break;
        case "tcp": _protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP; break;
      }
    }
  }
}
