using System.Net;
using RemoteDesk.Client.Utils;

namespace RemoteDesk.Client.Services;

/// <summary>
/// 单一出口的路由快照：把"哪个网卡 + 本地 IP + 大致时延 + 波斯文描述"打包，
/// 便于 UI 直接展示，也便于日志输出。
/// </summary>
public sealed record RouteInfo(
    RouteKind Kind,
    IPAddress LocalIp,
    string AdapterName,
    int RttMs,
    string Description);
