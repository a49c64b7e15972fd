namespace RalvaNo.Core.Licensing;

/// <summary>Stable identity for the current machine (hardware/OS derived).</summary>
public interface IMachineIdProvider {
    /// <summary>
    /// The ID must stay stable on the same machine across runs.
    /// </summary>
    string GetMachineId();
    string GetMachineName();
}
