/*
 * Builds device identity strings from the machine name, the network adapters and the OS
 * description. GetDeviceId hashes the machine name and the first active MAC with SHA-256 and keeps
 * the first 16 bytes as 32 uppercase hex characters. The ID therefore stays the same as long as
 * both inputs do.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RaptorLauncher.Services;

/// <summary>设备标识：机器名 + 主网卡 MAC 的稳定哈希，用于登录与遥测。</summary>
public static class DeviceInfoService
{
    public static string GetDeviceId()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + GetPrimaryMac()));
        return Convert.ToHexString(hash, 0, 16);
    }

    /// <summary>第一个已启用、非回环网卡的 MAC（"AA-BB-.."）；没有时为空串。</summary>
    public static string GetPrimaryMac()
    {
        try
        {
            var bytes = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(b => b.Length > 0);
            // Each byte becomes two uppercase hex digits joined by dashes. An empty result means
            // no adapter qualified or enumeration failed, and GetDeviceId then hashes the name
            // followed by a bare '|'.
            return bytes is null ? "" : string.Join("-", bytes.Select(b => b.ToString("X2")));
        }
        catch
        {
            return "";
        }
    }

    public static DeviceSnapshot Capture() => new()
    {
        ComputerSystem = Environment.MachineName + " " + RuntimeInformation.OSDescription
    };
}

public sealed class DeviceSnapshot
{
    public string ComputerSystem { get; init; } = "";
}
