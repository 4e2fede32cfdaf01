/*
 * Starts the agent for one test, waits until /health answers, and sends it blocking HTTP requests.
 * The constructor writes the config, Start launches Mono and polls, and Stop kills the process;
 * Restart and Dispose both use Stop. Output gathers both output streams under a lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Xunit;

namespace TalsaNia.Tests;

/// <summary>
/// Runs the built Agent.exe under Mono as Program starts it, with its own temporary home (so
/// config.txt and the agent's temporary files lie under it) and stubs/ first on PATH; "~" in the
/// config lines stands for that home.
/// </summary>
sealed class RunningAgent : IDisposable {
  /// <summary>
  /// Origin sent by default, one the agent accepts.
  /// </summary>
  const string Allowed = "http://localhost:3000";
  static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
  static readonly HttpClient Client = new();
  /// <summary>
  /// A fresh home per instance, so tests share no config or files.
  /// </summary>
  public readonly string Home = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
  readonly StringBuilder output = new();
  Process process = null!;

  public RunningAgent(string config = "", string configFolder = "Agent") {
    // configFolder lets a test put config.txt outside the Agent folder, as the legacy test does.
    // An empty config writes no file.
    Directory.CreateDirectory(InHome("EVVALOR", configFolder));
    if (config != "") File.WriteAllText(InHome("EVVALOR", configFolder, "config.txt"), config.Replace("~", Home));
    Start();
  }

  /// <summary>What the agent and the programs it started have printed so far.</summary>
  public string Output { get { lock (output) return output.ToString(); } }

  /// <summary>
  /// Always the Agent folder, whatever configFolder was.
  /// </summary>
  public string ConfigPath => InHome("EVVALOR", "Agent", "config.txt");

  public string InHome(params string[] parts) => Path.Combine(Home, Path.Combine(parts));

  void Start() {
    var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    start.EnvironmentVariables["HOME"] = Home;
    start.EnvironmentVariables["XDG_DATA_HOME"] = Home;
    start.EnvironmentVariables["TMPDIR"] = Home;
    start.EnvironmentVariables["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
    process = Process.Start(start)!;
    // Output events arrive on other threads, hence the lock.
    DataReceivedEventHandler print = (_, e) => { lock (output) output.AppendLine(e.Data); };
    process.OutputDataReceived += print;
    process.ErrorDataReceived += print;
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
    // Up to 150 tries 200 ms apart, about 30 seconds in all, stopping early if the process has
    // exited.
    for (var tries = 0; tries < 150 && !process.HasExited; tries++) {
      // A connection refused before the agent listens surfaces as HttpRequestException.
      try { if (Send("GET", "/health").Status == 200) return; } catch (HttpRequestException) { }
      Thread.Sleep(200);
    }
    Stop();
    throw new InvalidOperationException("The agent did not answer on 127.0.0.1:17877:\n" + Output);
  }

  void Stop() {
    // Waiting for exit means Restart starts the new process only once the old one is gone.
    if (!process.HasExited) process.Kill();
    process.WaitForExit();
  }

  public void Restart() {
    Stop();
    Start();
  }

  /// <summary>
  /// A null origin sends no Origin header. Every POST carries a body, empty when none is given.
  /// </summary>
  public (int Status, string Body, HttpResponseHeaders Headers) Send(string method, string pathAndQuery, byte[]? body = null, string? origin = Allowed, string? privateNetwork = null) {
    var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:17877" + pathAndQuery);
    // Each request opens a new connection, so none is reused across a restart.
    request.Headers.ConnectionClose = true;
    if (origin != null) request.Headers.Add("Origin", origin);
    if (privateNetwork != null) request.Headers.Add("Access-Control-Request-Private-Network", privateNetwork);
    if (method == "POST") request.Content = new ByteArrayContent(body ?? new byte[0]);
    using var response = Client.SendAsync(request).GetAwaiter().GetResult();
    return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), response.Headers);
  }

  /// <summary>
  /// Makes a grey test video with Debian's ffmpeg that grows 5 levels brighter each second; the
  /// extension picks the format.
  /// </summary>
  public static void MakeVideo(string path, int seconds) {
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -y -f lavfi -i color=black:size=160x120:rate=8:duration={seconds} -vf geq=lum=T*5:cb=128:cr=128 \"{path}\"") { UseShellExecute = false })!;
    ffmpeg.WaitForExit();
    Assert.Equal(0, ffmpeg.ExitCode);
  }

  public void Dispose() {
    Stop();
    // Errors while deleting the home are ignored.
    try { Directory.Delete(Home, true); } catch { }
  }
}
