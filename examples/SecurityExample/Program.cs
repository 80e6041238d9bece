// What the desktop front end does with SyleDor.Lib: runs the eight security checks in turn and
// shows each item under its category.
using SyleDor.Lib.Services;

var service = new WindowsSecurityService();
var checks = new (string Category, Func<Task<List<WindowsSecurityService.SecurityItem>>> Check)[]
{
    ("病毒和威胁防护", service.GetVirusThreatProtectionAsync),
    ("帐户保护", service.GetAccountProtectionAsync),
    ("防火墙和网络保护", service.GetFirewallProtectionAsync),
    ("应用和浏览器控制", service.GetAppBrowserControlAsync),
    ("设备安全性", service.GetDeviceSecurityAsync),
    ("性能和运行状况", service.GetPerformanceHealthAsync),
    ("家庭选项", service.GetFamilyOptionsAsync),
    ("保护历史", service.GetProtectionHistoryAsync),
};

foreach (var (category, check) in checks)
{
    Console.WriteLine(category);
    foreach (var item in await check())
        Console.WriteLine($"  {item.Name} | {item.Description} | {item.Status} | {item.StatusText}");
}
