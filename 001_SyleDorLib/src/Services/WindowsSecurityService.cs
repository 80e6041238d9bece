/*
 * Reads the state of Windows security features through WMI queries and registry keys, and turns
 * each finding into a SecurityItem with a label, a feature description, a status and a display
 * text. Each public Get…Async method builds its own list for one area, such as antivirus, account,
 * firewall, app control, device security, performance, family options and history. Several of them
 * hand off to private Check…Async helpers that return one item each. Every WMI query runs its
 * blocking Get call inside Task.Run, and ConfigureAwait(false) lets the work continue on any
 * thread. Each probe has its own try/catch that logs at trace level and substitutes an Unknown
 * item, so one failing probe does not drop the results of the others in the same list. The class
 * has no fields, so the methods share no state and may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;
using SyleDor.Lib.Utils;

namespace SyleDor.Lib.Services;

/// <summary>
/// Windows 安全中心服务
/// </summary>
public class WindowsSecurityService
{
    #region 病毒和威胁防护

    /// <summary>
    /// 获取病毒和威胁防护状态
    /// </summary>
    public async Task<List<SecurityItem>> GetVirusThreatProtectionAsync()
    {
        // Every branch of the try/catch below appends a single item as its last step, so callers
        // get one Defender entry.
        var items = new List<SecurityItem>();

        try
        {
            // MSFT_MpComputerStatus in the Defender namespace describes the Defender engine; only
            // the first returned instance is read below.
            var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", 
                "SELECT * FROM MSFT_MpComputerStatus");
            
            // Get blocks while WMI runs the query, so it is moved onto a thread-pool thread;
            // ToList materialises the collection inside that task, so enumeration also happens off
            // the caller's thread.
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            if (results.Count > 0)
            {
                var status = results[0];
                // Properties that are missing come back as null; the nullable casts with ?? turn
                // them into false, and turn the signature age into 999, so an unknown age is
                // reported as out of date.
                bool antivirusEnabled = (bool?)status["AntivirusEnabled"] ?? false;
                bool realTimeProtection = (bool?)status["RealTimeProtectionEnabled"] ?? false;
                uint signatureAge = (uint?)status["AntivirusSignatureAge"] ?? 999;

                // Both flags on gives Good, engine on with real-time protection off gives Warning,
                // and engine off gives Error. The signature age changes only the text of the Good
                // item and not its status: an age of 6 passes the under-7 test, while an age of 10
                // still gives Good but with the 'out of date for 10 days' text.
                if (antivirusEnabled && realTimeProtection)
                {
                    items.Add(new SecurityItem(
                        "实时防护",
                        "Windows Defender 防病毒",
                        SecurityStatus.Good,
                        signatureAge < 7 ? "已启用，病毒库最新" : $"已启用，病毒库已过期 {signatureAge} 天"
                    ));
                }
                else if (antivirusEnabled)
                {
                    items.Add(new SecurityItem(
                        "实时防护",
                        "Windows Defender 防病毒",
                        SecurityStatus.Warning,
                        "实时防护未启用"
                    ));
                }
                else
                {
                    items.Add(new SecurityItem(
                        "实时防护",
                        "Windows Defender 防病毒",
                        SecurityStatus.Error,
                        "防病毒软件未运行"
                    ));
                }
            }
            else
            {
                // A query that succeeds but returns no instance is shown as a Warning with a
                // still-checking text, not as an Error.
                items.Add(new SecurityItem(
                    "实时防护",
                    "Windows Defender 防病毒",
                    SecurityStatus.Warning,
                    "正在检查 Windows Defender 状态..."
                ));
            }
        }
        catch (Exception ex)
        {
            // Logging is guarded by IsTraceEnabled, so nothing is passed to the logger unless
            // tracing is on. The Unknown status separates a failed query from a real negative
            // result.
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取病毒防护状态失败", ex);
            items.Add(new SecurityItem(
                "实时防护",
                "Windows Defender 防病毒",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    #endregion

    #region 帐户保护

    /// <summary>
    /// 获取帐户保护状态
    /// </summary>
    public async Task<List<SecurityItem>> GetAccountProtectionAsync()
    {
        // Holds the single item produced by CheckWindowsHelloAsync, or the fallback item below.
        var items = new List<SecurityItem>();

        try
        {
            // Windows Hello 状态
            var helloItem = await CheckWindowsHelloAsync().ConfigureAwait(false);
            items.Add(helloItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取帐户防护状态失败", ex);
            // The fallback uses the same Unknown status and text as the helper's own catch block.
            items.Add(new SecurityItem(
                "Windows Hello",
                "生物识别登录",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    /// <summary>
    /// Combines two signals: whether WMI returns any TPM whose IsEnabled_InitialValue is true, and
    /// whether the WinBio credential-provider Accounts key has any subkeys, which the code takes to
    /// mean biometric sign-in is set up. Both, or the subkeys alone, give Good; the TPM alone, or
    /// neither, gives Warning.
    /// </summary>
    private async Task<SecurityItem> CheckWindowsHelloAsync()
    {
        try
        {
            var searcher = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftTpm",
                "SELECT * FROM Win32_TPM WHERE IsEnabled_InitialValue = TRUE");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);
            // The WHERE clause already filters on the enabled flag, so any row at all counts as an
            // enabled TPM.
            bool tpmEnabled = results.Count > 0;

            // OpenSubKey returns null when the key is missing. Because of using var, the handle
            // stays open until the method returns, after the result item has been built.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WinBio\CredentialProvider\Accounts");
            
            // When the key is absent the null-conditional makes this null > 0, which C# evaluates
            // to false, so a missing key counts as not configured instead of throwing.
            bool helloConfigured = key?.GetSubKeyNames().Length > 0;
            // The combined case has to be tested first; otherwise the subkeys-only branch would
            // also catch it and the TPM part of the text would be lost.
            if (helloConfigured && tpmEnabled)
            {
                return new SecurityItem(
                    "账号检测",
                    "生物识别登录",
                    SecurityStatus.Good,
                    "已设置，TPM 可用"
                );
            }
            else if (helloConfigured)
            {
                return new SecurityItem(
                    "账号检测",
                    "生物识别登录",
                    SecurityStatus.Good,
                    "已设置"
                );
            }
            else if (tpmEnabled)
            {
                // A TPM with no enrolled biometric accounts gives a Warning.
                return new SecurityItem(
                    "账号检测",
                    "生物识别登录",
                    SecurityStatus.Warning,
                    "你未登录到Microsoft"
                );
            }

            return new SecurityItem(
                "账号检测",
                "生物识别登录",
                SecurityStatus.Warning,
                "未检测到 TPM 或 Windows Hello"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查 Windows Hello 失败", ex);
            return new SecurityItem(
                "账号检测",
                "生物识别登录",
                SecurityStatus.Unknown,
                "无法获取状态"
            );
        }
    }

    #endregion

    #region 防火墙保护

    /// <summary>
    /// 获取防火墙和网络保护状态
    /// </summary>
    public async Task<List<SecurityItem>> GetFirewallProtectionAsync()
    {
        // Adds one item per firewall profile that WMI returns. An empty result leaves the list
        // empty instead of adding a placeholder item.
        var items = new List<SecurityItem>();

        try
        {
            // MSFT_NetFirewallProfile in root\StandardCimv2 exposes each profile's Name, Enabled
            // flag and default inbound action.
            var searcher = new ManagementObjectSearcher(@"root\StandardCimv2",
                "SELECT * FROM MSFT_NetFirewallProfile");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            foreach (var profile in results)
            {
                string name = (string)profile["Name"] ?? "未知";
                // The lifted comparison of a null ushort? with 1 is false, so a missing Enabled
                // value counts as disabled.
                bool enabled = (ushort?)profile["Enabled"] == 1;
                // A missing value becomes 0. In the text below, 4 and 2 get their own wording, and
                // 0 or any other number falls through to the not-configured wording.
                ushort defaultInbound = (ushort?)profile["DefaultInboundAction"] ?? 0;

                // Status depends only on Enabled, so a profile that is on but set to allow inbound
                // traffic is still Good.
                var status = enabled ? SecurityStatus.Good : SecurityStatus.Error;
                var statusText = enabled 
                    ? $"已启用，默认入站规则: {(defaultInbound switch { 4 => "阻止", 2 => "允许", _ => "未配置" })}"
                    : "防火墙未启用";

                // Domain, Private and Public get localized labels. Any other name, including the
                // unknown fallback, is shown unchanged before the firewall suffix.
                string displayName = name switch
                {
                    "Domain" => "域网络",
                    "Private" => "专用网络",
                    "Public" => "公用网络",
                    _ => name
                };

                items.Add(new SecurityItem(
                    $"{displayName}防火墙",
                    "Windows Defender 防火墙",
                    status,
                    statusText
                ));
            }
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取防火墙状态失败", ex);
            // If the query or the loop throws, items already added stay in the list and one
            // generic Unknown item is appended after them.
            items.Add(new SecurityItem(
                "防火墙",
                "Windows Defender 防火墙",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    #endregion

    #region 应用和浏览器控制

    /// <summary>
    /// 获取应用和浏览器控制状态
    /// </summary>
    public async Task<List<SecurityItem>> GetAppBrowserControlAsync()
    {
        // This method contains no await, so it runs synchronously and returns an already completed
        // task. Its two try blocks are independent, so a SmartScreen failure still lets the
        // exploit-protection check run.
        var items = new List<SecurityItem>();

        try
        {
            // SmartScreen 状态
            // SmartScreenEnabled is a value of the Explorer key; without it SmartScreen is on.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer");

            // GetValue returns null for a missing value. ToString turns a string or numeric
            // registry value into text for the comparisons below.
            var value = key?.GetValue("SmartScreenEnabled")?.ToString();
            if (value != null)
            {
                // Any value other than Off, compared case-insensitively, counts as enabled; for
                // example RequireAdmin, Warn, or an unrecognised string.
                bool enabled = !string.Equals(value, "Off", StringComparison.OrdinalIgnoreCase);

                // The inner switch compares case-sensitively, unlike the Off test, so a value such
                // as "warn" counts as enabled but gets the generic enabled text.
                string statusText = !enabled ? "已关闭" : value switch
                {
                    "RequireAdmin" => "需要管理员批准",
                    "Warn" => "警告",
                    "WarnAndPrevent" => "警告并阻止",
                    _ => "已启用"
                };

                items.Add(new SecurityItem(
                    "SmartScreen",
                    "Microsoft Defender SmartScreen",
                    enabled ? SecurityStatus.Good : SecurityStatus.Warning,
                    statusText
                ));
            }
            else
            {
                // A missing value is reported as Good.
                items.Add(new SecurityItem(
                    "SmartScreen",
                    "Microsoft Defender SmartScreen",
                    SecurityStatus.Good,
                    "已启用"
                ));
            }
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 SmartScreen 状态失败", ex);
            items.Add(new SecurityItem(
                "SmartScreen",
                "Microsoft Defender SmartScreen",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        // Exploit 保护
        try
        {
            // Only the existence of the ExploitProtection key is checked; no value inside it is
            // read.
            using var exploitKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\ExploitProtection");

            // Both branches report Good. The key only decides whether the text carries the default
            // marker.
            if (exploitKey != null)
            {
                items.Add(new SecurityItem(
                    "Exploit 保护",
                    "系统级漏洞利用防护",
                    SecurityStatus.Good,
                    "已启用"
                ));
            }
            else
            {
                items.Add(new SecurityItem(
                    "Exploit 保护",
                    "系统级漏洞利用防护",
                    SecurityStatus.Good,
                    "已启用(默认)"
                ));
            }
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 Exploit 保护状态失败", ex);
            items.Add(new SecurityItem(
                "Exploit 保护",
                "系统级漏洞利用防护",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    #endregion

    #region 设备安全性

    /// <summary>
    /// 获取设备安全性状态
    /// </summary>
    public async Task<List<SecurityItem>> GetDeviceSecurityAsync()
    {
        // Three independent probes, each in its own try, fill the list in the order Secure Boot,
        // TPM, VBS.
        var items = new List<SecurityItem>();

        // Secure Boot 状态
        try
        {
            var secureBootItem = await CheckSecureBootAsync().ConfigureAwait(false);
            items.Add(secureBootItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 Secure Boot 状态失败", ex);
            items.Add(new SecurityItem(
                "安全启动",
                "Secure Boot",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        // TPM 状态
        try
        {
            var tpmItem = await CheckTPMAsync().ConfigureAwait(false);
            items.Add(tpmItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 TPM 状态失败", ex);
            items.Add(new SecurityItem(
                "TPM",
                "受信任的平台模块",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        // 虚拟化安全 (VBS)
        try
        {
            var vbsItem = await CheckVBSAsync().ConfigureAwait(false);
            items.Add(vbsItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 VBS 状态失败", ex);
            items.Add(new SecurityItem(
                "虚拟化安全",
                "基于虚拟化的安全(VBS)",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    /// <summary>
    /// Declared async but contains no await, so it runs synchronously within the caller's await. It
    /// reads UEFISecureBootEnabled from the SecureBoot State key.
    /// </summary>
    private async Task<SecurityItem> CheckSecureBootAsync()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State");

            if (key != null)
            {
                // The pattern 'is 1' matches only a boxed int equal to 1, which is how GetValue
                // returns a REG_DWORD. A missing value, a value of another type, or 0 falls
                // through to the Warning.
                if (key.GetValue("UEFISecureBootEnabled") is 1)
                {
                    return new SecurityItem(
                        "安全启动",
                        "Secure Boot",
                        SecurityStatus.Good,
                        "已启用"
                    );
                }
            }

            // A missing State key is also reported as not enabled rather than as Unknown.
            return new SecurityItem(
                "安全启动",
                "Secure Boot",
                SecurityStatus.Warning,
                "未启用"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查 Secure Boot 失败", ex);
            return new SecurityItem(
                "安全启动",
                "Secure Boot",
                SecurityStatus.Unknown,
                "无法检测"
            );
        }
    }

    private async Task<SecurityItem> CheckTPMAsync()
    {
        try
        {
            // Unlike the account check, this query has no WHERE filter, so a TPM that is present
            // but disabled is still found, and it is reported as a Warning.
            var searcher = new ManagementObjectSearcher(@"root\cimv2\Security\MicrosoftTpm",
                "SELECT * FROM Win32_TPM");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            if (results.Count > 0)
            {
                var tpm = results[0];
                // Enabled and activated are read from the *_InitialValue properties; any that are
                // missing default to false.
                bool enabled = (bool?)tpm["IsEnabled_InitialValue"] ?? false;
                bool activated = (bool?)tpm["IsActivated_InitialValue"] ?? false;
                // A null SpecVersion becomes the unknown placeholder, which has no comma and so
                // passes through the split below unchanged.
                string version = (string)tpm["SpecVersion"] ?? "未知";

                // 版本号格式可能是 "2.0, 1.38, 2.03" 这种格式
                var mainVersion = version.Split(',').FirstOrDefault()?.Trim() ?? version;

                // Both flags must be true for Good. If either is false, the same Warning is
                // returned and the version is not shown.
                if (enabled && activated)
                {
                    return new SecurityItem(
                        "TPM",
                        "受信任的平台模块",
                        SecurityStatus.Good,
                        $"已就绪，版本 {mainVersion}"
                    );
                }
                else
                {
                    return new SecurityItem(
                        "TPM",
                        "受信任的平台模块",
                        SecurityStatus.Warning,
                        "TPM 未启用或未激活"
                    );
                }
            }

            return new SecurityItem(
                "TPM",
                "受信任的平台模块",
                SecurityStatus.Warning,
                "未检测到 TPM"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查 TPM 失败", ex);
            return new SecurityItem(
                "TPM",
                "受信任的平台模块",
                SecurityStatus.Unknown,
                "无法检测"
            );
        }
    }

    private async Task<SecurityItem> CheckVBSAsync()
    {
        try
        {
            // Win32_DeviceGuard in the DeviceGuard namespace reports VBS state; only the first
            // instance is read.
            var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard",
                "SELECT * FROM Win32_DeviceGuard");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            if (results.Count > 0)
            {
                var deviceGuard = results[0];
                // VirtualizationBasedSecurityStatus: 0 off, 1 enabled but not running, 2 running.
                // SecurityServicesRunning lists the running services, 1 being Credential Guard.
                uint vbsStatus = (uint?)deviceGuard["VirtualizationBasedSecurityStatus"] ?? 0;
                // A status of 2 makes both flags true; 1, or any value above 2, gives enabled but
                // not running; 0 or a missing value makes both false.
                bool vbsEnabled = vbsStatus >= 1;
                bool vbsRunning = vbsStatus == 2;
                // The property is read as a uint array. A missing array counts as no Credential
                // Guard, and the result only changes the text of the Good item.
                bool credentialGuard = ((uint[]?)deviceGuard["SecurityServicesRunning"])?.Contains(1u) ?? false;

                if (vbsEnabled && vbsRunning)
                {
                    string status = credentialGuard ? "已启用，凭据保护运行中" : "已启用";
                    return new SecurityItem(
                        "虚拟化安全",
                        "基于虚拟化的安全(VBS)",
                        SecurityStatus.Good,
                        status
                    );
                }
                else if (vbsEnabled)
                {
                    return new SecurityItem(
                        "虚拟化安全",
                        "基于虚拟化的安全(VBS)",
                        SecurityStatus.Warning,
                        "已启用但未运行"
                    );
                }
            }

            // Reached when WMI returns no instance, or when the status is 0 or missing.
            return new SecurityItem(
                "虚拟化安全",
                "基于虚拟化的安全(VBS)",
                SecurityStatus.Warning,
                "未启用"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查 VBS 失败", ex);
            return new SecurityItem(
                "虚拟化安全",
                "基于虚拟化的安全(VBS)",
                SecurityStatus.Unknown,
                "无法检测"
            );
        }
    }

    #endregion

    #region 性能和运行状况

    /// <summary>
    /// 获取性能和运行状况
    /// </summary>
    public async Task<List<SecurityItem>> GetPerformanceHealthAsync()
    {
        // The update check and the storage check run one after the other, each in its own try.
        var items = new List<SecurityItem>();

        // Windows Update 检查
        try
        {
            var updateItem = await CheckWindowsUpdateAsync().ConfigureAwait(false);
            items.Add(updateItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取 Windows Update 状态失败", ex);
            items.Add(new SecurityItem(
                "Windows Update",
                "系统更新状态",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        // 存储空间检查
        try
        {
            var storageItem = await CheckStorageAsync().ConfigureAwait(false);
            items.Add(storageItem);
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取存储状态失败", ex);
            items.Add(new SecurityItem(
                "存储空间",
                "磁盘空间状态",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    /// <summary>
    /// First reads the HResult of the WMI operation result with OperationId 1. If that query
    /// returns no rows, it falls back to whether the Auto Update registry key exists.
    /// </summary>
    private async Task<SecurityItem> CheckWindowsUpdateAsync()
    {
        try
        {
            var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\WindowsUpdate",
                "SELECT * FROM MSFT_WUOperationsResult WHERE OperationId = 1");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            if (results.Count > 0)
            {
                var op = results[0];
                // An HResult of 0 gives the up-to-date Good item, and any other value, positive or
                // negative, gives the Warning. A missing HResult defaults to 0 and so also counts
                // as up to date.
                int lastScanResult = (int?)op["HResult"] ?? 0;

                if (lastScanResult == 0)
                {
                    return new SecurityItem(
                        "Windows Update",
                        "系统更新状态",
                        SecurityStatus.Good,
                        "系统已是最新"
                    );
                }
                return new SecurityItem(
                    "Windows Update",
                    "系统更新状态",
                    SecurityStatus.Warning,
                    "有可用更新"
                );
            }

            // 检查自动更新设置
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update");

            // Only the key's presence is checked, not any value under it.
            if (key != null)
            {
                return new SecurityItem(
                    "Windows Update",
                    "系统更新状态",
                    SecurityStatus.Good,
                    "自动更新已启用"
                );
            }

            // When WMI returns no rows and the registry key is missing, the result is a Warning
            // saying the state cannot be determined, not an Unknown item.
            return new SecurityItem(
                "Windows Update",
                "系统更新状态",
                SecurityStatus.Warning,
                "无法确定更新状态"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查 Windows Update 失败", ex);
            return new SecurityItem(
                "Windows Update",
                "系统更新状态",
                SecurityStatus.Unknown,
                "无法检测"
            );
        }
    }

    /// <summary>
    /// Walks local fixed disks (DriveType 3) in the order WMI returns them and stops at the first
    /// disk below 20 percent free, so a lower disk later in the list is not reported. If no disk is
    /// below that line, one Good item without a drive letter is returned.
    /// </summary>
    private async Task<SecurityItem> CheckStorageAsync()
    {
        try
        {
            var searcher = new ManagementObjectSearcher(@"root\cimv2",
                "SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            foreach (var disk in results)
            {
                string deviceId = (string)disk["DeviceID"] ?? "";
                ulong freeSpace = (ulong?)disk["FreeSpace"] ?? 0;
                // Size defaults to 1 so a missing value cannot cause division by zero. If
                // FreeSpace is also missing, the ratio is 0 percent and the disk is flagged.
                ulong totalSize = (ulong?)disk["Size"] ?? 1;
                
                // The cast to double before dividing avoids integer division. For example, 30 GB
                // free of 400 GB gives 0.075 * 100 = 7.5, which is below 10 and is shown as
                // "(7.5%)".
                double freePercent = (double)freeSpace / totalSize * 100;
                
                // The lower threshold is checked first, so a disk below 10 percent gets the
                // stronger text. Both bands are Warning, and F1 formats the percentage with one
                // decimal place.
                if (freePercent < 10)
                {
                    return new SecurityItem(
                        "存储空间",
                        $"{deviceId} 磁盘空间",
                        SecurityStatus.Warning,
                        $"剩余空间不足 ({freePercent:F1}%)"
                    );
                }
                if (freePercent < 20)
                {
                    return new SecurityItem(
                        "存储空间",
                        $"{deviceId} 磁盘空间",
                        SecurityStatus.Warning,
                        $"剩余空间较少 ({freePercent:F1}%)"
                    );
                }
            }

            return new SecurityItem(
                "存储空间",
                "磁盘空间状态",
                SecurityStatus.Good,
                "磁盘空间充足"
            );
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("检查存储状态失败", ex);
            return new SecurityItem(
                "存储空间",
                "磁盘空间状态",
                SecurityStatus.Unknown,
                "无法检查"
            );
        }
    }

    #endregion

    #region 家庭选项

    /// <summary>
    /// 获取家庭选项状态
    /// </summary>
    public async Task<List<SecurityItem>> GetFamilyOptionsAsync()
    {
        // Reads the Enabled value under the FamilySafety key. This method has no await and
        // completes synchronously.
        var items = new List<SecurityItem>();

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\FamilySafety");

            if (key != null)
            {
                // ToString lets the test match a DWORD 1 (a boxed int) as well as the string "1".
                // Any other value, or a missing one, gives the not-enabled Warning.
                var enabled = key.GetValue("Enabled")?.ToString();
                if (enabled == "1")
                {
                    items.Add(new SecurityItem(
                        "家庭安全",
                        "Microsoft 家庭安全",
                        SecurityStatus.Good,
                        "已启用"
                    ));
                }
                else
                {
                    items.Add(new SecurityItem(
                        "家庭安全",
                        "Microsoft 家庭安全",
                        SecurityStatus.Warning,
                        "未启用"
                    ));
                }
            }
            else
            {
                // An absent key differs from a present but disabled one only in its text; both are
                // Warning.
                items.Add(new SecurityItem(
                    "家庭安全",
                    "Microsoft 家庭安全",
                    SecurityStatus.Warning,
                    "未设置"
                ));
            }
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取家庭安全状态失败", ex);
            items.Add(new SecurityItem(
                "家庭安全",
                "Microsoft 家庭安全",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    #endregion

    #region 历史记录

    /// <summary>
    /// 获取保护历史
    /// </summary>
    public async Task<List<SecurityItem>> GetProtectionHistoryAsync()
    {
        // Reports only the most recent Defender detection, or a no-threats item when the query
        // returns no rows.
        var items = new List<SecurityItem>();

        try
        {
            // The WHERE clause leaves out rows that have no DetectionTime, so each row reaching
            // the conversion below has a time string.
            var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT * FROM MSFT_MpThreatDetection WHERE DetectionTime IS NOT NULL");
            
            var results = await Task.Run(() => searcher.Get().Cast<ManagementObject>().ToList()).ConfigureAwait(false);

            // Sorting by the converted time in descending order puts the newest detection first.
            // The conversion runs once per row during the sort and once more for the chosen row.
            if (results.Count > 0)
            {
                // WMI gives datetimes as DMTF strings (yyyymmddHHMMSS.mmmmmmsUUU).
                var latest = results.OrderByDescending(r => ManagementDateTimeConverter.ToDateTime((string)r["DetectionTime"])).FirstOrDefault();
                if (latest != null)
                {
                    string threatName = (string)latest["ThreatName"] ?? "未知威胁";
                    DateTime? detectionTime = ManagementDateTimeConverter.ToDateTime((string)latest["DetectionTime"]);
                    // DetectionType is used as the action code: 1, 2 and 3 map to fixed texts, and
                    // anything else, including 0 from a missing value, maps to a generic handled
                    // text.
                    ushort action = (ushort?)latest["DetectionType"] ?? 0;

                    string actionText = action switch
                    {
                        1 => "已隔离",
                        2 => "已清理",
                        3 => "已阻止",
                        _ => "已处理"
                    };

                    // A past detection is still reported as Good. The threat name goes into the
                    // description, and the time is formatted as year-month-day hour:minute.
                    items.Add(new SecurityItem(
                        "最近威胁",
                        threatName,
                        SecurityStatus.Good,
                        $"{actionText} ({detectionTime?.ToString("yyyy-MM-dd HH:mm") ?? "未知时间"})"
                    ));
                }
            }
            else
            {
                // When no detections are returned, a single Good item states that no recent
                // threats were found.
                items.Add(new SecurityItem(
                    "保护历史",
                    "Windows Defender 保护历史记录",
                    SecurityStatus.Good,
                    "近期未检测到威胁"
                ));
            }
        }
        catch (Exception ex)
        {
            if (Log.Instance.IsTraceEnabled)
                Log.Instance.Trace("获取保护历史失败", ex);
            items.Add(new SecurityItem(
                "保护历史",
                "Windows Defender 保护历史记录",
                SecurityStatus.Unknown,
                "无法获取状态"
            ));
        }

        return items;
    }

    #endregion

    /// <summary>
    /// Status carried by every item. Unknown marks a check that threw, as opposed to one that found
    /// a problem.
    /// </summary>
    public enum SecurityStatus
    {
        Good,
        Warning,
        Error,
        Unknown
    }

    /// <summary>
    /// Positional record produced by each check: Name is the short label, Description names the
    /// feature, and StatusText is the localized detail shown with the status.
    /// </summary>
    public record SecurityItem(
        string Name,
        string Description,
        SecurityStatus Status,
        string StatusText
    );
}
