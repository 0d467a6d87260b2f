/*
 * Splits 16-bit PCM audio into fixed windows, measures each window's power, and flags runs of
 * windows whose level differs from a rolling median baseline by a decibel threshold. Push
 * accumulates samples and hands each full window to Window. Window runs a state machine: it learns
 * the baseline, confirms a candidate after enough consecutive windows, and ends it once enough
 * windows fall back inside the release band. Emit records intervals up to a cap. Gap drops the
 * baseline and any partial window at a break in capture, and Finish closes an open interval and
 * returns the totals; after Finish every call throws.
 */
namespace CYDELIN.Feeder.Core.Tuning;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Interval positions count samples from the first pushed sample, across gaps; ExaminedSamples
/// leaves out windows spent only learning the baseline and partial windows that never filled.
/// </summary>
public sealed record AudioActivityResult(
        int SampleRate,
        long Samples,
        long ExaminedSamples,
        long DigitalZeroSamples,
        long SuppressedEvents,
        IReadOnlyList<AudioActivityInterval> Events,
        AudioActivityOptions Options
)
{
        public string Estimator => "audio-energy-change-v1";
        public string Qualification => "unqualified";
        public string Population => "audio_activity_not_protocol_transmissions";
}

public sealed class AudioActivityDetector
{
        private readonly int _rate;
        private readonly int _window;
        private readonly int _referenceCount;
        private readonly int _minimum;
        private readonly int _release;
        private readonly int _maximum;
        private readonly AudioActivityOptions _options;
        private readonly Queue<double> _reference = new();
        private readonly List<AudioActivityInterval> _events = [];
        private long _samples, _zeros, _examined, _suppressed, _start, _lastActive;
        /// <summary>
        /// _used counts samples in the current window, _pending counts consecutive out-of-band
        /// windows of one sign, _clear counts consecutive windows back inside the release band, and
        /// _direction holds that sign, +1 for louder and -1 for quieter.
        /// </summary>
        private int _used, _pending, _direction, _clear;
        private double _sum, _squares, _baseline;
        /// <summary>
        /// _latched marks an interval already cut at the duration limit whose level has not dropped
        /// back yet; it blocks a new start without emitting again.
        /// </summary>
        private bool _active, _latched, _finished;

        public AudioActivityDetector(int sampleRate, AudioActivityOptions? options = null)
        {
                // The checks below keep StartDb above ReleaseDb, so an interval needs a smaller
                // change to stay open than it needed to begin.
                _options = options ?? new AudioActivityOptions(
                        10, 1000, 30, 30, 10000, 6, 3, 1e-8, 1024
                );
                if (sampleRate is < 8000 or > 192000 ||
                    _options.WindowMs is < 1 or > 100 ||
                    _options.ReferenceMs < _options.WindowMs ||
                    _options.ReferenceMs > 10000 ||
                    _options.MinimumMs < _options.WindowMs ||
                    _options.ReleaseMs < _options.WindowMs ||
                    _options.MaximumMs < _options.MinimumMs ||
                    _options.MaximumMs > 60000 ||
                    _options.MinimumMs > 1000 ||
                    _options.ReleaseMs > 1000 ||
                    _options.MaximumEvents is < 1 or > 10000 ||
                    !double.IsFinite(_options.StartDb) ||
                    !double.IsFinite(_options.ReleaseDb) ||
                    _options.ReleaseDb <= 0 ||
                    _options.StartDb <= _options.ReleaseDb ||
                    _options.StartDb > 60 ||
                    !double.IsFinite(_options.ReferencePowerFloor) ||
                    _options.ReferencePowerFloor is <= 0 or > 1)
                        throw new ArgumentOutOfRangeException(nameof(options));
                _rate = sampleRate;
                // Window length in samples, e.g. 48000 Hz and 10 ms give 480; the counts below are
                // whole windows rounded up, so 1000 ms of reference at that rate is 100 windows.
                _window = (int)Math.Round(
                        sampleRate * _options.WindowMs / 1000.0
                );
                _referenceCount = (int)Math.Ceiling(
                        _options.ReferenceMs * sampleRate / (1000.0 * _window)
                );
                _minimum = (int)Math.Ceiling(
                        _options.MinimumMs * sampleRate / (1000.0 * _window)
                );
                _release = (int)Math.Ceiling(
                        _options.ReleaseMs * sampleRate / (1000.0 * _window)
                );
                _maximum = (int)Math.Ceiling(
                        (double)_options.MaximumMs * sampleRate / (1000.0 * _window)
                );
        }

        public void Push(ReadOnlySpan<short> samples)
        {
                if (_finished) throw new InvalidOperationException(
                        "Activity analysis is finished."
                );
                foreach (short raw in samples)
                {
                        // Scales to [-1, 1); zero samples are tallied separately as digital
                        // silence.
                        var value = raw / 32768.0;
                        _samples++;
                        if (raw == 0) _zeros++;
                        _sum += value;
                        _squares += value * value;
                        if (++_used == _window)
                        {
                                var mean = _sum / _window;
                                // Variance rather than mean square, so a constant offset adds no
                                // power; clamped at zero because rounding can leave it slightly
                                // negative.
                                var power = Math.Max(
                                        0,
                                        _squares / _window - mean * mean
                                );
                                Window(power);
                                _used = 0;
                                _sum = _squares = 0;
                        }
                }
        }

        private void Remember(double power)
        {
               _reference.Enqueue(power);
               if (_reference.Count > _referenceCount) _reference.Dequeue();
               // The baseline is the median of the remembered powers, taking the upper middle
               // element for an even count. It is floored so a silent reference cannot make the
               // later ratio divide by zero.
               double[] snapshot = [.. _reference.Order()];
               _baseline = Math.Max(
                       _options.ReferencePowerFloor,
                       snapshot[snapshot.Length / 2]
               );
        }

        private void Window(double power)
        {
                // Until the reference is full, windows only train the baseline and are not counted
                // as examined.
                if (_reference.Count < _referenceCount)
                {
                        Remember(power);
                        return;
                }
                _examined += _window;
                // Change in dB against the baseline; e.g. four times the baseline power gives
                // about +6.02 dB, and a quarter gives about -6.02.
                var delta = 10 * Math.Log10(
                        Math.Max(power, _options.ReferencePowerFloor) / _baseline
                );
                if (_active || _latched)
                {
                        // Multiplying by the interval's sign measures change in its own direction,
                        // so a rising interval ends when it is less than ReleaseDb above the
                        // baseline, including any fall below it.
                        if (_direction * delta < _options.ReleaseDb)
                        {
                                // _release consecutive windows inside the band are required; one
                                // out-of-band window resets the count.
                                if (++_clear < _release) return;
                                // The end is the last out-of-band window, so the trailing release
                                // windows are excluded; a latched interval was already emitted and
                                // is not emitted again.
                                if (_active) Emit(_lastActive, "returned_to_reference");
                                _active = _latched = false;
                                _clear = _pending = 0;
                                // Windows during an interval stay out of the reference so the
                                // event cannot raise the baseline; only the window that closes it
                                // is added.
                                Remember(power);
                        }
                        else
                        {
                                _clear = 0;
                                _lastActive = _samples;
                                // A long interval is cut after _maximum windows from its start and
                                // then latched, so continuing sound yields one interval instead of
                                // a new one at every limit.
                                if (_active &&
                                    _samples - _start >= (long)_maximum * _window)
                                {
                                        Emit(_samples, "duration_limit");
                                        _active = false;
                                        _latched = true;
                                }
                        }
                        return;
                }
                var direction = Math.Abs(delta) >= _options.StartDb
                        ? Math.Sign(delta)
                        : 0;
                if (direction == 0)
                {
                        _pending = 0;
                        Remember(power);
                        return;
                }
                // A candidate restarts when none is pending or the sign flips, and _start becomes
                // the first sample of this window; pending windows are also withheld from the
                // reference.
                if (_pending == 0 || direction != _direction)
                {
                        _pending = 0;
                        _start = _samples - _window;
                        _direction = direction;
                }
                _lastActive = _samples;
                if (++_pending >= _minimum)
                {
                        _active = true;
                        // This check only fires when _minimum equals _maximum, since elapsed
                        // length here is exactly _pending windows.
                        if (_samples - _start >= (long)_maximum * _window)
                        {
                                Emit(_samples, "duration_limit");
                                _active = false;
                                _latched = true;
                        }
                }
        }

        private void Emit(long end, string reason)
        {
                // Past the cap, intervals are only counted in SuppressedEvents; the state still
                // changes as if they had been recorded.
                if (_events.Count == _options.MaximumEvents)
                {
                        _suppressed++;
                        return;
                }
                _events.Add(
                        new AudioActivityInterval(
                                _start,
                                end,
                                _direction > 0 ? "rise" : "fall",
                                reason
                        )
                );
        }

        public void Gap()
        {
                if (_finished)
                        throw new InvalidOperationException(
                                "Activity analysis is finished."
                        );
                // An open interval ends at the gap, and a latched one is dropped silently.
                // Clearing the reference forces the baseline to be relearned, while _samples keeps
                // counting so positions stay on one timeline.
                if (_active) Emit(_lastActive, "capture_gap");
                _reference.Clear();
                _used = _pending = _clear = 0;
                _sum = _squares = 0;
                _active = _latched = false;
        }

    public AudioActivityResult Finish()
    {
        if (_finished)
            throw new InvalidOperationException("Activity analysis is finished.");

        // Only an active interval is closed here, because a latched one was already emitted at its
        // limit.
        if (_active)
            Emit(_lastActive, "end_of_input");

        _finished = true;
        return new AudioActivityResult(
            _rate,
            _samples,
            _examined,
            _zeros,
            _suppressed,
            [.. _events],
            _options
        );
    }
}
