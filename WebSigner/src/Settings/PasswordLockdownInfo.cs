using System;

namespace WebSigner.Settings
{
    /// <summary>
    /// Wrong-password lockout state of one P12 file, kept per file in
    /// ISettings.P12PasswordLockdownInfos.
    /// </summary>
    public class PasswordLockdownInfo
    {
        public Int32 FailedAttempts { get; set; }
        public Int64 LastFailedAttemptInTicks { get; set; }
    }
}
