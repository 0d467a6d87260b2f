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
 /// Checks one run against the profile it was planned for and the receiver's capabilities, and
 /// returns the reason codes of every failed check.
 /// </summary>
 public static ReceptionRunValidation Validate(ReceptionRun run,ReceptionProfile expectedProfile,IReadOnlyList<ReceptionCapability> capabilities)=>
  throw new NotImplementedException();

 /// <summary>
 /// Targets are compared as sets, so order and repeats are ignored.
 /// </summary>
 internal static bool SameProfile(ReceptionProfile actual,ReceptionProfile expected)=>
  actual.RadioKind==expected.RadioKind && actual.RadioSerial==expected.RadioSerial && actual.DecoderSha256==expected.DecoderSha256 &&
  actual.ChannelizerId==expected.ChannelizerId && actual.CenterHz==expected.CenterHz && actual.IqRateHz==expected.IqRateHz && actual.Ppm==expected.Ppm &&
  actual.Targets.Value.ToHashSet().SetEquals(expected.Targets.Value);
}
