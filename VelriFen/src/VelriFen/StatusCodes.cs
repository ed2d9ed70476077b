using System;

namespace VelriFen
{
    /// <summary>
    /// Exit code of a run. It is compared with both StatusCodeEnum and InstallStatus, so it is a
    /// constant zero rather than an enum member.
    /// </summary>
    internal static class ExitCodes
    {
        internal const int Success = 0;
    }

    /// <summary>
    /// Status of a run as the report and the exit code carry it. Success and NoError are the
    /// same value; 12 is what RunProcess returns when a program times out.
    /// </summary>
    public enum StatusCodeEnum
    {
        Success = 0,
        NoError = 0,
        DownloadFailure = 1,
        ExtractFailuare = 2,
        ConfigFileError = 3,
        UnKnownException = 4,
        SSLCertificateError = 5,
        NoUpdates = 7,
        F_NotOptedIn = 8,
        UserCanceled = 9,
        HPSANotInstalled = 10,
        FileNotExist = 11,
        TimeoutPostAction = 12,
        DOWNLOAD_TIMEOUT = 12,
        NotHPURL = 13,
        InvalidURL = 14,
        FileNotSigned = 15,
        FileIsNotSigned = 16,
        HPSAInstallerNotFound = 17,
        DownloadNet45Failure = 18,
        InstallNet45Failure = 19,
        Net45RequireReboot = 20,
        DownloadHPSALightFailure = 21,
        InstallHPSALightFailure = 22,
        ProcessRunFail = 23,
        FAIL_VALIDATE_FILE_SIGN = 24,
        FAIL_FILE_DONT_EXIST = 25,
    }

    /// <summary>
    /// Result of installing one or more downloaded packages.
    /// </summary>
    public enum InstallStatus
    {
        Pass = 0,
        Fail,
        Reboot,
        Timeout,
        ExtractFailuare,
        NoInstall,
    }

    /// <summary>
    /// Kinds of update, needed or applied, sent in the report as Int16 bit masks.
    /// </summary>
    [Flags]
    public enum UpdateType
    {
        None = 0,
        SelfUpdate = 0x1,
        SSFComponent = 0x2,
        FrameworkPatch = 0x4,
        HPSAPatch = 0x8,
        Resources = 0x10,
        HPSFConfig = 0x20,
        Translations = 0x40,
        Solutions = 0x80,
        Warranty = 0x100,
        HPSALight = 0x200,
        Net45Install = 0x400,
        HPSAObjectMetricsPatch = 0x800,
    }
}
