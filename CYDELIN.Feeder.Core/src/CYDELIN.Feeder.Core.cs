/*
 * Holds connection and client identification settings for a frame source, with defaults for all
 * but host and control port. The silence, keep-alive and pre-keep-alive hook settings are internal
 * and init-only, so they are set only within the assembly at construction.
 */
using System;

namespace CYDELIN.Feeder.Core;

/// <summary>Configuration for an CYDELIN source connection.</summary>
public sealed class CydelinSourceOptions
{
    public string Host { get; set; } = "";
    public int ControlPort { get; set; }
    public string Username { get; set; } = "CYDELIN_User";
    public string ClientVersion { get; set; } = "2.6";
    public string ComputerId { get; set; } = "NA";
    public TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(15);
    internal TimeSpan SilenceCheckInterval { get; init; } = TimeSpan.FromSeconds(20);
    internal TimeSpan KeepAliveInterval { get; init; } = TimeSpan.FromSeconds(60);
    internal Action? BeforeKeepAlive { get; init; }
}
