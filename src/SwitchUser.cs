/*
 * Runs code as another Windows account. The constructor logs the account on interactively and
 * impersonates it on the calling thread, and Impersonated records whether that succeeded. A failed
 * logon or impersonation throws nothing and only leaves Impersonated false. Unimpersonate reverts
 * the thread and closes the logon token; a second call does nothing, because both the flag and the
 * token are reset.
 */
using System;
using System.Runtime.InteropServices;

namespace Belnelia.BPC.OpcUa.Server
{
  /// <summary>
  /// Logs a Windows user on and impersonates it on the current thread until Unimpersonate.
  /// </summary>
  public class SwitchUser
  {
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    private IntPtr m_token = IntPtr.Zero;

    public bool Impersonated { get; private set; }

    public SwitchUser(string userName, string password)
    {
      if (LogonUser(userName, null, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out m_token))
      {
        // The token is kept even if impersonation fails, so Unimpersonate still closes it.
        Impersonated = ImpersonateLoggedOnUser(m_token);
      }
    }

    public void Unimpersonate()
    {
      if (Impersonated)
      {
        // The thread is reverted before the token is closed.
        RevertToSelf();
        Impersonated = false;
      }
      if (m_token != IntPtr.Zero)
      {
        CloseHandle(m_token);
        m_token = IntPtr.Zero;
      }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool RevertToSelf();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);
  }
}
