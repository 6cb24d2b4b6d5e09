/*
 * Tests CgiClient's gateway rules with an in-memory HttpMessageHandler whose answer function
 * scripts each reply's status and body. A 498 gets one token refresh and one retry, while 499 and
 * 404 invalidate the session with no failover. A 5xx or a thrown HttpRequestException moves on to
 * the next gateway URL, and when every gateway fails the status is -1. The same handler feeds raw
 * bodies to AnnunciateNewsService to fix how it orders announcements, formats their dates and
 * reads JSON replies. Every request is logged with its host and AccessToken header for the
 * assertions to compare.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using RaptorLauncher.Core;
using RaptorLauncher.Services;

namespace RaptorLauncher.Tests;

/// <summary>CgiClient's status rules and AnnunciateNewsService's reply reading, over a scripted gateway.</summary>
public sealed class GatewayRuleTests
{
    /// <summary>Answers what the stand-in never sends: 498, 5xx, 404 and announcement bodies.</summary>
    private sealed class ScriptedGateway(Func<HttpRequestMessage, (int Status, byte[] Body)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is recorded before the answer function runs, so a request whose answer
        /// throws is still counted, as the unreachable-gateway test relies on.
        /// </summary>
        public List<(string Host, string? Token)> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The answer function may throw; the exception leaves SendAsync as a failed request,
            // which is how an unreachable host is simulated.
            Requests.Add((request.RequestUri!.Host, TokenOf(request)));
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new ByteArrayContent(body) });
        }
    }

    /// <summary>
    /// Gives null when the request carries no AccessToken header, as happens when the token
    /// provider returns null.
    /// </summary>
    private static string? TokenOf(HttpRequestMessage r) => r.Headers.TryGetValues("AccessToken", out var v) ? v.First() : null;

    [Fact]
    public async Task A_498_refreshes_once_and_retries_with_the_new_token()
    {
        var token = "old";
        var refreshes = 0;
        // Only the token "new" gets 200; any other token, including "old", gets 498.
        var gateway = new ScriptedGateway(r => (TokenOf(r) == "new" ? 200 : 498, []));
        var cgi = new CgiClient(new HttpClient(gateway), ["http://gw"], () => token, () => { });
        cgi.OnRefreshRequested = () => { refreshes++; token = "new"; return Task.FromResult(true); };

        Assert.Equal(200, (await cgi.PostAsync(1414, [])).status);
        // Trace of the first call: "old" gets 498, the refresh hook sets the token to "new", and
        // the retry gets 200. That makes exactly two requests.
        Assert.Equal(["old", "new"], gateway.Requests.Select(r => r.Token));

        token = "old";
        // This hook counts the refresh but leaves the token as "old", so the retry also gets 498.
        // The client then returns 498 instead of refreshing again, which brings refreshes to 2,
        // one per call.
        cgi.OnRefreshRequested = () => { refreshes++; return Task.FromResult(true); };
        Assert.Equal(498, (await cgi.PostAsync(1414, [])).status);
        Assert.Equal(2, refreshes);
    }

    [Theory]
    [InlineData(499)]
    [InlineData(404)]
    public async Task A_499_or_404_invalidates_the_session_without_trying_other_gateways(int status)
    {
        var invalidated = 0;
        var gateway = new ScriptedGateway(_ => (status, []));
        // Two gateways are listed so that the single recorded request proves "b" was never tried
        // after a 499 or 404.
        var cgi = new CgiClient(new HttpClient(gateway), ["http://a", "http://b"], () => "t", () => invalidated++);

        Assert.Equal(status, (await cgi.PostAsync(1407, [])).status);
        Assert.Equal(1, invalidated);
        Assert.Single(gateway.Requests);
    }

    [Fact]
    public async Task A_5xx_moves_to_the_next_gateway_and_all_failing_gives_minus_one()
    {
        var down = new HashSet<string> { "a" };
        var gateway = new ScriptedGateway(r => (down.Contains(r.RequestUri!.Host) ? 503 : 200, []));
        var cgi = new CgiClient(new HttpClient(gateway), ["http://a", "http://b"], () => null, () => { });

        Assert.Equal(200, (await cgi.PostAsync(1409, [])).status);
        Assert.Equal(200, (await cgi.PostAsync(1409, [])).status);
        // The second call goes straight to "b" without retrying "a", so the client keeps using the
        // gateway that last worked: a, b, b.
        Assert.Equal(["a", "b", "b"], gateway.Requests.Select(r => r.Host));

        down.Add("b");
        // With both hosts giving 503, the call reports -1 rather than the last 5xx status.
        Assert.Equal(-1, (await cgi.PostAsync(1409, [])).status);
    }

    [Fact]
    public async Task An_unreachable_gateway_is_passed_over_like_a_5xx()
    {
        var gateway = new ScriptedGateway(r => r.RequestUri!.Host == "a" ? throw new HttpRequestException("连接被拒绝") : (200, []));
        var cgi = new CgiClient(new HttpClient(gateway), ["http://a", "http://b"], () => null, () => { });

        Assert.Equal(200, (await cgi.PostAsync(1409, [])).status);
        Assert.Equal(200, (await cgi.PostAsync(1409, [])).status);
        Assert.Equal(["a", "b", "b"], gateway.Requests.Select(r => r.Host));
    }

    private static Task<IReadOnlyList<Models.NewsItem>?> FetchNews(byte[] body) =>
        new AnnunciateNewsService(new CgiClient(new HttpClient(new ScriptedGateway(_ => (200, body))), ["http://gw"], () => null, () => { }))
            .FetchNewsAsync();

    /// <summary>
    /// Wraps one announcement as field 1 holding a nested message with id, title and update time.
    /// </summary>
    private static byte[] Info(int id, string title, int updateTime) =>
        Proto.FieldBytes(1, Proto.Merge(Proto.FieldVarint(1, id), Proto.FieldString(2, title), Proto.FieldVarint(3, updateTime)));

    [Fact]
    public async Task Announcements_come_newest_first_then_by_id_with_beijing_dates()
    {
        // Update time is read as Unix seconds and sorted newest first, so 86400 ("二") leads. The
        // two entries at 100 are then ordered by higher id first, giving 9 before 5.
        var news = (await FetchNews(Proto.Merge(Info(5, "五", 100), Info(9, "九", 100), Info(2, "二", 86400))))!;

        Assert.Equal(["二", "九", "五"], news.Select(n => n.Title));
        // 86400 s is 1970-01-02 00:00 UTC, which is 08:00 in Beijing, so the date reads "01/02".
        // Time 1 gives "01/01", and 0 is treated as no date and formats as empty.
        Assert.Equal("01/02", news[0].Date);
        Assert.Equal("01/01", AnnunciateNewsService.FormatUpdateDate(1));
        Assert.Equal("", AnnunciateNewsService.FormatUpdateDate(0));
    }

    [Theory]
    [InlineData("""{"News":[{"title":"公告"}]}""", 1)]
    [InlineData("""[{"title":"公告"},{"id":"no title"}]""", 1)]
    [InlineData("""{"title":"公告","body":["a","b"]}""", 1)]
    [InlineData("""{"unknown":1}""", 0)]
    public async Task Json_replies_are_read_in_their_three_shapes(string json, int count)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // These JSON bytes decode as no protobuf fields, so the service has to fall back to
        // reading the reply as JSON.
        Assert.Empty(Proto.Parse(bytes));

        var news = await FetchNews(bytes);

        // One object with a News array, a bare array where an entry without a title is dropped,
        // and a lone object each yield one item. An unknown shape yields an empty list rather than
        // null.
        Assert.Equal(count, news!.Count);
        Assert.All(news, n => Assert.Equal("公告", n.Title));
    }
}
