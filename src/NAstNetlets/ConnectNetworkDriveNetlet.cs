/*
 * Maps a local drive letter to a network share on connect and removes that mapping on disconnect,
 * through the ANSI WNet functions of mpr.dll. Only the drive letter is persisted, since that is
 * all that cancelling the mapping needs.
 */
using System;
using NAst.Common;
using System.Xml;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace NAstNetlets
{
  [Netlet("ConnectNetworkDrive")]
  public class ConnectNetworkDriveNetlet : INetlet
  {
    string _remotePath;
    string _localDrive;

    #region INetlet Members

    public void Initialize(string configurationName, XmlElement config)
    {
      
      _remotePath = config.GetAttribute("remotePath");
      _localDrive = config.GetAttribute("localDrive");
    }

    public void Connect()
    {
      ConnectDrive(_localDrive, _remotePath);
    }

    public void Disconnect()
    {
      // we do nothing if we have an empty local drive
      if(!string.IsNullOrEmpty(_localDrive))
        DisconnectDrive(_localDrive);
    }

    public void SaveState(XmlElement elmToSaveTo)
    {
      elmToSaveTo.SetAttribute("localDrive", _localDrive);
    }

    public void LoadState(XmlElement elmToLoadFrom)
    {
      _localDrive = elmToLoadFrom.GetAttribute("localDrive");
    }
    #endregion

    // Structure for NetResource
    private struct NetResource
    {
      /// <summary>
      /// Field order and the ANSI string marshalling must match the native structure that
      /// WNetAddConnection2A expects; reordering the fields breaks the call.
      /// </summary>
      public int dwScope;
      public int dwType;
      public int dwDisplayType;
      public int dwUsage;
      [MarshalAs(UnmanagedType.LPStr)]
      public string lpLocalName;
      [MarshalAs(UnmanagedType.LPStr)]
      public string lpRemoteName;
      [MarshalAs(UnmanagedType.LPStr)]
      public string lpComment;
      [MarshalAs(UnmanagedType.LPStr)]
      public string lpProvider;
    }

    // implements dll call to map drive
    [DllImport("mpr.dll")]
    static extern int WNetAddConnection2A(ref NetResource resource, string lpPassword, string lpUserName, UInt32 dwFlags);
    [DllImport("mpr.dll")]
    static extern int WNetCancelConnection2A([MarshalAs(UnmanagedType.LPStr)] string lpName, int dwFlags, bool fForce);

    const int
      ERROR_SUCCESS = 0,
    ERROR_ALREADY_ASSIGNED = 85;

    static void ConnectDrive(string drive, string netPath)
    {
      NetResource netRes = new NetResource();
      netRes.dwType = 1;
      netRes.lpLocalName = drive;
      netRes.lpRemoteName = netPath;
      // No password or user name is passed, so the connection uses the current user's credentials.
      int result = WNetAddConnection2A(ref netRes, null, null, 1);

      switch (result)
      {
        case ERROR_SUCCESS:
          return;
        // If the drive letter is already in use, the existing mapping is forcibly removed and the
        // connection is retried once. A second failure throws with its Win32 error code.
        case ERROR_ALREADY_ASSIGNED:
          DisconnectDrive(drive);
          result = WNetAddConnection2A(ref netRes, null, null, 1);
          if (result != ERROR_SUCCESS)
            throw new Win32Exception(result);
          break;
        default:
          throw new Win32Exception(result);
      }
    }

    static void DisconnectDrive(string disk)
    {
      // Force is set, so the mapping is removed even while files on it are open.
      int result = WNetCancelConnection2A(disk, 1, true);
      switch (result)
      {
        // Result 2250 is accepted like success, so disconnecting does not fail on it.
        case ERROR_SUCCESS: case 2250: break;
        default:
          throw new Win32Exception(result);
      }
    }
  }
}
