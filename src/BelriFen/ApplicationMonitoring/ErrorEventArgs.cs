/*
 * Holds event data about a failed operation: its name, the exception and extra text, all set once
 * by the constructor and read-only afterwards.
 */
namespace BelriFen.ApplicationMonitoring {
  using System;

  public class ErrorEventArgs : EventArgs {
    /// <summary>
    /// Values are stored exactly as passed, with no checks, so any of them may be null.
    /// </summary>
    public ErrorEventArgs(string operationName, Exception error, string additionalInformation) {
      this.OperationName = operationName;
      this.Exception = error;
      this.AdditionalInformation = additionalInformation;
    }

    public string OperationName {
      get;
      private set;
    }

    public string AdditionalInformation {
      get;
      private set;
    }

    public Exception Exception {
      get;
      private set;
    }
  }
}
