/*
 * The rules the tuning library rests on: an invalid profile is refused with its reason, a frame
 * outside an open RF lane is refused, and time running backwards is refused.
 */
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed partial class TuningTests
{
    [Fact]
    public void InvalidProfile_IsRefusedWithItsReason()
    {
        // Only the decoder hash is spoiled, and it is not a 64-hex-digit value.
        var bad = Profile() with { DecoderSha256 = "not-a-hash" };
        // The plan refuses the profile with a single reason.
        Assert.Equal(["plan.profile"], RtlGainPlan.Create("exp-1", bad, Snapshot("rtl-1", "R820T"), Settling, Scored, 3, TimeSpan.FromHours(1)).Reasons);
        var plan = Plan(Profile(), Snapshot("rtl-1", "R820T"));
        var runs = Runs(plan);
        // The run carries the bad profile while the plan keeps the good one, so the validator
        // reports both the invalid profile and its targets.
        var refused = ReceptionRunValidator.Validate(runs[0] with { Profile = bad }, plan.Profile, Capabilities);
        Assert.False(refused.Valid);
        Assert.Equal(["profile.invalid", "profile.targets"], refused.Reasons);
        // A valid profile of another receiver is refused as a mismatch.
        Assert.Equal(["profile.mismatch"], ReceptionRunValidator.Validate(runs[0] with { Profile = plan.Profile with { RadioSerial = "rtl-2" } }, plan.Profile, Capabilities).Reasons);
        // The bad profile is on the before run, so its reasons come back prefixed with "before.".
        var bracket = ReceptionBracket.Evaluate(runs[0] with { Profile = bad }, runs[1], runs[3], plan.Profile, Capabilities, TimeSpan.FromHours(1));
        Assert.False(bracket.Ready);
        Assert.Equal(["before.profile.invalid", "before.profile.targets"], bracket.Reasons);
    }

    [Fact]
    public async Task FrameOnACompletedLane_FailsTheObservationSession()
    {
        var observations = new RfObservationSession(new RfObservationOptions());
        observations.Offer(Hello(Path.Combine(Path.GetTempPath(), "capture.wav")), HelloReport);
        observations.Offer(new RfObservationMessage(), Record(0, Begin));
        // Complete through sample 0 closes lane 1 at once.
        observations.Offer(new RfObservationMessage(), Record(1, """{"type":"complete","through_sample":0}"""));
        // A normal frame on channel 1 arrives after its lane has completed, and the session fails
        // on it.
        observations.Offer(new FrameMessage("abcd", "raw", 100, 500, 0, "", null, "cydelin", 1), "{}");
        await observations.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(RfObservationState.Failed, observations.State);
        Assert.Equal("RF observations invalid: Unmatched normal frame or unknown lane.", observations.Error);
    }

    [Fact]
    public void TimeRunningBackwards_IsRefused()
    {
        var comparison = new LiveSdrComparison("S1", Hash, "lease-1");
        // The hello arrives at 10 s and the control hello at 5 s, so the clock runs backwards.
        comparison.Accept(LiveHello, TimeSpan.FromSeconds(10));
        comparison.Accept(Control(1, "hello", ""), TimeSpan.FromSeconds(5));
        Assert.Equal(("Failed", "Comparison clock moved backwards."), (comparison.Snapshot.State, comparison.Snapshot.Detail));

        var plan = Plan(Profile(), Snapshot("rtl-1", "R820T"));
        // The session gets 1 s as its first time argument and is then advanced to 0.5 s.
        var session = new RtlTuningSession(plan, new(new(Capture, 0, plan.Profile, IqSampleFormat.Eight), 0, 0, plan.Original), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        session.Advance(TimeSpan.FromMilliseconds(500));
        Assert.Equal((RtlTuningOutcome.RecoveryRequired, "session.clock_reversed"), (session.Outcome, session.Reason));

        var bridge = new NativeSdrTuningBridge(plan, "capture-1", "lease-1");
        bridge.Accept(BridgeHello(bridge), TimeSpan.FromSeconds(5));
        // The claim at 4 s comes after the hello at 5 s, so the bridge throws instead of
        // answering.
        var refused = Assert.Throws<SdrTuningException>(() => bridge.Accept(Envelope(bridge, 2, "lease-1", new { kind = "claimed", sample = 0, timeout_ms = 1000 }), TimeSpan.FromSeconds(4)));
        Assert.Equal("wire.invalid_event", refused.Code);
    }
}
