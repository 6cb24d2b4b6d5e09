/*
 * Builds the ordered gateway URL list, with the settings value first and then the remote config's
 * URLs, each trimmed of whitespace and trailing slashes. Remote entries that are blank, or already
 * present when compared without regard to case, are skipped. The resulting list may be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaptorLauncher.Models;

namespace RaptorLauncher.Services;

public sealed class CgiUrlResolver
{
    private readonly FileLogger? _log;

    public CgiUrlResolver(FileLogger? log = null)
    {
        _log = log;
    }

    public IReadOnlyList<string> Resolve(string? settingsCgiUrl, RemoteLauncherConfig? remote)
    {
        var list = new List<string>();

        if (!string.IsNullOrWhiteSpace(settingsCgiUrl))
        {
            var u = settingsCgiUrl.Trim().TrimEnd('/');
            if (u.Length > 0) list.Add(u);
        }

        if (remote != null)
        {
            foreach (var u in remote.ResolveCgiUrls())
            {
                if (string.IsNullOrWhiteSpace(u)) continue;
                var n = u.Trim().TrimEnd('/');
                // For example, a settings value of " gw/ " becomes gw, so a remote GW is then
                // dropped.
                if (n.Length > 0 && !list.Contains(n, StringComparer.OrdinalIgnoreCase))
                    list.Add(n);
            }
        }

        _log?.Info($"CgiUrlResolver 解析出 {list.Count} 个 CGI 网关地址");
        return list;
    }
}
