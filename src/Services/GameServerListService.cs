/*
 * Stores the CgiClient and the optional logger passed in at construction, and exposes no members
 * of its own.
 */
namespace RaptorLauncher.Services;

/// <summary>区服列表服务；区服目前由主页接口提供（AuthWebBridge.getServers），这里只持有 CGI 通道。</summary>
public sealed class GameServerListService
{
    private readonly CgiClient _cgi;
    private readonly FileLogger? _log;

    public GameServerListService(CgiClient cgi, FileLogger? log = null)
    {
        _cgi = cgi;
        _log = log;
    }
}
