/*
 * Shared helpers: a logger contract with a Trace-based implementation, a Windows version number, a
 * scope that suspends the thread's impersonation, and localized strings looked up by message id.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Runtime.InteropServices;

namespace Intel.SBA.Utils
{
    public interface ILogger
    {
        void Verbose(string message);

        void Error(Exception exception);

        void Error(string message);
    }

    public class SbaLogger : ILogger
    {
        /// <summary>
        /// One shared instance; it writes through Trace, so nothing shows unless a listener is
        /// added.
        /// </summary>
        public static readonly SbaLogger Instance = new SbaLogger();

        public void Verbose(string message)
        {
            Trace.WriteLine(message, "Verbose");
        }

        public void Error(Exception exception)
        {
            Trace.WriteLine(exception.ToString(), "Error");
        }

        public void Error(string message)
        {
            Trace.WriteLine(message, "Error");
        }
    }

    // a Windows version's major * 10 + minor; 0 on a host that is not Windows
    public enum OsVersion
    {
        Win7 = 61
    }

    public static class WindowsVersion
    {
        public static OsVersion Version
        {
            get
            {
                var os = Environment.OSVersion;
                // Version 6.1 gives 6 * 10 + 1 = 61, which is Win7; numbers with no named member
                // still compare, so 6.2 gives 62 and counts as Win7 or later.
                return os.Platform == PlatformID.Win32NT ? (OsVersion)(os.Version.Major * 10 + os.Version.Minor) : 0;
            }
        }
    }

    // undoes the thread's impersonation until Dispose
    public sealed class RevertToSelfContext : IDisposable
    {
        private const int TokenImpersonate = 4;
        private readonly IntPtr _token;

        public RevertToSelfContext()
        {
            // OpenThreadToken fails when the thread is not impersonating, leaving _token zero, so
            // nothing is reverted and Dispose does nothing; openAsSelf checks access as the
            // process, not as the impersonated user.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && OpenThreadToken(GetCurrentThread(), TokenImpersonate, true, out _token))
            {
                RevertToSelf();
            }
        }

        public void Dispose()
        {
            if (_token != IntPtr.Zero)
            {
                // A zero thread handle means the current thread, so Dispose must run on the thread
                // that created the context to restore its impersonation.
                SetThreadToken(IntPtr.Zero, _token);
                CloseHandle(_token);
            }
        }

        [DllImport("advapi32.dll")]
        private static extern bool OpenThreadToken(IntPtr thread, int desiredAccess, bool openAsSelf, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("advapi32.dll")]
        private static extern bool RevertToSelf();

        [DllImport("advapi32.dll")]
        private static extern bool SetThreadToken(IntPtr thread, IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }

    public enum MessagesId
    {
        CannotSaveManageUpdatesEnableTask
    }

    public static class LocalizedMessages
    {
        /// <summary>
        /// Reads the Messages resources embedded in this assembly, for the current UI culture.
        /// </summary>
        private static readonly ResourceManager _resources = new ResourceManager("PcHealthCenter.Common.Messages", typeof(LocalizedMessages).Assembly);

        public static string GetMessage(MessagesId id)
        {
            // The member's name is the resource key, so renaming a member changes the string read;
            // a missing key gives null.
            return _resources.GetString(id.ToString());
        }
    }
}
