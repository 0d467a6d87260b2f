/*
 * One row of the Addresses tab: a CYDELIN address, the name the book files for it, and what the
 * running feed counted for it. Name is edited in the grid and reassigned by code, and the counts
 * change on every refresh, so each change is announced for the grid to repaint the row.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

public sealed class AddressRow : INotifyPropertyChanged
{
    string _name;
    int? _channel;
    long _packets, _dropped;
    DateTimeOffset? _lastHeardUtc;

    public AddressRow(string address, string name, DateTimeOffset? lastHeard)
    {
        Address = address;
        _name = name;
        _lastHeardUtc = lastHeard;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The dotted address, the key the window and the book use.</summary>
    public string Address { get; }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public int? Channel
    {
        get => _channel;
        private set => Set(ref _channel, value);
    }

    public long Packets
    {
        get => _packets;
        private set => Set(ref _packets, value);
    }

    public long Dropped
    {
        get => _dropped;
        private set => Set(ref _dropped, value);
    }

    /// <summary>When the address was last heard, for sorting.</summary>
    public DateTimeOffset? LastHeardUtc
    {
        get => _lastHeardUtc;
        private set
        {
            if (Set(ref _lastHeardUtc, value))
                OnPropertyChanged(nameof(LastHeard));
        }
    }

    /// <summary>When the address was last heard, in local time; empty when never.</summary>
    public string LastHeard => _lastHeardUtc is { } heard
        ? heard.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture)
        : "";

    /// <summary>Takes the running feed's counts for this address.</summary>
    public void Update(SenderCount sender)
    {
        Channel = sender.Channel;
        Packets = sender.Packets;
        Dropped = sender.Dropped;
        LastHeardUtc = sender.LastHeard;
    }

    bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(property);
        return true;
    }

    void OnPropertyChanged(string? property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
