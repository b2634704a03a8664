/*
 * Makes a named printer the Windows default while its configuration is active and puts the
 * previous default back on disconnect, using WMI Win32_Printer objects. Connect remembers which
 * printer was default before the switch. Disconnect restores it only if the default is still the
 * printer this netlet set. Both names are persisted so the restore can run after a restart.
 */
using System;
using NAst.Common;
using System.Xml;
using System.Management;

namespace NAstNetlets
{
  [Netlet("DefaultPrinter")]
  public class ChangeDefaultPrinterNetlet : INetlet
  {
    private string _defaultToSet;
    /// <summary>
    /// Stays null until Connect actually changes the default, so Disconnect otherwise does nothing.
    /// </summary>
    private string _defaultToRestore;
    #region INetlet Members

    public void Initialize(string configurationName, XmlElement config)
    {
      if (config == null) throw new ArgumentNullException("config");
      _defaultToSet = config.GetAttribute("printerName");
    }

    public void Connect()
    {
      // No printerName configured means there is nothing to do.
      if (string.IsNullOrEmpty(_defaultToSet)) return;
      // One query returns both the current default and the target printer, which FindPrinters
      // tells apart.
      using (ManagementObjectSearcher sr = new ManagementObjectSearcher("select * from Win32_Printer where default=1 or name=\"" + EscapeWql(_defaultToSet) + "\""))
      {
        ManagementObject oldPrinter, newPrinter;
        string currentDefaultName;
        FindPrinters(sr, _defaultToSet, out oldPrinter, out newPrinter, out currentDefaultName);

        // When the target is already the default, FindPrinters assigns the same object to both,
        // and nothing is changed or recorded.
        if (!Object.ReferenceEquals(oldPrinter, newPrinter))
        {
          try
          {
            // The method reports a failure by a non-zero return value.
            if (Convert.ToUInt32(newPrinter.InvokeMethod("SetDefaultPrinter", new object[] { })) != 0)
              throw new InvalidOperationException();
            // Recorded only after a successful switch. If no printer was default before, this is
            // null and Disconnect skips the restore.
            this._defaultToRestore = currentDefaultName;

          }
          catch (Exception)
          {
            // Any failure, including a non-zero WMI result, is replaced by an exception naming the
            // requested printer.
            throw new Exception("Unable to set the default printer to " + _defaultToSet);
          }
        }
      }
    }

    public void Disconnect()
    {
      if (string.IsNullOrEmpty(_defaultToRestore)) return;
      using (ManagementObjectSearcher sr = new ManagementObjectSearcher("select * from Win32_Printer where default=1 or name=\"" + EscapeWql(_defaultToRestore) + "\""))
      {
        try
        {
          ManagementObject oldPrinter, newPrinter;
          string currentDefaultName;
          FindPrinters(sr, _defaultToRestore, out oldPrinter, out newPrinter, out currentDefaultName);

          // The printer to restore is already the default, so there is nothing to do.
          if (Object.ReferenceEquals(oldPrinter, newPrinter)) return;
          // something else has been changed the default printer. We do nothing
          if(!this._defaultToSet.Equals(currentDefaultName, StringComparison.InvariantCultureIgnoreCase))
            return;

          if (Convert.ToUInt32(newPrinter.InvokeMethod("SetDefaultPrinter", new object[] { })) != 0)
            throw new InvalidOperationException();
        }
        catch (Exception)
        {
          throw new ApplicationException("Unable to set the default printer back to " + _defaultToRestore);
        }
      }
    }

    public void SaveState(XmlElement elmToSaveTo)
    {
      // Both names are stored so a restored instance can find the printer to restore and also
      // check that the default is still the one it set.
      elmToSaveTo.SetAttribute("oldDefault", this._defaultToRestore);
      elmToSaveTo.SetAttribute("newDefault", this._defaultToSet);
    }

    public void LoadState(XmlElement elmToLoadFrom)
    {
      this._defaultToRestore = elmToLoadFrom.GetAttribute("oldDefault");
      this._defaultToSet = elmToLoadFrom.GetAttribute("newDefault");
    }
    #endregion

    private static string EscapeWql(string value)
    {
      // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
      // not doubled again. For example, a name \\srv\p becomes \\\\srv\\p inside the WQL string
      // literal.
      return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private void FindPrinters(ManagementObjectSearcher sr, string nameToSet,
      out ManagementObject oldPrinter, out ManagementObject newPrinter, out string currentDefaultName)
    {
      ManagementObjectCollection mocol = sr.Get();
      oldPrinter = null;
      newPrinter = null;
      currentDefaultName = null;

      foreach (ManagementObject mo in mocol)
      {
        string name = (string)mo.GetPropertyValue("Name");
        bool isDefault = (bool)mo.GetPropertyValue("Default");

        // Names match case-insensitively. The default printer is found by its Default flag even
        // when it is also the target, and then both outputs are the same object.
        if (name.Equals(nameToSet, StringComparison.InvariantCultureIgnoreCase)) newPrinter = mo;
        if (isDefault)
        {
          oldPrinter = mo;
          currentDefaultName = name;
        }
      }
      // In Connect this exception propagates as is; in Disconnect it is wrapped into the restore
      // error.
      if (newPrinter == null)
      {
        throw new ApplicationException("Can't find a printer named " + _defaultToSet);
      }
    }

  }
}
