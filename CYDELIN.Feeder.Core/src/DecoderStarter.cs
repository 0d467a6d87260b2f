/*
 * Starts one decoder child for a launch. DecoderProcess.Start is the real one; tests hand in
 * their own.
 */
namespace CYDELIN.Feeder.Core;

public delegate IDecoderProcess DecoderStarter(DecoderLaunch launch);
