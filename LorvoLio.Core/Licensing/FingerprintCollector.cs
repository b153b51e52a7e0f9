/*
 * Builds a per-machine fingerprint by reading Windows, macOS or Linux identifiers from the
 * registry, files or child processes, normalizing and hashing each one, and optionally flagging a
 * virtual machine. It also scores a license's stored component hashes against a current
 * fingerprint. Collect and CollectForMatching both go through CollectPlatform unless Override
 * yields a value, and they differ only in whether DetectVm runs. Every platform helper returns ""
 * instead of throwing, so an unreadable identifier is left out of Components and recorded as false
 * in RawPresent. Match counts agreement only over the keys the license carries and applies the
 * RequiredMatches threshold.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LorvoLio.Core.Licensing;

/// <summary>Collects the CamFinder machine fingerprint from real hardware identifiers.</summary>
public sealed class FingerprintCollector
{
    /// <summary>
    /// Substrings searched for in the upper-cased raw board UUID; each marker is upper-cased before
    /// the ordinal compare, so entries in either case match.
    /// </summary>
    private static readonly string[] VmUuidVendors =
    {
        "VMware", "VMWARE", "VirtualBox", "VBOX", "Xen", "Bochs", "QEMU",
        "Microsoft Corporation", "Parallels", "innotek", "Red Hat", "Amazon EC2",
    };

    /// <summary>
    /// Lower-case tokens searched for in lower-cased DMI or CIM text; the first token found in list
    /// order becomes the reported reason.
    /// </summary>
    private static readonly string[] VmProductMarkers =
    {
        "virtual", "vmware", "virtualbox", "vbox", "kvm", "qemu", "xen",
        "hyper-v", "hyperv", "parallels", "bochs", "amazon ec2",
        "google compute", "openstack", "digitalocean", "hvm",
    };

    /// <summary>
    /// Test/alternate-machine override. When set and it returns a fingerprint, the real platform
    /// collectors are skipped.
    /// </summary>
    public Func<Fingerprint>? Override { get; set; }

    /// <summary>
    /// The fingerprint that gets embedded in the branded request-code text. Real-machine VM detection
    /// runs here.
    /// </summary>
    public Fingerprint Collect()
    {
        // Override is invoked on every call and nothing is cached here; an override that returns
        // null falls through to real collection.
        return Override?.Invoke() ?? CollectPlatform(includeVm: true);
    }

    /// <summary>
    /// The fingerprint used ONLY for matching against a license's stored component hashes.
    /// Real-machine VM detection is OFF here.
    /// </summary>
    public Fingerprint CollectForMatching()
    {
        return Override?.Invoke() ?? CollectPlatform(includeVm: false);
    }

    /// <summary>
    /// Examples: 6 or 4 components need 3 matches, 3 need 2, 2 need 2, 1 needs 1. Zero or a
    /// negative count yields 1, so an empty license can never reach the threshold.
    /// </summary>
    public static int RequiredMatches(int nLicenseComponents)
    {
        if (nLicenseComponents >= 4) return 3;
        if (nLicenseComponents == 3) return 2;
        return Math.Max(1, nLicenseComponents);
    }

    /// <summary>
    /// How many of whichever fingerprint components a license actually contains agree with
    /// the current machine. Keys absent from the license's own dict are ignored.
    /// </summary>
    public static (bool Matched, int Matched_, int Required, List<string> MatchedKeys) Match(
        Fingerprint current, IReadOnlyDictionary<string, string>? licensed)
    {
        // Only keys listed in FingerprintComponents.Order with a non-empty value become
        // candidates, so unknown or blank entries neither count as matches nor raise the required
        // number.
        var candidates = new Dictionary<string, string>(StringComparer.Ordinal);
        if (licensed is not null)
        {
            foreach (var kv in licensed)
            {
                if (Array.IndexOf(FingerprintComponents.Order, kv.Key) >= 0
                    && !string.IsNullOrEmpty(kv.Value))
                {
                    candidates[kv.Key] = kv.Value;
                }
            }
        }

        int required = RequiredMatches(candidates.Count);
        var matched = new List<string>();
        foreach (var kv in candidates)
        {
            // Stored and current values are compared as exact ordinal strings, and a component
            // missing on this machine counts as a mismatch. Example: a license with 4 candidates
            // and 3 equal hashes gives required 3, so Matched is true.
            if (current.Components.TryGetValue(kv.Key, out var v) && v == kv.Value)
            {
                matched.Add(kv.Key);
            }
        }
        return (matched.Count >= required && required > 0, matched.Count, required, matched);
    }

    /// <summary>
    /// Gathers raw identifiers per OS, hashes the non-empty ones under fixed keys, and runs VM
    /// detection only when includeVm is set.
    /// </summary>
    private static Fingerprint CollectPlatform(bool includeVm)
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        if (OperatingSystem.IsWindows())
        {
            // The four queries are independent child processes; overlap them so a cold start
            // costs the slowest one instead of their sum.
            var board = Task.Run(WindowsBoardUuid);
            var disk = Task.Run(WindowsDiskSerial);
            var nic = Task.Run(WindowsPrimaryMac);
            // The registry read runs on the calling thread while the three background tasks are
            // still working.
            raw["machine_guid"] = WindowsMachineGuid();
            raw["board_uuid"] = board.GetAwaiter().GetResult();
            raw["disk_serial"] = disk.GetAwaiter().GetResult();
            raw["nic_mac"] = nic.GetAwaiter().GetResult();
        }
        else if (OperatingSystem.IsMacOS())
        {
            raw["machine_guid"] = MacMachineGuid();
            // macOS uses the IOPlatformUUID for both keys, so these two components always hold the
            // same hash there.
            raw["board_uuid"] = raw["machine_guid"];
            raw["disk_serial"] = MacDiskSerial();
            raw["nic_mac"] = MacPrimaryMac();
        }
        else
        {
            raw["machine_guid"] = LinuxMachineId();
            // ReadText yields "" when this file can't be read, and board_uuid is then left out of
            // Components.
            raw["board_uuid"] = ReadText("/sys/class/dmi/id/product_uuid");
            raw["disk_serial"] = LinuxDiskSerial();
            raw["nic_mac"] = LinuxPrimaryMac();
        }

        var components = new Dictionary<string, string>(StringComparer.Ordinal);
        var rawPresent = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Keys are visited in FingerprintComponents.Order; a raw entry under any other key is
        // ignored.
        foreach (var key in FingerprintComponents.Order)
        {
            var rawValue = (raw.GetValueOrDefault(key) ?? "").Trim();
            rawPresent[key] = rawValue.Length > 0;
            if (rawValue.Length == 0) continue;
            // MAC dashes become colons and hex is upper-cased, so "aa-bb-cc-dd-ee-ff" from getmac
            // and "AA:BB:CC:DD:EE:FF" from sysfs hash alike. Other keys are hashed as trimmed,
            // apart from the upper-cased board UUID.
            if (key == "nic_mac") rawValue = rawValue.Replace('-', ':').ToUpperInvariant();
            else if (key == "board_uuid") rawValue = rawValue.ToUpperInvariant();
            components[key] = FingerprintHash.Hash(rawValue);
        }

        var extras = new Dictionary<string, string>(StringComparer.Ordinal);
        // The DMI files are read on every non-Windows platform; a missing file just gives an empty
        // extra.
        if (!OperatingSystem.IsWindows())
        {
            extras["product_name"] = ReadText("/sys/class/dmi/id/product_name");
            extras["sys_vendor"] = ReadText("/sys/class/dmi/id/sys_vendor");
            extras["bios_vendor"] = ReadText("/sys/class/dmi/id/bios_vendor");
        }
        bool isVm;
        string vmReason;
        // With detection off, neither the PowerShell CIM query nor systemd-detect-virt is started.
        if (!includeVm)
        {
            isVm = false;
            vmReason = "";
        }
        else
        {
            (isVm, vmReason) = DetectVm(raw.GetValueOrDefault("board_uuid") ?? "", extras);
        }

        return new Fingerprint
        {
            Components = components,
            RawPresent = rawPresent,
            IsVm = isVm,
            VmReason = vmReason,
            Platform = PythonPlatform(),
        };
    }

    /// <summary>The Python-style platform string (win32/linux/darwin) used in the request-code text.</summary>
    public static string PythonPlatform()
    {
        if (OperatingSystem.IsWindows()) return "win32";
        if (OperatingSystem.IsMacOS()) return "darwin";
        return "linux";
    }

    /// <summary>
    /// Tests in a fixed order and returns at the first hit: UUID vendor markers, then the DMI
    /// extras, then a Windows CIM query or, elsewhere, a DMI re-read plus systemd-detect-virt. It
    /// returns (false, "") when nothing matches.
    /// </summary>
    private static (bool IsVm, string Reason) DetectVm(string boardUuid, Dictionary<string, string> extras)
    {
        var board = (boardUuid ?? "").Trim().ToUpperInvariant();
        foreach (var marker in VmUuidVendors)
        {
            if (board.Contains(marker.ToUpperInvariant(), StringComparison.Ordinal))
            {
                return (true, "board UUID contains " + marker);
            }
        }
        // The three values are joined with spaces; a missing key interpolates as empty text.
        string products = $"{extras.GetValueOrDefault("product_name")} {extras.GetValueOrDefault("sys_vendor")} {extras.GetValueOrDefault("bios_vendor")}".ToLowerInvariant();
        foreach (var token in VmProductMarkers)
        {
            if (products.Contains(token, StringComparison.Ordinal))
            {
                return (true, "DMI/product marker '" + token + "'");
            }
        }
        if (OperatingSystem.IsWindows())
        {
            string winSys = Run(new[]
            {
                "powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "$p=(Get-CimInstance Win32_ComputerSystem -ErrorAction SilentlyContinue);" +
                "if($p){\"$($p.Manufacturer)|$($p.Model)|$($p.HypervisorPresent)\"}",
            }, 5000).ToLowerInvariant();
            // The query prints "manufacturer|model|hypervisorpresent", lower-cased by this point.
            // Empty output splits to a single empty field that contains no "true", so it falls
            // through.
            var parts = winSys.Split('|');
            if (parts.Length != 0 && parts[^1].Contains("true", StringComparison.Ordinal))
            {
                return (true, "Win32_ComputerSystem.HypervisorPresent");
            }
            // The same product tokens are also searched for in the manufacturer and model text.
            foreach (var token in VmProductMarkers)
            {
                if (winSys.Contains(token, StringComparison.Ordinal))
                {
                    return (true, "Windows CIM marker '" + token + "'");
                }
            }
        }
        else
        {
            var dmiFiles = new[]
            {
                ("/sys/class/dmi/id/product_name", "product_name"),
                ("/sys/class/dmi/id/sys_vendor", "sys_vendor"),
                ("/sys/class/dmi/id/bios_vendor", "bios_vendor"),
            };
            foreach (var (file, key) in dmiFiles)
            {
                // A file is re-read only for a key that is absent or empty in extras.
                if (!extras.ContainsKey(key) || string.IsNullOrEmpty(extras[key]))
                {
                    extras[key] = ReadText(file);
                }
            }
            products = string.Join(' ', new[] { "product_name", "sys_vendor", "bios_vendor" }.Select(k => extras.GetValueOrDefault(k) ?? "")).ToLowerInvariant();
            foreach (var token in VmProductMarkers)
            {
                if (products.Contains(token, StringComparison.Ordinal))
                {
                    return (true, "DMI marker '" + token + "'");
                }
            }
            // Output other than empty or "none" is reported as the virtualization type; empty
            // output from a missing command, a failure or a timeout counts as no VM.
            string detected = Run(new[] { "systemd-detect-virt" }).Trim();
            if (detected.Length > 0 && detected != "none")
            {
                return (true, "systemd-detect-virt=" + detected);
            }
        }
        return (false, "");
    }

    private static string WindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, missing value or non-string value all yield "".
            return (key?.GetValue("MachineGuid") as string ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    private static string WindowsBoardUuid()
    {
        string ps = Run(new[]
        {
            "powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
            "(Get-CimInstance -ClassName Win32_ComputerSystemProduct -ErrorAction SilentlyContinue).UUID",
        });
        // PowerShell output containing "Exception" counts as failure and falls back to wmic;
        // otherwise only the first line is used.
        if (ps.Length > 0 && !ps.Contains("Exception", StringComparison.Ordinal))
        {
            return ps.Split(new[] { '\n', '\r' })[0].Trim();
        }
        // wmic prints a "UUID" header before the value, so the header and blank lines are skipped.
        string wmic = Run(new[] { "wmic", "csproduct", "get", "uuid" });
        foreach (var line in wmic.Split(new[] { '\n', '\r' }))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0 && !trimmed.Equals("UUID", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }
        return "";
    }

    private static string WindowsDiskSerial()
    {
        string ps = Run(new[]
        {
            "powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
            "(Get-CimInstance -ClassName Win32_DiskDrive -ErrorAction SilentlyContinue | Where-Object { $_.Index -eq 0 } | Select-Object -First 1 -ExpandProperty SerialNumber)",
        });
        if (ps.Length > 0 && !ps.Contains("Exception", StringComparison.Ordinal))
        {
            return ps.Split(new[] { '\n', '\r' })[0].Trim();
        }
        // Same fallback for disk index 0, skipping the "SerialNumber" header.
        string wmic = Run(new[] { "wmic", "diskdrive", "where", "Index=0", "get", "SerialNumber" });
        foreach (var line in wmic.Split(new[] { '\n', '\r' }))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0 && !trimmed.Equals("SERIALNUMBER", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }
        return "";
    }

    /// <summary>
    /// The MAC of the first active physical adapter. Never an IP: an IP changes on any
    /// reconnect and would make the binding worthless; only the adapter identity qualifies.
    /// Falls back to getmac, then to the .NET adapter list.
    /// </summary>
    private static string WindowsPrimaryMac()
    {
        // Picks the lowest-ifIndex physical adapter whose status is Up and keeps the first
        // non-blank output line.
        string selected = Run(new[]
        {
            "powershell.exe", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
            "$a = Get-NetAdapter -Physical -ErrorAction SilentlyContinue | " +
            "Where-Object { $_.Status -eq 'Up' } | " +
            "Sort-Object -Property ifIndex | Select-Object -First 1; " +
            "if ($a) { $a.MacAddress }",
        }, 5000).Split('\n', '\r').FirstOrDefault(s => s.Trim().Length > 0)?.Trim() ?? "";
        // Only hex digits, colons and dashes pass, so error text falls through to getmac.
        if (selected.Length > 0 && Regex.IsMatch(selected, @"^[0-9A-Fa-f:-]+$"))
        {
            return selected.Replace('-', ':').ToUpperInvariant();
        }

        string output = Run(new[] { "getmac", "/fo", "csv", "/nh" });
        foreach (var line in output.Split(new[] { '\n', '\r' }))
        {
            // Takes the first quoted MAC in dash form from the CSV output, skipping any line that
            // contains "N/A".
            var m = Regex.Match(line, "\"([0-9A-Fa-f]{2}(?:-[0-9A-Fa-f]{2}){5})\"");
            if (m.Success && !line.Contains("N/A", StringComparison.Ordinal))
            {
                return m.Groups[1].Value.Replace('-', ':').ToUpperInvariant();
            }
        }
        return FallbackNic();
    }

    private static string LinuxMachineId()
    {
        // /etc/machine-id is tried first, then the D-Bus copy; the first non-empty text wins.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            string text = ReadText(path);
            if (text.Length > 0) return text;
        }
        return "";
    }

    private static string LinuxDiskSerial()
    {
        string root = "";
        try
        {
            // In /proc/mounts the second field is the mount point, and the first line mounted at
            // "/" gives the root device.
            foreach (var line in File.ReadLines("/proc/mounts"))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && parts[1] == "/")
                {
                    root = parts[0];
                    break;
                }
            }
        }
        catch
        {
        }

        var candidates = new List<string>();
        if (root.StartsWith("/dev/", StringComparison.Ordinal))
        {
            string name = Path.GetFileName(root);
            // Partition suffixes are stripped to reach the disk's sysfs name: "/dev/sda3" becomes
            // "sda", and "/dev/nvme0n1p2" becomes "nvme0n1" because the optional "p" goes too.
            name = name.StartsWith("nvme", StringComparison.Ordinal)
                ? Regex.Replace(name, @"p?\d+$", "")
                : Regex.Replace(name, @"\d+$", "");
            candidates.Add($"/sys/block/{name}/device/serial");
        }
        try
        {
            // Every other block device follows in ordinal order, so the root disk is tried first;
            // loop, ram, sr and fd devices are skipped.
            foreach (var blockDev in Directory.GetDirectories("/sys/block").Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal))
            {
                if (blockDev is null || blockDev.StartsWith("loop", StringComparison.Ordinal) || blockDev.StartsWith("ram", StringComparison.Ordinal)
                    || blockDev.StartsWith("sr", StringComparison.Ordinal) || blockDev.StartsWith("fd", StringComparison.Ordinal)) continue;
                candidates.Add($"/sys/block/{blockDev}/device/serial");
            }
        }
        catch
        {
        }
        foreach (var candidate in candidates)
        {
            string serial = ReadText(candidate);
            if (serial.Length > 0) return serial;
        }
        // Used only when no sysfs serial was readable; returns the first non-blank line from
        // lsblk.
        foreach (var line in Run(new[] { "lsblk", "-ndo", "SERIAL", "-e", "7,11" }).Split(new[] { '\n', '\r' }))
        {
            if (line.Trim().Length > 0) return line.Trim();
        }
        return "";
    }

    private static string LinuxPrimaryMac()
    {
        string iface = "";
        var route = Run(new[] { "ip", "-o", "route", "show", "default" });
        // The interface is the name after "dev" in the default route.
        var match = Regex.Match(route, @"\bdev\s+(\S+)");
        if (match.Success) iface = match.Groups[1].Value;
        if (iface.Length == 0)
        {
            try
            {
                foreach (var netDev in Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal))
                {
                    // Loopback is skipped, and "unknown" operstate is accepted along with "up".
                    if (netDev is null || netDev == "lo") continue;
                    string operState = ReadText($"/sys/class/net/{netDev}/operstate");
                    if (operState == "up" || operState == "unknown")
                    {
                        iface = netDev;
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        if (iface.Length > 0)
        {
            string address = ReadText($"/sys/class/net/{iface}/address");
            // An all-zero address counts as no MAC.
            if (address.Length > 0 && address != "00:00:00:00:00:00")
            {
                return address.ToUpperInvariant();
            }
        }
        return "";
    }

    private static string MacMachineGuid()
    {
        string output = Run(new[] { "ioreg", "-rd1", "-c", "IOPlatformExpertDevice" });
        // Takes the quoted IOPlatformUUID value from the ioreg output, or "" if it is absent.
        var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : "";
    }

    private static string MacDiskSerial()
    {
        string output = Run(new[] { "system_profiler", "SPSerialATADataType", "SPNVMeDataType" });
        // Only the first "Serial Number:" entry in the output is used.
        var match = Regex.Match(output, @"Serial Number:\s*(\S+)");
        return match.Success ? match.Groups[1].Value : "";
    }

    private static string MacPrimaryMac()
    {
        string ifconfig = Run(new[] { "ifconfig" });
        // The first "ether" address in ifconfig output wins; with none, FallbackNic decides.
        var match = Regex.Match(ifconfig, @"ether\s+([0-9a-f:]{17})", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : FallbackNic();
    }

    /// <summary>
    /// .NET-side fallback when the OS-specific commands return nothing. Only an adapter that is
    /// Up, not loopback and has a 6-byte MAC qualifies, deterministically ordered by Id.
    /// </summary>
    private static string FallbackNic()
    {
        try
        {
            // Adapters must be Up, not loopback, and have a 6-byte address; ordering by Id makes
            // the choice repeatable between runs.
            var best = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.GetPhysicalAddress()?.GetAddressBytes().Length == 6)
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            var addr = best?.GetPhysicalAddress().GetAddressBytes();
            if (addr is null || addr.Length != 6) return "";
            // Formats the bytes as colon-separated upper-case hex, the same shape the other MAC
            // paths return.
            return string.Join(':', addr.Select(b => b.ToString("X2")));
        }
        catch
        {
            return "";
        }
    }

    private static string ReadText(string path)
    {
        try
        {
            // Trimming drops the trailing newline that sysfs and machine-id files carry, so it
            // never reaches the hash.
            return File.ReadAllText(path).Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Runs a command and returns its stdout (trimmed), or "" on any failure/timeout.</summary>
    private static string Run(string[] cmd, int timeoutMs = 5000)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = cmd[0],
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Each argument goes through ArgumentList without shell parsing, so the PowerShell
            // script strings arrive as single arguments.
            foreach (var arg in cmd.Skip(1)) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            if (p is null) return "";
            // On timeout, the whole process tree is killed and "" is returned, no matter what
            // output was produced.
            if (!p.WaitForExit(timeoutMs))
            {
                try
                {
                    p.Kill(true);
                }
                catch
                {
                }
                return "";
            }
            // Standard output is read only after the process has exited; the exit code is not
            // checked.
            return (p.StandardOutput.ReadToEnd() ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }
}
