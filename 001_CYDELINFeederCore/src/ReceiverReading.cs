/*
 * What the service can say of its receiver: the hello that names it, or why none is shown. A
 * tuple, so callers build it as (hello, null) or (null, "why") and take it apart the same way.
 */
global using ReceiverReading = (CYDELIN.Feeder.Core.HelloMessage? Hello, string? Problem);
