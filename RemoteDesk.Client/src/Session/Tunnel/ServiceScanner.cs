using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Tunnel;

/// <summary>
/// اسکنِ سرویس‌ها و پورت‌هایی که روی دستگاهِ مشتری در دسترس هستند —
/// همان فهرستی که پشتیبان می‌بیند به‌جایِ حدسِ اینکه «چه‌چیزی شنونده است».
/// </summary>
public static class ServiceScanner
{
    public static List<RemoteService> ScanAll()
    {
        var list = new List<RemoteService>();
        // Each source is isolated. One that throws just adds nothing, and the others still report.
        try { list.AddRange(ScanSqlServer()); } catch { }
        try { list.AddRange(ScanPrinters()); } catch { }
        try { list.AddRange(CommonPorts()); } catch { }
        return list;
    }

    /// <summary>
    /// SQL Server ممکن است روی پورتِ پویا گوش دهد که با هر Restartِ سرویس عوض می‌شود.
    /// رجیستری به ما می‌گوید هر نمونه (MSSQLSERVER, SQLEXPRESS, ...) الان
    /// روی چه پورتی است.
    /// </summary>
    public static List<RemoteService> ScanSqlServer()
    {
        var list = new List<RemoteService>();
        // The 64-bit view is forced so a 32-bit process still reads the SQL Server keys.
        using var names = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        if (names is null) return list;

        // Value names are instance names. Each value is the instance id used in the per-instance
        // key path.
        foreach (var instance in names.GetValueNames())
        {
            var id = names.GetValue(instance) as string;
            if (id is null) continue;

            var key = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{id}\MSSQLServer\SuperSocketNetLib\Tcp\IPAll";
            using var tcp = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(key);
            if (tcp is null) continue;

            string staticPort = (tcp.GetValue("TcpPort") as string ?? "").Trim();
            string dynamicPort = (tcp.GetValue("TcpDynamicPorts") as string ?? "").Trim();

            // A static TcpPort wins over dynamic ports. For example, TcpPort "" and
            // TcpDynamicPorts "49832" give port 49832, marked dynamic.
            string port = !string.IsNullOrEmpty(staticPort) ? staticPort : dynamicPort;
            bool dynamic = string.IsNullOrEmpty(staticPort) && !string.IsNullOrEmpty(dynamicPort);
            // پورتِ پویا "49832" یا چندتا "49832,49833" است — نخستین را برمی‌داریم.
            int comma = port.IndexOf(',');
            // The comma > 0 test means a leading comma leaves the string whole. It then fails to
            // parse, and the instance is skipped, as are zero and non-numeric ports.
            if (comma > 0) port = port[..comma];
            if (!int.TryParse(port, out int p) || p <= 0) continue;

            list.Add(new RemoteService
            {
                Kind = "SqlServer",
                Name = instance,
                Host = "127.0.0.1",
                Port = p,
                Detail = dynamic
                    ? $"پورتِ پویا ({p}) — با راه‌اندازیِ مجددِ سرویس عوض می‌شود. " +
                      "برای پشتیبانیِ پایدار، در SQL Server Configuration Manager پورتِ ثابت بگذارید."
                    : $"پورتِ ثابت {p}"
            });
        }
        return list;
    }

    /// <summary>چاپگرهای نصب‌شده — مفید برای رفعِ مشکلِ چاپ از راه دور.</summary>
    public static List<RemoteService> ScanPrinters()
    {
        var list = new List<RemoteService>();
        try
        {
            string defaultPrinter = "";
            // If the default cannot be read it stays empty. No printer then matches, because blank
            // names are skipped below.
            try { defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName; } catch { }

            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                if (string.IsNullOrWhiteSpace(printer)) continue;
                list.Add(new RemoteService
                {
                    Kind = "Printer",
                    Name = printer,
                    Port = 0,
                    Detail = printer == defaultPrinter ? "پیش‌فرض" : ""
                });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// پورت‌هایی که معمولاً سرویس پشت‌شان است. تنها همان‌هایی نمایش داده می‌شوند که
    /// واقعاً کسی روی آن‌ها گوش می‌دهد، نه هر پورتی که یک برنامه از آن استفاده می‌کند.
    /// </summary>
    public static List<RemoteService> CommonPorts()
    {
        var candidates = new Dictionary<int, string>
        {
            [1433]  = "SQL Server (پیش‌فرض)",
            [3306]  = "MySQL / MariaDB",
            [5432]  = "PostgreSQL",
            [1521]  = "Oracle",
            [27017] = "MongoDB",
            [6379]  = "Redis",
            [3389]  = "Remote Desktop (RDP)",
            [80]    = "وب (HTTP)",
            [443]   = "وب (HTTPS)",
            [8080]  = "وب (جایگزین)",
            [21]    = "FTP",
            [22]    = "SSH / SFTP",
            [445]   = "اشتراکِ فایل (SMB)",
        };
        var list = new List<RemoteService>();
        try
        {
            // Listeners on any local address count, including those bound only to loopback or
            // IPv6.
            var listening = System.Net.NetworkInformation.IPGlobalProperties
                .GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(ep => ep.Port).Distinct().ToHashSet();

            foreach (var (port, label) in candidates)
            {
                if (!listening.Contains(port)) continue;
                list.Add(new RemoteService
                {
                    Kind = "Port",
                    Name = label,
                    Host = "127.0.0.1",
                    Port = port,
                    Detail = $"پورت {port} شنونده است"
                });
            }
        }
        catch { }
        return list;
    }
}
