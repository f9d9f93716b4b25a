/*
 * Runs a one-shot network diagnostic and returns a plain-text report. RunAsync logs environment
 * facts, then runs each check through the local ProbeAsync. ProbeAsync times the check, records
 * its result or a Classify label and counts failures, so one failed check does not stop the run.
 * Endpoint checks DNS, then TCP and TLS for each resolved address, then HTTP with and without the
 * proxy. It runs for an eligible profile URL and then for the control plane. A latch field blocks
 * overlapping runs, and a three-minute overall limit ends the run with a partial report.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace JalnoRia.Windows.Services;

public sealed class NetworkDiagnostics
{
    /// <summary>
    /// Set to 1 while a run is in progress and 0 otherwise; RunAsync swaps it atomically on entry
    /// and clears it in its finally block.
    /// </summary>
    private int _running;
    /// <summary>
    /// True only when the last run reached its end without cancellation or the overall timeout.
    /// </summary>
    public bool Completed { get; private set; }
    /// <summary>
    /// Maps a probe exception to a short label. For example, an HttpRequestException with status
    /// 404 gives "HTTP 404", and a cancellation reads "cancelled" only if the caller's token fired,
    /// otherwise "timeout".
    /// </summary>
    public static string Classify(Exception error, bool cancelled) => error is OperationCanceledException ? cancelled ? "cancelled" : "timeout" : error is HttpRequestException h ? h.StatusCode is { } s ? "HTTP " + (int)s : h.HttpRequestError switch { HttpRequestError.NameResolutionError => "DNS failure", HttpRequestError.ConnectionError => "TCP failure", HttpRequestError.SecureConnectionError => "TLS failure", _ => "HTTP transport failure" } : error is System.Security.Authentication.AuthenticationException ? "TLS failure" : error is SocketException se ? "socket " + se.SocketErrorCode : "probe unavailable";
    /// <summary>
    /// Keeps only the listed enable keys whose value is exactly 0 or 1 on a line of its own. For
    /// example, "  HTTPEnable : 1" becomes "HTTPEnable=1"; output with none of these keys gives an
    /// empty string.
    /// </summary>
    public static string ProxyFlags(string output) => string.Join(", ", Regex.Matches(output, @"(?m)^\s*(HTTPEnable|HTTPSEnable|SOCKSEnable|ProxyAutoConfigEnable|ProxyAutoDiscoveryEnable)\s*:\s*([01])\s*$").Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value));
    public async Task<string> RunAsync(string profileUrl, Func<string, CancellationToken, Task<string>> download, Uri controlPlane, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Atomic latch avoids two concurrent runs resetting Completed or racing Finally.
        if (Interlocked.Exchange(ref _running, 1) != 0) throw new InvalidOperationException("Diagnostics already running.");
        Completed = false; var report = new StringBuilder(); using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        void Log(string text) { report.AppendLine(text); progress?.Report(text); }
        try
        {
            overall.CancelAfter(TimeSpan.FromMinutes(3));
            var token = overall.Token; var failures = 0;
            // The overall token is checked before the try block. Once the overall limit has
            // passed, the exception escapes to the outer catch instead of being counted as one
            // more failure.
            async Task ProbeAsync(string label, Func<CancellationToken,Task<string>> action, int seconds = 8)
            {
                token.ThrowIfCancellationRequested(); progress?.Report("Checking: " + label + " …"); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
                var watch = Stopwatch.StartNew();
                try { Log($"{label}: {await action(timeout.Token)} ({watch.ElapsedMilliseconds} ms)"); }
                catch (Exception ex) { failures++; Log($"{label}: {NetworkDiagnostics.Classify(ex, cancellationToken.IsCancellationRequested)} ({watch.ElapsedMilliseconds} ms)"); }
            }
            // Both output streams are read while the command runs, so a full pipe cannot stall the
            // child. A nonzero exit throws and shows up as "probe unavailable", and a process tree
            // that is still running is killed on the way out.
            async Task<string> CommandAsync(string file, string arguments, CancellationToken ct)
            {
                var psi=new ProcessStartInfo(file,arguments){RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true}; using var p=new Process{StartInfo=psi}; p.Start();
                try{ var o=p.StandardOutput.ReadToEndAsync(ct); var e=p.StandardError.ReadToEndAsync(ct); await p.WaitForExitAsync(ct); await e; if(p.ExitCode!=0) throw new InvalidOperationException(); return await o; }
                finally { if(!p.HasExited) p.Kill(true); }
            }
            async Task Endpoint(string label, Uri endpoint)
            {
                Uri? origin = null; IPAddress[] addresses = Array.Empty<IPAddress>();
                // The DNS probe fills addresses through the closure. If it fails, the array stays
                // empty, so the TCP and TLS loops are skipped but the HTTP probes still run.
                await ProbeAsync(label + " / DNS", async ct => { addresses = await Dns.GetHostAddressesAsync(endpoint.DnsSafeHost, ct); return $"IPv4={addresses.Count(a=>a.AddressFamily==AddressFamily.InterNetwork)}; IPv6={addresses.Count(a=>a.AddressFamily==AddressFamily.InterNetworkV6)}; addresses={string.Join(", ",addresses.Take(16).Select(a=>a.ToString()))}; port={endpoint.Port}"; });
                origin = new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port) { Path = "/" }.Uri;
                // Drops duplicate addresses and tries at most four.
                foreach(var address in addresses.Distinct().Take(4))
                {
                    var family = $"{(address.AddressFamily==AddressFamily.InterNetwork?"IPv4":"IPv6")} {address}";
                    await ProbeAsync(label + " / " + family + " TCP", async ct => { using var tcp=new TcpClient(address.AddressFamily); await tcp.ConnectAsync(address,endpoint.Port,ct); return "connected"; });
                    // Connects to the resolved IP but sends the host name for SNI and certificate
                    // checks. This tests TLS on that one address without resolving the name again.
                    if(origin.Scheme=="https") await ProbeAsync(label + " / " + family + " TLS (resolved IP, original SNI)", async ct => { using var tcp=new TcpClient(address.AddressFamily); await tcp.ConnectAsync(address,endpoint.Port,ct); using var tls=new SslStream(tcp.GetStream()); await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=endpoint.DnsSafeHost},ct); return $"verified; {tls.SslProtocol}"; });
                }
                // Runs HTTP 1.1 direct, 2.0 direct and 1.1 through the proxy. The exact version
                // policy makes HTTP/2 fail instead of downgrading, and redirects report their 3xx
                // status. The infinite client timeout leaves the 20-second probe limit in charge.
                foreach(var (useProxy,version) in new[]{(false,HttpVersion.Version11),(false,HttpVersion.Version20),(true,HttpVersion.Version11)}) await ProbeAsync($"{label} / .NET HTTP {version} / UseProxy={useProxy}", async ct => { using var handler=new HttpClientHandler{UseProxy=useProxy,AllowAutoRedirect=false}; using var client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan}; using var request=new HttpRequestMessage(HttpMethod.Get,origin!){Version=version,VersionPolicy=HttpVersionPolicy.RequestVersionExact}; using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct); return $"HTTP {(int)response.StatusCode}; version={response.Version}"; },20);
            }
            Log("JalnoRia corp / macOS_corp — Network diagnostics / schema 1"); Log($"UTC: {DateTimeOffset.UtcNow:O}");
            Log($"App: {typeof(NetworkDiagnostics).Assembly.GetName().Version}; OS: {Environment.OSVersion.Version}; architecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}; .NET: {Environment.Version}");
            Log("Profile: selected at start; identity, URL, headers and body excluded. TLS verification enabled.");
            Log("Stage probes use separate connections; they do not prove which stage a later request used.");
            // Logs only whether each variable is set, never its value.
            foreach(var name in new[]{"HTTP_PROXY","HTTPS_PROXY","ALL_PROXY","NO_PROXY","http_proxy","https_proxy","all_proxy","no_proxy"}) Log("Environment "+name+": "+(Environment.GetEnvironmentVariable(name)==null?"absent":"present (value excluded)"));
            await ProbeAsync("System proxy flags", async ct => { var result=ProxyFlags(await CommandAsync("/usr/sbin/scutil","--proxy",ct)); return result.Length==0?"no recognized flags":result; });
            await ProbeAsync("Network interfaces", ct => { var all=NetworkInterface.GetAllNetworkInterfaces(); return Task.FromResult($"up={all.Count(i=>i.OperationalStatus==OperationalStatus.Up)}; tunnel={all.Count(i=>i.NetworkInterfaceType==NetworkInterfaceType.Tunnel||i.Name.StartsWith("utun",StringComparison.Ordinal))}; names/addresses excluded"); });
            await ProbeAsync("Known filter process indicators", async ct => { var processes=await CommandAsync("/bin/ps","-A -o comm=",ct); var patterns=new[]{"lulu","littlesnitch","little snitch","clash","v2ray","surge","adguard","proxifier"};
                var running=patterns.Where(p=>processes.Contains(p,StringComparison.OrdinalIgnoreCase)).ToArray(); return running.Length==0?"none detected (not proof of absence)":string.Join(", ",running); });
            // Profile checks need an absolute https URL with no user info; any other URL is logged
            // as skipped.
            if(Uri.TryCreate(profileUrl,UriKind.Absolute,out var profile) && profile.Scheme=="https" && profile.UserInfo.Length==0)
            {
                // The probe limit is one second above the 20 s in the label, so a download that
                // gives up at 20 s does so before the probe's own limit.
                await ProbeAsync("Selected profile / real RemoteConfigClient / system proxy or direct / 20s",
                    async ct => { await download(profileUrl, ct); return "HTTP success; body received and discarded"; }, seconds: 21);
                await Endpoint("Profile origin",profile);
            }
            else { Log("Selected profile: skipped (no eligible HTTPS profile selected)"); }
            await Endpoint("Control Plane origin (unauthenticated reachability)",controlPlane);
            Log("Control Plane check does not test enrollment, signed sync or authorization.");
            // Checking the token before setting Completed keeps a run whose limit expired during
            // the last probe from counting as completed.
            token.ThrowIfCancellationRequested(); Completed=true; Log($"Completed: {failures} failed/unavailable probes. HTTP statuses including 401/403/404 prove an HTTP response, not profile validity.");
        }
        catch (OperationCanceledException) { Log(cancellationToken.IsCancellationRequested?"Cancelled by user; partial report retained.":"Overall timeout (180s); partial report retained."); }
        finally { Volatile.Write(ref _running,0); }
        // The report is returned after a cancellation or the overall timeout too, with every line
        // logged so far.
        return report.ToString();
    }
}
