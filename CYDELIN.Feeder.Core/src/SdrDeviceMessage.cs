using System;

namespace CYDELIN.Feeder.Core;

/// <summary>RTL-SDR `device` record from `list-devices --radio rtlsdr`.</summary>
public sealed record SdrDeviceMessage(
    long Index,
    string Serial,
    string Name,
    string Manufacturer = "",
    string Product = "",
    string Radio = "rtlsdr") : DecoderMessage;
