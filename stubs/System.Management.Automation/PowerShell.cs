// Stand-in for Windows PowerShell 5.1's hosting API (System.Management.Automation), which is part of Windows
// and runs nowhere else. Only the members that LauncherHost calls. Invoke runs no script: it reports a missing
// script file as an error, as PowerShell does, and returns without error for one that exists.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Microsoft.PowerShell {
    public enum ExecutionPolicy { RemoteSigned }
}

namespace System.Management.Automation.Runspaces {
    public enum PSThreadOptions { UseCurrentThread }
    public sealed class InitialSessionState {
        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }
    public sealed class Runspace : IDisposable {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public void Open() { }
        public void Dispose() { }
    }
    public static class RunspaceFactory {
        /// <summary>
        /// This stub ignores the session argument, unlike PowerShell, whose runspace takes its
        /// ExecutionPolicy and other settings from it.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState session) { return new Runspace(); }
    }
}

namespace System.Management.Automation {
    public sealed class ErrorRecord {
        public ErrorRecord(Exception exception) { Exception = exception; }
        public Exception Exception { get; private set; }
    }
    public sealed class PSDataStreams {
        public readonly Collection<ErrorRecord> Error = new Collection<ErrorRecord>();
    }
    public sealed class PowerShell : IDisposable {
        string command;
        PowerShell() { Streams = new PSDataStreams(); }
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; private set; }
        public bool HadErrors { get { return Streams.Error.Count != 0; } }
        public PowerShell AddCommand(string name) { command = name; return this; }
        public void Invoke() {
            if (!File.Exists(command)) Streams.Error.Add(new ErrorRecord(new FileNotFoundException("Script not found: " + command, command)));
        }
        public void Dispose() { }
    }
}
