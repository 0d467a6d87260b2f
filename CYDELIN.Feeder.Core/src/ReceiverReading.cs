/*
 * The decoder's receiver as the service reads it: the hello that names it, or why none is named.
 * Built as a tuple, (hello, null) or (null, "why"), and deconstructed by the gain trial.
 */
global using ReceiverReading = (CYDELIN.Feeder.Core.HelloMessage? Hello, string? Why);
