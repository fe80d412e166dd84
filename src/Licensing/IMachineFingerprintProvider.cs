/*
 * Supplies a MachineFingerprint value through its single synchronous Compute method.
 */
namespace C64UManager.Core.Licensing;

public interface IMachineFingerprintProvider
{
    MachineFingerprint Compute();
}
