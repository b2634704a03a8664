/*
 * Each test puts one netlet in configuration c, connects it by Start and checks its effect on
 * files, the registry, the printer list or symbolic links. It then undoes the netlet by
 * Change(null) or by a second Start whose configuration fails NotConnected, which must restore
 * what the saved state recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using NAst.Common;
using Xunit;

namespace NAst.Tests
{
  /// <summary>
  /// Each netlet in a configuration, connected by a start or a change and disconnected by a change
  /// or by the next start from its saved state.
  /// </summary>
  public class NetletTests : AssistantFixture
  {
    [Fact]
    public void CopyFilesCopiesTheMatchingFilesAndDisconnectRemovesOnlyThem()
    {
      string source = Folder("source"), destination = Path.Combine(Root, "destination");
      File.WriteAllText(Path.Combine(source, "a.txt"), "a");
      File.WriteAllText(Path.Combine(source, "b.log"), "b");
      // sourceFolder reads %NAST_SOURCE%, so the path is expanded from this variable.
      Environment.SetEnvironmentVariable("NAST_SOURCE", source);

      // The folder it created goes; one that someone else makes later is not its own.
      Start(Config("<CopyFiles sourceFolder=\"%NAST_SOURCE%\" destinationFolder=\"" + destination + "\" searchPattern=\"*.txt\"/>"));
      NetworkAwareAssistant.Change(null);
      Assert.False(Directory.Exists(destination));
      // Recreated by the test with its own file, destination no longer belongs to the netlet, so
      // the next disconnect must keep it.
      File.WriteAllText(Path.Combine(Folder("destination"), "mine.txt"), "m");

      // Only *.txt matches searchPattern: a.txt is copied and b.log is not.
      NetworkAwareAssistant.Change(NetworkAwareAssistant.Configurations[0]);
      Assert.True(File.Exists(Path.Combine(destination, "a.txt")));
      Assert.False(File.Exists(Path.Combine(destination, "b.log")));

      // Only the copied a.txt goes; mine.txt and the folder stay.
      NetworkAwareAssistant.Change(null);
      Assert.False(File.Exists(Path.Combine(destination, "a.txt")));
      Assert.True(File.Exists(Path.Combine(destination, "mine.txt")));
    }

    [Fact]
    public void IEProxySetsOrClearsTheProxyAndRestoresIt()
    {
      // The old proxy is off but has a server, so a restore must bring back both values.
      SetProxy(0, "old.test:3128");
      Start(Config("<IEProxy proxy=\"proxy.test:8080\"/>"));
      AssertProxy(1, "proxy.test:8080");

      // The restart undoes the saved state: enable 0 and the old server return.
      Start(Config("<IEProxy proxy=\"proxy.test:8080\"/>", NotConnected));
      AssertProxy(0, "old.test:3128");

      SetProxy(1, "old.test:3128");
      // disable="yes" turns the proxy off and blanks ProxyServer while the old one was on;
      // Change(null) then restores it.
      Start(Config("<IEProxy proxy=\"proxy.test:8080\" disable=\"yes\"/>"));
      AssertProxy(0, "");

      NetworkAwareAssistant.Change(null);
      AssertProxy(1, "old.test:3128");
    }

    // Windows always has this key; Mono's registry has it once created. A handle is opened for each
    // use, as Mono's keys do not see what another handle wrote and closed.
    const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    static void SetProxy(int enable, string server)
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
      {
        key.SetValue("ProxyEnable", enable);
        key.SetValue("ProxyServer", server);
      }
    }

    static void AssertProxy(int enable, string server)
    {
      // OpenSubKey returns null for a missing key, but SetProxy has created it before any call.
      // GetValue returns the DWORD boxed as an int, which is compared with enable.
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
      {
        Assert.Equal(enable, key.GetValue("ProxyEnable"));
        Assert.Equal(server, key.GetValue("ProxyServer"));
      }
    }

    [Fact]
    public void DefaultPrinterSetsTheNamedPrinterAndRestoresTheOldOne()
    {
      // The second name holds double quotes and a backslash. ManagementObjectSearcher takes them
      // only escaped with backslashes and throws ArgumentException on a query it can't parse, so
      // the empty Errors shows the query was accepted.
      string printers = PrinterList("*Office Laser", "Home \"Ink\" \\ Jet");
      // Single quotes let the XML attribute hold double quotes. The name differs in case and still
      // matches, because Get compares without regard to case.
      Start(Config("<DefaultPrinter printerName='home \"ink\" \\ jet'/>"));
      Assert.Empty(Errors);
      // SetDefaultPrinter rewrote the list with the home printer alone marked, in the case the
      // file already had.
      Assert.Equal(new[] { "Office Laser", "*Home \"Ink\" \\ Jet" }, File.ReadAllLines(printers));

      NetworkAwareAssistant.Change(null);
      Assert.Equal(new[] { "*Office Laser", "Home \"Ink\" \\ Jet" }, File.ReadAllLines(printers));
    }

    [Fact]
    public void DefaultPrinterReportsAnUnknownPrinter()
    {
      string printers = PrinterList("*Office Laser");
      // Get returns only the default Office Laser, so no printer has the name. The error arrives
      // through ExceptionsRaised, and Start does not throw.
      Start(Config("<DefaultPrinter printerName=\"Nowhere\"/>"));
      Assert.Equal("Can't find a printer named Nowhere", Errors.Single().Exceptions.Single().Message);
      Assert.Equal(new[] { "*Office Laser" }, File.ReadAllLines(printers));
    }

    /// <summary>
    /// The printers that the WMI stand-in serves, the default marked with '*'.
    /// </summary>
    string PrinterList(params string[] lines)
    {
      string printers = Path.Combine(Root, "printers.txt");
      File.WriteAllLines(printers, lines);
      Environment.SetEnvironmentVariable("WIN32_PRINTERS", printers);
      return printers;
    }

    [Fact]
    public void ConnectNetworkDriveMapsTheDriveAndDisconnectUnmapsIt()
    {
      string drive = Drive("Z:");
      Start(Config("<ConnectNetworkDrive localDrive=\"Z:\" remotePath=\"\\\\server\\share\"/>"));
      Assert.Empty(Errors);
      // The remote path is stored verbatim as the link's target, backslashes included.
      Assert.Equal("\\\\server\\share", ReadLink(drive));

      NetworkAwareAssistant.Change(null);
      // readlink fails once the link is gone, which ReadLink reports as null.
      Assert.Null(ReadLink(drive));
    }

    [Fact]
    public void ConnectNetworkDriveRemapsADriveInUseAndARestartUnmapsIt()
    {
      string drive = Drive("Y:");
      // symlink makes no parent folders, so drives is created first; symlink returns 0 on success.
      Directory.CreateDirectory(Path.GetDirectoryName(drive));
      Assert.Equal(0, symlink("/elsewhere", drive));
      string netlet = "<ConnectNetworkDrive localDrive=\"Y:\" remotePath=\"/srv/lab\"/>";

      Start(Config(netlet));
      Assert.Empty(Errors);
      Assert.Equal("/srv/lab", ReadLink(drive));

      // The restart unmaps Y: from saved state instead of pointing it back at /elsewhere.
      Start(Config(netlet, NotConnected));
      Assert.Empty(Errors);
      Assert.Null(ReadLink(drive));
    }

    /// <summary>
    /// The mpr.dll stand-in maps a drive as a symbolic link in the folder named by MPR_DRIVES.
    /// </summary>
    string Drive(string letter)
    {
      Environment.SetEnvironmentVariable("MPR_DRIVES", Path.Combine(Root, "drives"));
      return Path.Combine(Root, "drives", letter);
    }

    [DllImport("libc")]
    static extern int symlink(string target, string path);
    [DllImport("libc")]
    static extern int readlink(string path, byte[] buffer, int size);

    static string ReadLink(string path)
    {
      // readlink writes no terminating zero, so only length bytes are decoded; a target longer
      // than the buffer is cut off.
      byte[] buffer = new byte[4096];
      int length = readlink(path, buffer, buffer.Length);
      return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
    }

    [Fact]
    public void OpenFirewallPortRejectsABadPortOrProtocol()
    {
      // A non-numeric port, a missing protocol and an icmp protocol each make Start throw
      // ArgumentException, instead of being reported through ExceptionsRaised.
      foreach (string attributes in new[] { "port=\"http\" protocol=\"tcp\"", "port=\"80\"", "port=\"80\" protocol=\"icmp\"" })
      {
        Assert.Throws<ArgumentException>(() => Start(Config("<OpenFirewallPort " + attributes + "/>")));
      }
    }

    [Fact]
    public void OpenFirewallPortOpensNothingHereAndSavesItsState()
    {
      string openPort = "<OpenFirewallPort port=\"8080\" protocol=\"UDP\"/>";
      Start(Config(openPort));
      Assert.Equal("c", Active.Name);
      Assert.Empty(Errors);

      XmlDocument state = new XmlDocument();
      // The state file lies under XDG_DATA_HOME, which the fixture set to Root/data. It holds XML
      // despite its extension, with the protocol given as UDP saved lower-cased.
      state.Load(Path.Combine(Root, "data", "NetworkAwareAssistant", "CurrentState.dat"));
      XmlElement saved = (XmlElement)state.SelectSingleNode("/CurrentState[@activeConfiguration='c']/OpenFirewallPort");
      Assert.Equal("8080", saved.GetAttribute("port"));
      Assert.Equal("udp", saved.GetAttribute("protocol"));
      Assert.Equal("False", saved.GetAttribute("hasBeenOpened"));

      // Loaded after a restart, a port it never opened is not removed.
      Start(Config(openPort, NotConnected));
      Assert.Empty(Errors);
    }
  }
}
