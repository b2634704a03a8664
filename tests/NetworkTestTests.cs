using System;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace NAst.Tests
{
  /// <summary>
  /// Each test in a configuration, on what this machine reports: under Mono the DNS server and
  /// suffix come from /etc/resolv.conf, no DHCP server is listed and the network is available.
  /// </summary>
  public class NetworkTestTests : AssistantFixture
  {
    static readonly IPInterfaceProperties Props = NetworkInterface.GetAllNetworkInterfaces()[0].GetIPProperties();

    [Fact]
    public void IsConnectedPassesOnlyWhenItsValueIsTrue()
    {
      Assert.Equal("c", Pick("<IsConnected value=\"TRUE\"/>"));
      Assert.Null(Pick("<IsConnected value=\"yes\"/>"));
    }

    [Fact]
    public void DnsServerMatchesAddressBeforeValue()
    {
      string dns = Props.DnsAddresses.First().ToString();
      Assert.Equal("c", Pick("<DnsServer address=\"" + dns + "\"/>"));
      Assert.Equal("c", Pick("<DnsServer value=\"" + dns + "\"/>"));
      Assert.Null(Pick("<DnsServer address=\"198.51.100.7\" value=\"" + dns + "\"/>"));
      Assert.Throws<FormatException>(() => Pick("<DnsServer address=\"10.0.0.300\"/>"));
    }

    [Fact]
    public void DnsSuffixMatchesSuffixBeforeValue()
    {
      Assert.Equal("c", Pick("<DnsSuffix value=\"" + Props.DnsSuffix + "\"/>"));
      Assert.Null(Pick("<DnsSuffix suffix=\"no.such.suffix\" value=\"" + Props.DnsSuffix + "\"/>"));
    }

    [Fact]
    public void DhcpServerFindsNoServerHereAndRejectsAMalformedValue()
    {
      Assert.Null(Pick("<DhcpServer address=\"198.51.100.7\"/>"));
      Assert.Throws<FormatException>(() => Pick("<DhcpServer value=\"dhcp.local\"/>"));
    }
  }
}
