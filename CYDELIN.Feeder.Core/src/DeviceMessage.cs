using System;

namespace CYDELIN.Feeder.Core;

/// <summary>`device` record from `list-devices`.</summary>
public sealed record DeviceMessage(long Index, string Name, long Channels)
    : DecoderMessage;
