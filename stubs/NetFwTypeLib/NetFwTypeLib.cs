// Stand-in for the Windows firewall's COM type library (NetFwTypeLib), which exists only on
// Windows. It declares just what WindowsFirewallChangerNetlet uses, with the SDK's enum values.
// Mono has no COM activation; on an OS whose version major is 6 or more the netlet returns before
// any COM call, so nothing here is ever implemented.
namespace NetFwTypeLib
{
  public enum NET_FW_IP_PROTOCOL_
  {
    NET_FW_IP_PROTOCOL_TCP = 6,
    NET_FW_IP_PROTOCOL_UDP = 17
  }

  public enum NET_FW_IP_VERSION_
  {
    NET_FW_IP_VERSION_V4 = 0
  }

  public enum NET_FW_SCOPE_
  {
    NET_FW_SCOPE_ALL = 0
  }

  public interface INetFwMgr
  {
    INetFwPolicy LocalPolicy { get; }
    void IsPortAllowed(string imageFileName, NET_FW_IP_VERSION_ ipVersion, int portNumber, string localAddress,
      NET_FW_IP_PROTOCOL_ ipProtocol, out object allowed, out object restricted);
  }

  public interface INetFwPolicy
  {
    INetFwProfile CurrentProfile { get; }
  }

  public interface INetFwProfile
  {
    INetFwOpenPorts GloballyOpenPorts { get; }
  }

  public interface INetFwOpenPorts
  {
    void Add(INetFwOpenPort port);
    void Remove(int portNumber, NET_FW_IP_PROTOCOL_ ipProtocol);
  }

  public interface INetFwOpenPort
  {
    int Port { get; set; }
    NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    NET_FW_SCOPE_ Scope { get; set; }
    bool Enabled { get; set; }
    string Name { get; set; }
  }
}
