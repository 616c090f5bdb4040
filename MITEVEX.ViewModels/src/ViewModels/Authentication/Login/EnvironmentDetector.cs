namespace MITEVEX.ViewModels.ViewModels.Authentication.Login;

/// <summary>
/// Tells a physical machine from a virtual one for the guest sign-in, from what the operating
/// system reports: the CPU's hypervisor flag and the firmware's vendor and product names.
/// Confidence counts the signs found, one point each.
/// </summary>
public static class EnvironmentDetector
{
    private static readonly string[] VirtualVendors =
        ["vmware", "virtualbox", "qemu", "kvm", "xen", "hyper-v", "virtual machine", "parallels", "bochs", "amazon ec2", "google compute", "openstack"];

    public static async Task<(bool IsPhysical, string Environment, int Confidence)> DetectAsync()
    {
        var signs = new List<string>();

        if (File.Exists("/proc/cpuinfo") && (await File.ReadAllTextAsync("/proc/cpuinfo")).Contains(" hypervisor"))
            signs.Add("hypervisor CPU flag");

        foreach (var path in new[] { "/sys/class/dmi/id/sys_vendor", "/sys/class/dmi/id/product_name", "/sys/class/dmi/id/bios_vendor" })
        {
            if (!File.Exists(path)) continue;
            var text = (await File.ReadAllTextAsync(path)).Trim();
            var vendor = VirtualVendors.FirstOrDefault(v => text.Contains(v, StringComparison.OrdinalIgnoreCase));
            if (vendor is not null)
                signs.Add($"{Path.GetFileName(path)}: {text}");
        }

        return signs.Count == 0
            ? (true, "Physical", 0)
            : (false, string.Join("; ", signs), signs.Count);
    }
}
