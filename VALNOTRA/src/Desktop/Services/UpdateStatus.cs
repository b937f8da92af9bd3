/*
 * Defines the states the update engine reports and a record pairing a state with a key, arguments,
 * raw text and version.
 */
using System;

namespace VALNOTRA.Desktop.Services;

public enum UpdateState
{
    Disabled,
    NotInstalled,
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToApply,
    Applying,
    Error
}

public sealed record UpdateStatus(
    UpdateState State,
    string Key,
    object?[] Args,
    string? Raw = null,
    string? Version = null);
