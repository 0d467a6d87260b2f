/*
 * Namespaces some files name in a using directive while nothing in them is used yet: the SD9
 * decoder's, the climate protocol's, and the core's Config and Intermediate namespaces.
 */
namespace GenisysDecoder { }

namespace CYDELIN.Climate.Protocol { }

namespace CYDELIN.Feeder.Core.Config { }

namespace CYDELIN.Feeder.Core.Intermediate { }
