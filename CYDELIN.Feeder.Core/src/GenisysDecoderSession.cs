/*
 * Tracks one run of a native Genisys decoder and keeps its launch sites, its first error, a
 * completion flag and its last progress time, all read and written under one lock. CheckCounters
 * takes each counter report from the decoder and compares it with the previous accepted report. It
 * throws when output was dropped, when the set of sites differs from launch, or when any per-site
 * count has gone down. IsStalled turns true once 60 seconds pass since the last recorded progress
 * while the run is neither completed nor failed. Accept judges each record in turn: the hello
 * first, restating the launch profile, then one run id, sequence numbers rising by one, counters
 * through CheckCounters, frames only for launched sites and relays, and one bye with nothing after.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public sealed class GenisysDecoderSession
{
    private readonly GenisysLaunchProfile _profile;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private Guid? _run;
    private ulong _sequence;
    private ulong? _progress;
    private long _lastProgress;
    private GenisysCounters? _lastCounters;
    private readonly Dictionary<string, (ulong Sequence, int Hash)> _lastDatagram =
        new(StringComparer.Ordinal);
    private string? _error;
    private bool _completed;

    public GenisysDecoderSession(GenisysLaunchProfile profile, TimeProvider? time = null)
    {
        GenisysDecoderProtocol.ValidateSites(profile.Sites);
        // The sites are copied into a new collection, so later changes to the caller's list do not
        // alter what CheckCounters compares against.
        _profile = profile with { Sites = [.. profile.Sites] };
        _time = time ?? TimeProvider.System;
        // The stall clock starts at construction, so a decoder that never makes progress still
        // counts as stalled after 60 seconds.
        _lastProgress = _time.GetTimestamp();
    }

    public bool Completed
    {
        get
        {
            lock (_gate)
            {
                return _completed;
            }
        }
    }

    public string? Error
    {
        get
        {
            lock (_gate)
            {
                return _error;
            }
        }
    }

    public bool IsStalled
    {
        get
        {
            lock (_gate)
            {
                return !_completed && _error is null &&
                    _time.GetElapsedTime(_lastProgress) >= TimeSpan.FromSeconds(60);
            }
        }
    }

    public NativeSessionResult Fail(string error)
    {
        lock (_gate)
        {
            // The first error wins, and later calls return that original message instead of their
            // own.
            if (_error is null)
            {
                _error = error;
            }
            return new NativeSessionResult(null, _error);
        }
    }

    /// <summary>
    /// Judges one record of the run: the hello first, restating the launch profile; one run id;
    /// sequence numbers rising by one; counters that never go down; frames only for launched sites
    /// and relays; and one bye, after which nothing may follow. The first fault ends the session.
    /// </summary>
    public NativeSessionResult Accept(DecoderMessage message)
    {
        lock (_gate)
        {
            if (_error is not null)
            {
                return new NativeSessionResult(null, _error);
            }
            try
            {
                if (message is not GenisysDecoderMessage record)
                {
                    throw new FormatException("Non-native record in a native run.");
                }
                if (_completed)
                {
                    throw new FormatException("Native record after the bye.");
                }
                if (_run is null)
                {
                    if (record is not GenisysHelloMessage)
                    {
                        throw new FormatException("Native run did not begin with a hello.");
                    }
                }
                else if (record.Run != _run)
                {
                    throw new FormatException("Native run id changed.");
                }
                // The first record must be sequence 1, and each later one the next number.
                if (record.Sequence != _sequence + 1)
                {
                    throw new FormatException("Native record out of sequence.");
                }
                switch (record)
                {
                    case GenisysHelloMessage hello:
                        if (_run is not null)
                        {
                            throw new FormatException("Second native hello.");
                        }
                        if (!hello.ConfigSha256.Equals(_profile.ConfigSha256, StringComparison.OrdinalIgnoreCase) ||
                            hello.InputKind != _profile.InputKind || !hello.Sites.SequenceEqual(_profile.Sites))
                        {
                            throw new FormatException("Native hello differs from the launch profile.");
                        }
                        _run = hello.Run;
                        break;
                    case GenisysStatusMessage status:
                        Progress(status.Counters);
                        break;
                    case GenisysByeMessage bye:
                        Progress(bye.Counters);
                        _completed = true;
                        break;
                    case GenisysFrameMessage frame:
                        var site = _profile.Sites.FirstOrDefault(s => s.SiteId == frame.SiteId);
                        if (site is null || site.RelayAddress != frame.RelayAddress)
                        {
                            throw new FormatException("Native frame for a site or relay not launched.");
                        }
                        // Per site, datagrams come in order; the frames cut from one datagram
                        // share its ordinal and must share its endpoints too.
                        var endpoints = HashCode.Combine(frame.PeerIp, frame.PeerPort, frame.LocalIp, frame.LocalPort);
                        if (_lastDatagram.TryGetValue(frame.SiteId, out var last) &&
                            (frame.DatagramOrdinal < last.Sequence ||
                                frame.DatagramOrdinal == last.Sequence && endpoints != last.Hash))
                        {
                            throw new FormatException("Native datagram out of order.");
                        }
                        _lastDatagram[frame.SiteId] = (frame.DatagramOrdinal, endpoints);
                        break;
                    default:
                        throw new FormatException("Unknown native record.");
                }
                _sequence = record.Sequence;
                return new NativeSessionResult(message, null);
            }
            catch (FormatException ex)
            {
                return Fail(ex.Message);
            }
        }
    }

    /// <summary>
    /// Checks a counter report and, when its progress has moved on, refreshes the stall clock.
    /// </summary>
    private void Progress(GenisysCounters c)
    {
        if (_progress is { } previous && c.Progress < previous)
        {
            throw new FormatException("Native progress regressed.");
        }
        CheckCounters(c);
        if (_progress is null || c.Progress > _progress)
        {
            _progress = c.Progress;
            _lastProgress = _time.GetTimestamp();
        }
    }

    private void CheckCounters(GenisysCounters c)
    {
        if (c.DroppedOutput != 0)
        {
            throw new FormatException("Native output queue loss.");
        }
        // Both id lists are sorted ordinally first, so only the set of sites matters and not the
        // order in which they are reported.
        if (!c.Sites.Keys.Order(StringComparer.Ordinal).SequenceEqual(
            _profile.Sites.Select(static s => s.SiteId).Order(StringComparer.Ordinal)))
        {
            throw new FormatException("Native counter sites differ from launch.");
        }
        foreach (var (site, s) in c.Sites)
        {
            // This check is skipped for the first report, and for a site missing from the previous
            // one. A rejection reason that vanishes counts as a regression, while a new reason is
            // allowed.
            if (_lastCounters?.Sites.TryGetValue(site, out var old) == true &&
                (s.Datagrams < old.Datagrams || s.Bytes < old.Bytes ||
                    s.AcceptedPeer < old.AcceptedPeer || s.ForeignPeer < old.ForeignPeer ||
                    s.Oversize < old.Oversize || s.Truncated < old.Truncated ||
                    s.Acknowledgements < old.Acknowledgements || s.Indications < old.Indications ||
                    s.Checkbacks < old.Checkbacks || s.NoiseBytes < old.NoiseBytes ||
                    old.Rejections.Any(r =>
                        !s.Rejections.TryGetValue(r.Key, out var value) || value < r.Value)))
            {
                throw new FormatException("Native counters regressed.");
            }
        }
        // The report becomes the baseline only after every check passes, so a rejected report
        // never replaces the last good one.
        _lastCounters = c;
    }
}
