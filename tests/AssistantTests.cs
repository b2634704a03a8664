/*
 * Each test writes a config file through Start and reads the outcome from disk. CopyFiles netlets
 * copy source/a.txt into a folder named for their configuration, so whether that file or folder
 * exists shows which configuration was connected or undone. ConfigurationChanged events and Errors
 * are collected by the fixture's handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using NAst.Common;
using Xunit;

namespace NAst.Tests
{
  /// <summary>
  /// The program's jobs: start, follow the network, switch by hand, undo after a restart, stop.
  /// </summary>
  public class AssistantTests : AssistantFixture
  {
    /// <summary>
    /// The destination lies under Root and does not exist beforehand, so its absence after a switch
    /// shows that the netlet removed what it created.
    /// </summary>
    string CopyTo(string destination)
    {
      return "<CopyFiles sourceFolder=\"" + Path.Combine(Root, "source") + "\" destinationFolder=\"" + Path.Combine(Root, destination) + "\"/>";
    }

    public AssistantTests()
    {
      File.WriteAllText(Path.Combine(Folder("source"), "a.txt"), "a");
    }

    [Fact]
    public void StartConnectsTheFirstConfigurationWhoseTestsPass()
    {
      // A loaded assembly with a type whose base type's assembly can't be found.
      AssemblyBuilder missing = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Missing"), AssemblyBuilderAccess.Save, Root);
      // Missing is never saved, so Parent's assembly can't be loaded later and resolving Child's
      // base type fails. The start below must cope with such an assembly loaded in the domain.
      Type parent = missing.DefineDynamicModule("Missing.dll").DefineType("Parent", TypeAttributes.Public).CreateType();
      AssemblyBuilder broken = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Broken"), AssemblyBuilderAccess.Save, Root);
      broken.DefineDynamicModule("Broken.dll", "Broken.dll").DefineType("Child", TypeAttributes.Public, parent).CreateType();
      broken.Save("Broken.dll");
      Assembly.Load(File.ReadAllBytes(Path.Combine(Root, "Broken.dll")));

      // away fails its test. office carries an unknown netlet and an unknown test, yet it is
      // picked, so an unknown test does not make it fail. home has no tests but is never reached.
      Start(Config(CopyTo("away"), NotConnected, "away")
        + Config("<NoSuchNetlet/>" + CopyTo("office"), "<NoSuchTest/><IsConnected value=\"true\"/>", "office")
        + Config(CopyTo("home"), "", "home"),
        "<Add name=\"NAstNetlets\"/><Add name=\"NoSuchAssembly\"/>");

      Assert.Equal(new[] { "away", "office", "home" }, NetworkAwareAssistant.Configurations.Select(c => c.Name));
      Assert.Equal("office", Active.Name);
      Assert.True(File.Exists(Path.Combine(Root, "office", "a.txt")));
      Assert.False(Directory.Exists(Path.Combine(Root, "home")));
      // One event reports the unknown assembly and netlet together, not one event per missing
      // name.
      Assert.Equal("Some assemblies/netlets can't be found", Errors.Single().ErrorTitle);

      // The fixture's Dispose calls Change(null) and Terminate again after this.
      NetworkAwareAssistant.Terminate();
      Assert.Empty(NetworkAwareAssistant.Configurations);
    }

    [Fact]
    public void StartWithoutAConfigFileAsksForOne()
    {
      // No Start ran, so Root, the working directory, holds no config file.
      InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => NetworkAwareAssistant.Initialize());
      Assert.Equal("Please configure NetworkAwareAssistant", ex.Message);
    }

    [Fact]
    public void AnAddressChangeChecksTheNetworkOnceASecondLater()
    {
      Start(Config(CopyTo("office")));
      File.Delete(Path.Combine(Root, "office", "a.txt"));
      int changes = Changes;

      // NetworkChange raises no event here: its handler is called as it would call it, twice in a burst.
      MethodInfo addressChanged = typeof(NetworkAwareAssistant).GetMethod("NetworkChange_NetworkAddressChanged", BindingFlags.NonPublic | BindingFlags.Static);
      // Two calls in a row raise no event at once: the check is deferred, and the burst is folded
      // into one.
      addressChanged.Invoke(null, new object[] { null, EventArgs.Empty });
      addressChanged.Invoke(null, new object[] { null, EventArgs.Empty });
      Assert.Equal(changes, Changes);

      // Two seconds leave room for the one-second delay. Exactly one more change event and the
      // restored a.txt show a single reconnect.
      Thread.Sleep(2000);
      Assert.Equal(changes + 1, Changes);
      Assert.True(File.Exists(Path.Combine(Root, "office", "a.txt")));
    }

    [Fact]
    public void ChangeByHandSwitchesTheNetletsAndARestartUndoesIt()
    {
      Start(Config(CopyTo("office"), "", "office") + Config(CopyTo("home"), "", "home"));
      Assert.Equal("office", Active.Name);

      // Index 1 is home, as the configurations keep the file's order.
      NetworkAwareAssistant.Change(NetworkAwareAssistant.Configurations[1]);
      Assert.Equal("home", Active.Name);
      Assert.False(Directory.Exists(Path.Combine(Root, "office")));
      Assert.True(File.Exists(Path.Combine(Root, "home", "a.txt")));

      // This second Start runs without a Terminate. The saved state names home, which now fails
      // its test, so home is undone and nothing is active.
      Start(Config(CopyTo("home"), NotConnected, "home"));
      Assert.Null(Active);
      Assert.False(Directory.Exists(Path.Combine(Root, "home")));
    }

    [Fact]
    public void ARestartUndoesTheSavedConfigurationFirst()
    {
      // The assertions expect %DESKTOP% to resolve to Root/desktop through this variable, and the
      // backslash before docs to act as a path separator.
      Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "desktop"));
      string copyFiles = "<CopyFiles sourceFolder=\"" + Path.Combine(Root, "source") + "\" destinationFolder=\"%DESKTOP%\\docs\"/>";

      Start(Config(copyFiles));
      Assert.True(File.Exists(Path.Combine(Root, "desktop", "docs", "a.txt")));

      // The restart finds no configuration whose tests pass, and undoes the saved one.
      Start(Config(copyFiles, NotConnected));
      Assert.Null(Active);
      // Undoing the saved configuration raises no errors, even though no configuration is
      // connected afterwards.
      Assert.Empty(Errors);
      Assert.False(Directory.Exists(Path.Combine(Root, "desktop", "docs")));
    }
  }
}
