/*
 * Reads the machine model from the settable MachineInfo, giving empty when it is unset.
 * IsM1MacBookPro13 always returns false.
 */
namespace Lanrera.Windows.Utilities;

public static class DeviceDetector
{
    public static IMachineInfo? MachineInfo { get; set; }

    public static string GetMachineModel() => MachineInfo?.ModelOrEmpty() ?? string.Empty;

    public static bool IsM1MacBookPro13() => false;
}
