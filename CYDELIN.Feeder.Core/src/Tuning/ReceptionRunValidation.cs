/*
 * Checks a reception profile's identity, tuning fields and targets, adding reason codes to a
 * caller-supplied set that may be null, and compares two profiles field by field. Scalar fields
 * are checked first, and the target checks run only when they pass. An invalid profile therefore
 * records both reason codes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReceptionRunValidation(bool Valid,ImmutableArray<string> Reasons);

public static class ReceptionRunValidator
{
 public const int MaximumTargets=64,MaximumGroups=1024;private const int MaximumKeyLength=256;
 private static bool Key(string key)=>!string.IsNullOrWhiteSpace(key) && key.Length<=MaximumKeyLength;
 private static bool OptionalKey(string key)=>key is null || key.Length<=MaximumKeyLength;

 internal static bool ProfileValid(ReceptionProfile profile,HashSet<string>? reasons = null)
 {
 // The decoder hash must be exactly 64 ASCII hex characters, the value that MaximumTargets also
 // sets.
 bool Result()=>profile is not null && Key(profile.RadioKind) && Key(profile.RadioSerial) && Key(profile.ChannelizerId) && profile.DecoderSha256 is {Length:MaximumTargets} p && p.All(char.IsAsciiHexDigit) &&
  profile.CenterHz is > 0 and <= 10000000000 && profile.IqRateHz is > 0 and <= 100000000 && profile.Ppm is >= -10000 and <= 10000;
 void Reason()=>reasons?.Add("profile.invalid");
 bool valid=Result();
 if(!valid) Reason();
 bool Targets()=>profile?.Targets is {IsDefault:false} targets &&
  targets.Length is > 0 and <= MaximumTargets &&
  targets.All(t=>t is not null && Enum.IsDefined(t.Protocol) && t.FrequencyHz is > 0 and <= 10000000000 && Math.Abs(t.FrequencyHz-profile.CenterHz)*2<=profile.IqRateHz) &&
  targets.Distinct().Count()==targets.Length;
 bool result=valid && Targets();
 if(!result) reasons?.Add("profile.targets");
 return valid&&result;
 }

 /// <summary>
 /// Checks one run on its own: identity keys, its profile against the expected one, input kind,
 /// window, health presence and groups. Reasons are sorted ordinally; no reason means valid.
 /// </summary>
 public static ReceptionRunValidation Validate(ReceptionRun run,ReceptionProfile expectedProfile,IReadOnlyList<ReceptionCapability> capabilities)
 {
 if(run is null) return new(false,["run.missing"]);
 var reasons=new HashSet<string>(StringComparer.Ordinal);
 // The actual gain key and a group's transmitter may be absent; every other key is required.
 if(!Key(run.ExperimentId) || !Key(run.RunId) || !Key(run.ArmId) || !Key(run.IntendedGainKey) || !OptionalKey(run.ActualGainKey)) reasons.Add("run.identity");
 if(!ProfileValid(expectedProfile,null)) reasons.Add("profile.expected_invalid");
 else if(ProfileValid(run.Profile,reasons) && !SameProfile(run.Profile,expectedProfile)) reasons.Add("profile.mismatch");
 if(!Enum.IsDefined(run.Input)) reasons.Add("run.input");
 if(run.Window is null || run.Window.Start<TimeSpan.Zero || run.Window.End<=run.Window.Start) reasons.Add("run.window");
 if(run.Health is null) reasons.Add("run.health");
 // Each group must name a profile target and a protocol with exactly one capability entry.
 var targets=run.Profile?.Targets is {IsDefault:false} t ? t : ImmutableArray<ReceptionTarget>.Empty;
 if(run.Groups is not {IsDefault:false} groups || groups.Length>MaximumGroups ||
  groups.Any(g=>g?.Group is null || !Enum.IsDefined(g.Group.Protocol) || !OptionalKey(g.Group.TransmitterId) || !Key(g.Group.TransmissionClass) || g.IndependentBursts<0 || g.ValidFrames<0))
  reasons.Add("run.groups");
 else
 {
 if(groups.Any(g=>!targets.Contains(new(g.Group.Protocol,g.Group.FrequencyHz)))) reasons.Add("group.not_a_target");
 if(capabilities is null || groups.Any(g=>capabilities.Count(c=>c?.Protocol==g.Group.Protocol)!=1)) reasons.Add("group.capability");
 }
 return new(reasons.Count==0,[..reasons.Order(StringComparer.Ordinal)]);
 }

 /// <summary>
 /// Targets are compared as sets, so order and repeats are ignored.
 /// </summary>
 internal static bool SameProfile(ReceptionProfile actual,ReceptionProfile expected)=>
  actual.RadioKind==expected.RadioKind && actual.RadioSerial==expected.RadioSerial && actual.DecoderSha256==expected.DecoderSha256 &&
  actual.ChannelizerId==expected.ChannelizerId && actual.CenterHz==expected.CenterHz && actual.IqRateHz==expected.IqRateHz && actual.Ppm==expected.Ppm &&
  actual.Targets.Value.ToHashSet().SetEquals(expected.Targets.Value);
}
