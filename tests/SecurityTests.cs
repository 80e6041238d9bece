/*
 * Runs each WindowsSecurityService check against machine descriptions read from JSON files in the
 * test output's machines folder. It compares the formatted items with the expected status texts.
 * Check points the WINDOWS_STANDIN environment variable at the chosen file, or removes it when the
 * machine name is empty, then awaits the check and joins the items with "; ". The variable is
 * shared by the whole process, so the collection definition turns off parallel runs, and each case
 * sets the variable just before its own check.
 */
using SyleDor.Lib.Services;

namespace Tests;

/// <summary>
/// WINDOWS_STANDIN names the machine for the whole process, so its users run one at a time.
/// </summary>
[CollectionDefinition("WindowsStandIn", DisableParallelization = true)]
public class WindowsStandInCollection;

/// <summary>
/// Each check on the machine files under machines/, and on an empty machine (""), written as
/// "Name Status StatusText" per item.
/// </summary>
[Collection("WindowsStandIn")]
public class SecurityTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test case, so every case gets its own service.
    /// </summary>
    private readonly WindowsSecurityService _service = new();

    /// <summary>
    /// Returns an empty string when the check yields no items, which is what the firewall case for
    /// the empty machine expects.
    /// </summary>
    private static async Task<string> Check(string machine, Func<Task<List<WindowsSecurityService.SecurityItem>>> check)
    {
        // Passing null deletes the variable, so for the empty machine the service runs with no
        // file named at all.
        Environment.SetEnvironmentVariable("WINDOWS_STANDIN", machine == "" ? null : Path.Combine(AppContext.BaseDirectory, "machines", $"{machine}.json"));
        var items = await check();
        // Each item is written as its name, its Status enum name and its StatusText, separated by
        // spaces.
        return string.Join("; ", items.Select(item => $"{item.Name} {item.Status} {item.StatusText}"));
    }

    /// <summary>
    /// The four machine files give Good, Good with older signatures, Warning and Error. With no
    /// file, the result is a Warning.
    /// </summary>
    [Theory]
    [InlineData("protected", "实时防护 Good 已启用，病毒库最新")]
    [InlineData("outdated", "实时防护 Good 已启用，病毒库已过期 9 天")]
    [InlineData("exposed", "实时防护 Warning 实时防护未启用")]
    [InlineData("unprotected", "实时防护 Error 防病毒软件未运行")]
    [InlineData("", "实时防护 Warning 正在检查 Windows Defender 状态...")]
    public async Task VirusThreatProtection(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetVirusThreatProtectionAsync));

    [Theory]
    [InlineData("protected", "账号检测 Good 已设置，TPM 可用")]
    [InlineData("exposed", "账号检测 Good 已设置")]
    [InlineData("outdated", "账号检测 Warning 你未登录到Microsoft")]
    [InlineData("", "账号检测 Warning 未检测到 TPM 或 Windows Hello")]
    public async Task AccountProtection(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetAccountProtectionAsync));

    /// <summary>
    /// The "protected" machine yields three profile items, one of them Error; "exposed" yields one
    /// item, and the empty machine yields none.
    /// </summary>
    [Theory]
    [InlineData("protected", "域网络防火墙 Good 已启用，默认入站规则: 阻止; 专用网络防火墙 Good 已启用，默认入站规则: 允许; 公用网络防火墙 Error 防火墙未启用")]
    [InlineData("exposed", "专用网络防火墙 Good 已启用，默认入站规则: 未配置")]
    [InlineData("", "")]
    public async Task FirewallProtection(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetFirewallProtectionAsync));

    /// <summary>
    /// With no file, both items still come out Good, the same result as "unprotected".
    /// </summary>
    [Theory]
    [InlineData("protected", "SmartScreen Good 需要管理员批准; Exploit 保护 Good 已启用")]
    [InlineData("exposed", "SmartScreen Good 警告; Exploit 保护 Good 已启用(默认)")]
    [InlineData("outdated", "SmartScreen Warning 已关闭; Exploit 保护 Good 已启用(默认)")]
    [InlineData("unprotected", "SmartScreen Good 已启用; Exploit 保护 Good 已启用(默认)")]
    [InlineData("", "SmartScreen Good 已启用; Exploit 保护 Good 已启用(默认)")]
    public async Task AppBrowserControl(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetAppBrowserControlAsync));

    [Theory]
    [InlineData("protected", "安全启动 Good 已启用; TPM Good 已就绪，版本 2.0; 虚拟化安全 Good 已启用，凭据保护运行中")]
    [InlineData("exposed", "安全启动 Warning 未启用; TPM Warning 未检测到 TPM; 虚拟化安全 Good 已启用")]
    [InlineData("outdated", "安全启动 Warning 未启用; TPM Warning TPM 未启用或未激活; 虚拟化安全 Warning 已启用但未运行")]
    [InlineData("", "安全启动 Warning 未启用; TPM Warning 未检测到 TPM; 虚拟化安全 Warning 未启用")]
    public async Task DeviceSecurity(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetDeviceSecurityAsync));

    /// <summary>
    /// Storage percentages are printed with one decimal, as 5.0% and 15.0%, and the two values get
    /// different Warning texts.
    /// </summary>
    [Theory]
    [InlineData("protected", "Windows Update Good 系统已是最新; 存储空间 Good 磁盘空间充足")]
    [InlineData("outdated", "Windows Update Warning 有可用更新; 存储空间 Warning 剩余空间不足 (5.0%)")]
    [InlineData("exposed", "Windows Update Good 自动更新已启用; 存储空间 Warning 剩余空间较少 (15.0%)")]
    [InlineData("", "Windows Update Warning 无法确定更新状态; 存储空间 Good 磁盘空间充足")]
    public async Task PerformanceHealth(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetPerformanceHealthAsync));

    [Theory]
    [InlineData("protected", "家庭安全 Good 已启用")]
    [InlineData("outdated", "家庭安全 Warning 未启用")]
    [InlineData("", "家庭安全 Warning 未设置")]
    public async Task FamilyOptions(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetFamilyOptionsAsync));

    /// <summary>
    /// When a threat is recorded, the item name itself changes. "missing" is the one case expected
    /// to give Unknown status.
    /// </summary>
    [Theory]
    [InlineData("protected", "最近威胁 Good 已清理 (2026-12-01 08:30)")]
    [InlineData("", "保护历史 Good 近期未检测到威胁")]
    [InlineData("missing", "保护历史 Unknown 无法获取状态")]
    public async Task ProtectionHistory(string machine, string expected) =>
        Assert.Equal(expected, await Check(machine, _service.GetProtectionHistoryAsync));
}
