namespace MITEVEX.Models.DTO.System;

/// <summary>
/// Severity of a nanny's status, ordered so the highest value is the worst (HelicopterMom takes the
/// maximum). The first four values line up with OnlineStatus, which InternetStatus casts. Other
/// names of the same levels are aliases; Muted sorts below everything.
/// </summary>
public enum NannyStatusLevel
{
    Muted = -1,
    Unknown = 0,
    OK = 1,
    Warning = 2,
    Alert = 3,
    Ok = OK,
    Good = OK,
    Resolved = OK,
    InSync = OK,
    Warn = Warning,
    Caution = Warning,
    MonitorClosely = Warning,
    Error = Alert,
    AttentionRequired = Alert,
    Fatal = Alert,
    AccessDenied = Alert,
}
