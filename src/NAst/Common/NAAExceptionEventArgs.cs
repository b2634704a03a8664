using System;
using System.Collections.Generic;

namespace NAst.Common
{
  /// <summary>
  /// Carries the errors gathered while changing configuration or loading assemblies, with a title
  /// for them.
  /// </summary>
  public class NAAExceptionEventArgs : EventArgs
  {
    List<Exception> _exceptions;
    string _errorTitle;

    /// <summary>
    /// Return or set the exceptions raised during the configuration change
    /// </summary>
    public List<Exception> Exceptions { get { return _exceptions; } set { _exceptions = value; } }

    /// <summary>
    /// Return or set the title describing the error
    /// </summary>
    public string ErrorTitle { get { return _errorTitle; } set { _errorTitle = value; } }

    internal NAAExceptionEventArgs(string errorTitle, List<Exception> exceptions)
    {
      this._errorTitle = errorTitle;
      this._exceptions = exceptions;
    }
  }
}
