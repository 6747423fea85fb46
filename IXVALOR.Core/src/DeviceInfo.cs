/*
 * Immutable record of a device's identity, model, firmware and architecture.
 */
namespace IXVALOR.Core;
public record DeviceInfo(string Identity, string Model, string Firmware, string Architecture);
