/*
 * Produces a machine identifier that stays the same across runs. It prefers an OS-provided machine
 * id, read from the Linux machine-id files or the Windows MachineGuid registry value, and hashes
 * it with SHA-256 into lowercase hex. When no id is found or reading throws, it falls back to a
 * random GUID saved under the local application data folder and reused on later calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Evrerel.License;

public static class DeviceIdHelper
{
    private static readonly string _fallbackIdPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvrerelApplication", "device.id");
    
    
    /// <summary>
    /// Returns a 64-character hex hash or a GUID string. It returns an empty string if the fallback
    /// file can neither be read nor written.
    /// </summary>
    public static string GetStableDeviceId()
    {
        try
        {
            // 方法1：系统唯一标识符（首选）
            string systemId = GetSystemUniqueId();
            if (!string.IsNullOrWhiteSpace(systemId))
                return HashString(systemId);
        }
        catch (Exception)
        {
            // ignore;
        }

        // 方法2：生成并保存随机GUID（备用方案）
        return GetOrCreateFallbackDeviceId();
    }

    /// <summary>
    /// Returns null on macOS and other platforms, and when none of the checked sources exists.
    /// </summary>
    private static string GetSystemUniqueId()
    {
        // 跨平台支持
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (File.Exists("/etc/machine-id"))
                return File.ReadAllText("/etc/machine-id").Trim();
            if (File.Exists("/var/lib/dbus/machine-id"))
                return File.ReadAllText("/var/lib/dbus/machine-id").Trim();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows: 读取注册表MachineGuid
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrEmpty(guid))
                    return guid;
            }
            catch
            {
                // ignore;
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
        }

        return null;
    }

    private static string GetOrCreateFallbackDeviceId()
    {
        try
        {
            if (File.Exists(_fallbackIdPath))
            {
                string existing = File.ReadAllText(_fallbackIdPath).Trim();
                // A file whose content is not a valid GUID is overwritten with a new one.
                if (Guid.TryParse(existing, out _))
                    return existing;
            }

            string newIdString = Guid.NewGuid().ToString();

            // 确保目录存在
            string directory = Path.GetDirectoryName(_fallbackIdPath);
            Directory.CreateDirectory(directory);

            File.WriteAllText(_fallbackIdPath, newIdString);
            return newIdString;
        }
        catch
        {
            // Any file system failure yields an empty device id.
            return "";
        }
    }

    private static string HashString(string input)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
        byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
