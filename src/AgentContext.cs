using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace TalsaNia;

sealed class AgentContext : ApplicationContext {
  const string AppName = "EVVALOR Agent";
  const string Version = "1.3.0";
  /// <summary>
  /// Hard ceiling for a saved MP4, 5,242,880 bytes; ConvertToMp4 accepts an encode only at or below
  /// this size.
  /// </summary>
  const long MaxVideoBytes = 5 * 1024 * 1024;
  /// <summary>
  /// Size the bitrate is planned for, 4,505,600 bytes, set below MaxVideoBytes so some encoder
  /// overshoot still fits under the ceiling.
  /// </summary>
  const long TargetVideoBytes = 4400 * 1024;

  readonly string appDir;
  readonly string configPath;
  readonly NotifyIcon tray;
  /// <summary>
  /// Invisible, off-screen, topmost form. It owns the folder dialogs so they appear in front, and
  /// it is the UI-thread target for BeginInvoke calls made from request threads.
  /// </summary>
  readonly Form dialogOwner;
  readonly HttpListener listener;
  AgentConfig config;
  /// <summary>
  /// Cancelled in ExitThreadCore so ListenLoop can tell a deliberate shutdown apart from a
  /// transient accept error.
  /// </summary>
  readonly CancellationTokenSource stopping = new();
  // Upload targets still being transcoded; UniquePath skips them so concurrent uploads of one name
  // get different files.
  readonly HashSet<string> savingTargets = new(StringComparer.OrdinalIgnoreCase);

  public AgentContext() {
    var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVVALOR");
    appDir = Path.Combine(root, "Agent");
    configPath = Path.Combine(appDir, "config.txt");
    Directory.CreateDirectory(appDir);
    var legacyConfig = Path.Combine(root, "PackingVideoAgent", "config.txt");
    // One-time migration: the legacy config is copied only when the new file is missing, so an
    // existing new config is never overwritten.
    if (!File.Exists(configPath) && File.Exists(legacyConfig)) File.Copy(legacyConfig, configPath);
    config = LoadConfig();
    var icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application;
    tray = new NotifyIcon { Icon = icon, Text = AppName, Visible = true };
    tray.ContextMenuStrip = BuildMenu();
    tray.DoubleClick += (_, _) => OpenVideoFolder("");

    dialogOwner = new Form {
      ShowInTaskbar = false,
      FormBorderStyle = FormBorderStyle.FixedToolWindow,
      StartPosition = FormStartPosition.Manual,
      Location = new System.Drawing.Point(-32000, -32000),
      Size = new System.Drawing.Size(1, 1),
      Opacity = 0,
      TopMost = true,
      Text = AppName
    };
    // Showing the form creates its window handle, which dialogOwner.BeginInvoke in Handle needs
    // before it can marshal work to the UI thread.
    dialogOwner.Show();

    RegisterStartup();
    listener = new HttpListener();
    listener.Prefixes.Add("http://127.0.0.1:17877/");
    listener.Start();
    // Runs the accept loop off the UI thread; the constructor returns and the message loop keeps
    // serving the tray and dialogs.
    Task.Run(() => ListenLoop());
  }

  ContextMenuStrip BuildMenu() {
    var menu = new ContextMenuStrip();
    menu.Items.Add(new ToolStripMenuItem("运行状态：已连接") { Enabled = false });
    var goodsMenu = new ToolStripMenuItem("收发货模块");
    goodsMenu.DropDownItems.Add("设置视频保存文件夹", null, (_, _) => SelectFolder());
    goodsMenu.DropDownItems.Add("打开视频保存文件夹", null, (_, _) => OpenVideoFolder(""));
    menu.Items.Add(goodsMenu);
    var warehouseMenu = new ToolStripMenuItem("三方海外仓视频");
    warehouseMenu.DropDownItems.Add("设置异常退货视频文件夹", null, (_, _) => SelectWarehouseFolder("return"));
    warehouseMenu.DropDownItems.Add("设置打包视频文件夹", null, (_, _) => SelectWarehouseFolder("packing"));
    warehouseMenu.DropDownItems.Add("设置待申诉文件夹", null, (_, _) => SelectWarehouseFolder("appeal"));
    warehouseMenu.DropDownItems.Add(new ToolStripSeparator());
    warehouseMenu.DropDownItems.Add("打开异常退货视频文件夹", null, (_, _) => OpenWarehouseFolder("return"));
    warehouseMenu.DropDownItems.Add("打开打包视频文件夹", null, (_, _) => OpenWarehouseFolder("packing"));
    warehouseMenu.DropDownItems.Add("打开待申诉文件夹", null, (_, _) => OpenWarehouseFolder("appeal"));
    menu.Items.Add(warehouseMenu);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("退出", null, (_, _) => ExitThread());
    return menu;
  }

  /// <summary>
  /// Reads lines of the form key=value, splitting at the first '=' so values may themselves contain
  /// '='. Unknown keys are ignored. A key that appears twice keeps its last value.
  /// </summary>
  AgentConfig LoadConfig() {
    var settings = new AgentConfig();
    if (File.Exists(configPath)) {
      foreach (var line in File.ReadAllLines(configPath, Encoding.UTF8)) {
        var index = line.IndexOf('=');
        // Skips lines with no '=' (index -1) and lines starting with '=' (index 0), since both
        // have no key.
        if (index < 1) continue;
        var key = line.Substring(0, index);
        var value = line.Substring(index + 1);
        if (key == "deviceId") settings.DeviceId = value;
        if (key == "videoFolder") settings.VideoFolder = value;
        if (key == "warehouseReturnFolder") settings.WarehouseReturnFolder = value;
        if (key == "warehousePackingFolder") settings.WarehousePackingFolder = value;
        if (key == "warehouseAppealFolder") settings.WarehouseAppealFolder = value;
      }
    }
    // Creates a persistent id such as "packing-" followed by 32 hex digits the first time, then
    // writes the config back so the id survives restarts. The rewrite also drops unknown keys.
    if (string.IsNullOrWhiteSpace(settings.DeviceId)) settings.DeviceId = "packing-" + Guid.NewGuid().ToString("N");
    SaveConfig(settings);
    return settings;
  }

  void SaveConfig(AgentConfig settings) {
    // Rewrites all five keys every time; the file is fully replaced rather than merged.
    File.WriteAllLines(configPath, new[] {
      $"deviceId={settings.DeviceId}",
      $"videoFolder={settings.VideoFolder}",
      $"warehouseReturnFolder={settings.WarehouseReturnFolder}",
      $"warehousePackingFolder={settings.WarehousePackingFolder}",
      $"warehouseAppealFolder={settings.WarehouseAppealFolder}"
    }, Encoding.UTF8);
  }

  /// <summary>
  /// Must run on the UI thread. It returns false on cancel, and the HTTP endpoint maps that to 409.
  /// Success creates the folder, saves the config and rebuilds the tray menu.
  /// </summary>
  bool SelectFolder() {
    using var dialog = new FolderBrowserDialog {
      Description = "选择 OPC ORB 打包视频保存文件夹",
      ShowNewFolderButton = true
    };
    if (!string.IsNullOrWhiteSpace(config.VideoFolder) && Directory.Exists(config.VideoFolder)) {
      dialog.SelectedPath = config.VideoFolder;
    }
    dialogOwner.TopMost = true;
    dialogOwner.Activate();
    if (dialog.ShowDialog(dialogOwner) != DialogResult.OK) return false;
    config.VideoFolder = dialog.SelectedPath;
    Directory.CreateDirectory(config.VideoFolder);
    SaveConfig(config);
    // The using captures the old menu before the assignment, so the old ContextMenuStrip is
    // disposed once the new one is in place.
    using (tray.ContextMenuStrip) tray.ContextMenuStrip = BuildMenu();
    tray.ShowBalloonTip(2500, AppName, "视频文件夹已设置。", ToolTipIcon.Info);
    return true;
  }

  void RegisterStartup() {
    // Opens the per-user Run key writable. The old value name is removed so only the current entry
    // remains, and the path is quoted so an executable path with spaces starts correctly.
    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
    if (key is null) return;
    key.DeleteValue("EVVALORPackingVideoAgent", false);
    key.SetValue("EVVALORAgent", "\"" + Application.ExecutablePath + "\"");
  }

  static bool AllowedOrigin(string? origin) {
    if (string.IsNullOrWhiteSpace(origin)) return false;
    return origin.Equals("https://evvalor.example", StringComparison.OrdinalIgnoreCase)
      || origin.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)
      || origin.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Sets headers on every response, including 403s. Access-Control-Allow-Origin echoes the
  /// caller's origin only when it is allowed, so Vary: Origin keeps caches from reusing a response
  /// across origins.
  /// </summary>
  void Cors(HttpListenerContext context) {
    var origin = context.Request.Headers["Origin"] ?? "";
    if (AllowedOrigin(origin)) context.Response.Headers["Access-Control-Allow-Origin"] = origin;
    context.Response.Headers["Vary"] = "Origin";
    context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
    context.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
    // Chrome sends this preflight header when an HTTPS page reads the 127.0.0.1 Agent.
    if (string.Equals(context.Request.Headers["Access-Control-Request-Private-Network"], "true", StringComparison.OrdinalIgnoreCase)) {
      context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    }
    context.Response.Headers["Cache-Control"] = "no-store";
  }

  /// <summary>
  /// GetContextAsync throws once the listener is stopped. With stopping cancelled, that ends the
  /// loop; any other failure waits 500 ms and retries.
  /// </summary>
  async Task ListenLoop() {
    while (!stopping.IsCancellationRequested) {
      try {
        var context = await listener.GetContextAsync();
        // Fire-and-forget, so one slow request (an ffmpeg encode, a blocking dialog) does not stop
        // others from being accepted.
        _ = Task.Run(() => Handle(context));
      } catch {
        if (stopping.IsCancellationRequested) break;
        Thread.Sleep(500);
      }
    }
  }

  /// <summary>
  /// Every branch must finish the response exactly once, through Json or Close. An exception from
  /// any branch becomes a 500 whose body carries the exception message.
  /// </summary>
  void Handle(HttpListenerContext context) {
    try {
      Cors(context);
      // Preflight and real requests are checked alike, so an OPTIONS from a disallowed origin also
      // gets 403 rather than 204.
      if (!AllowedOrigin(context.Request.Headers["Origin"] ?? "")) {
        Json(context, 403, "{\"error\":\"Origin not allowed\"}");
        return;
      }
      if (context.Request.HttpMethod == "OPTIONS") {
        context.Response.StatusCode = 204;
        context.Response.Close();
      } else if (context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath == "/health") {
        // TrimEnd drops a trailing separator so GetFileName returns the last folder name; for
        // example "D:\Videos\" gives "Videos". An empty folder setting gives "".
        var folderName = Path.GetFileName(config.VideoFolder.TrimEnd(Path.DirectorySeparatorChar));
        Json(context, 200, "{\"ok\":true,\"agentName\":\"" + AppName + "\",\"version\":\"" + Version + "\",\"capabilities\":[\"packing-video\",\"warehouse-video\"],\"deviceId\":\"" + Escape(config.DeviceId) + "\",\"deviceName\":\"" + Escape(Environment.MachineName) + "\",\"folderConfigured\":" + (!string.IsNullOrWhiteSpace(config.VideoFolder)).ToString().ToLowerInvariant() + ",\"folderName\":\"" + Escape(folderName) + "\",\"folderPath\":\"" + Escape(config.VideoFolder) + "\",\"warehouseFolders\":{\"return\":\"" + Escape(config.WarehouseReturnFolder) + "\",\"packing\":\"" + Escape(config.WarehousePackingFolder) + "\",\"appeal\":\"" + Escape(config.WarehouseAppealFolder) + "\"}}");
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/settings/select-folder") {
        var selected = false;
        var kind = context.Request.QueryString["kind"] ?? "";
        // The request thread blocks here until the dialog on the UI thread closes. Setting the
        // event in finally releases the wait even if the dialog code throws.
        using var done = new ManualResetEvent(false);
        dialogOwner.BeginInvoke(new Action(() => {
          // An empty kind picks the main video folder; anything else goes to
          // SelectWarehouseFolder, which returns false for unknown kinds and so yields 409.
          try { selected = string.IsNullOrWhiteSpace(kind) ? SelectFolder() : SelectWarehouseFolder(kind); }
          finally { done.Set(); }
        }));
        done.WaitOne();
        Json(context, selected ? 200 : 409, selected ? "{\"ok\":true}" : "{\"error\":\"Folder selection cancelled\"}");
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/folder/open") {
        var kind = context.Request.QueryString["kind"] ?? "";
        // OpenVideoFolder only shows a tray balloon when no folder is set, so this branch still
        // answers 200. OpenWarehouseFolder throws instead, and that surfaces as a 500.
        if (string.IsNullOrWhiteSpace(kind)) OpenVideoFolder(context.Request.QueryString["fileName"] ?? "");
        else OpenWarehouseFolder(kind);
        Json(context, 200, "{\"ok\":true}");
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/warehouse/scan") {
        ScanWarehouseVideos(context);
      } else if (context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath == "/warehouse/inventory") {
        ReadAppealInventory(context);
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/warehouse/frames") {
        ExtractWarehouseFrames(context);
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/warehouse/commit") {
        CommitWarehouseVideo(context);
      } else if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/videos") {
        SaveVideo(context);
      } else {
        Json(context, 404, "{\"error\":\"Not found\"}");
      }
    } catch (Exception ex) {
      try { Json(context, 500, "{\"error\":\"" + Escape(ex.Message) + "\"}"); } catch { }
    }
  }

  /// <summary>
  /// Any kind other than return, packing or appeal maps to "", which callers treat as a folder that
  /// is not configured.
  /// </summary>
  string WarehouseFolder(string kind) => kind switch {
    "return" => config.WarehouseReturnFolder,
    "packing" => config.WarehousePackingFolder,
    "appeal" => config.WarehouseAppealFolder,
    _ => ""
  };

  bool SelectWarehouseFolder(string kind) {
    if (kind is not ("return" or "packing" or "appeal")) return false;
    using var dialog = new FolderBrowserDialog();
    dialog.Description = kind == "return" ? "选择异常退货视频文件夹" : kind == "packing" ? "选择打包视频文件夹" : "选择待申诉文件夹";
    dialog.ShowNewFolderButton = true;
    var current = WarehouseFolder(kind);
    if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.SelectedPath = current;
    dialogOwner.TopMost = true;
    dialogOwner.Activate();
    if (dialog.ShowDialog(dialogOwner) != DialogResult.OK) return false;
    if (kind == "return") config.WarehouseReturnFolder = dialog.SelectedPath;
    if (kind == "packing") config.WarehousePackingFolder = dialog.SelectedPath;
    if (kind == "appeal") config.WarehouseAppealFolder = dialog.SelectedPath;
    Directory.CreateDirectory(dialog.SelectedPath);
    SaveConfig(config);
    using (tray.ContextMenuStrip) tray.ContextMenuStrip = BuildMenu();
    tray.ShowBalloonTip(2000, AppName, "文件夹已设置。", ToolTipIcon.Info);
    return true;
  }

  void OpenWarehouseFolder(string kind) {
    var folder = WarehouseFolder(kind);
    // The exception message reaches the web caller through Handle's catch as a 500 error body.
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new InvalidOperationException("请先设置该文件夹。");
    Process.Start("explorer.exe", "\"" + folder + "\"");
  }

  static bool IsVideo(string fileName) {
    var ext = Path.GetExtension(fileName).ToLowerInvariant();
    return ext is ".mp4" or ".mov" or ".mkv" or ".webm" or ".avi";
  }

  /// <summary>
  /// Lists only the top level of the folder, keeping files whose extension passes IsVideo, and
  /// returns for example {"files":[{"name":"a.mp4","size":1234}]} with size in bytes.
  /// </summary>
  void ScanWarehouseVideos(HttpListenerContext context) {
    var folder = WarehouseFolder(context.Request.QueryString["kind"] ?? "");
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { Json(context, 409, "{\"error\":\"请先设置对应文件夹。\"}"); return; }
    var values = new StringBuilder("{\"files\":[");
    var first = true;
    foreach (var file in new DirectoryInfo(folder).GetFiles()) {
      if (!IsVideo(file.Name)) continue;
      if (!first) values.Append(',');
      first = false;
      values.Append("{\"name\":\"").Append(Escape(file.Name)).Append("\",\"size\":").Append(file.Length).Append('}');
    }
    values.Append("]}");
    Json(context, 200, values.ToString());
  }

  /// <summary>
  /// Prefers an ffmpeg.exe beside the executable, then a fixed tool path, and otherwise passes the
  /// bare name for Windows to find when the process starts.
  /// </summary>
  static string LocateFfmpeg() {
    var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
    if (File.Exists(bundled)) return bundled;
    var projectTool = @"E:\视频预览网站\tools\ffmpeg.exe";
    return File.Exists(projectTool) ? projectTool : "ffmpeg.exe";
  }

  /// <summary>
  /// ffmpeg with only -i writes no output, but prints stream info to stderr, so the exit code is
  /// not checked. For example "Duration: 00:01:23.45" parses to 0*3600 + 1*60 + 23.45 = 83.45
  /// seconds. If the line is missing or unparsable, 30 seconds is assumed.
  /// </summary>
  static double ReadVideoDuration(string source) {
    var start = new ProcessStartInfo { FileName = LocateFfmpeg(), Arguments = "-hide_banner -i \"" + source + "\"", UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
    using var process = Process.Start(start)!;
    // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a full pipe.
    var error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    var match = Regex.Match(error, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
    if (!match.Success) return 30;
    if (!double.TryParse(match.Groups[3].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) return 30;
    return int.Parse(match.Groups[1].Value) * 3600 + int.Parse(match.Groups[2].Value) * 60 + seconds;
  }

  /// <summary>
  /// Keeps only the first video stream and drops audio, so the whole byte budget goes to video. The
  /// frame rate becomes 24 fps, width is limited to 1280, and padding gives even dimensions as
  /// yuv420p requires. faststart puts the index at the front of the file.
  /// </summary>
  static void EncodeMp4(string source, string target, int bitrateKbps) {
    // The peak rate is 15% above the target and the buffer is twice the peak, with a 256 k floor;
    // for example 423 k gives maxrate 486 k and bufsize 972 k.
    var maxrate = Math.Max(bitrateKbps, (int)Math.Round(bitrateKbps * 1.15));
    var bufsize = Math.Max(maxrate * 2, 256);
    var start = new ProcessStartInfo {
      FileName = LocateFfmpeg(),
      Arguments = "-y -hide_banner -loglevel error -i \"" + source + "\" -map 0:v:0 -an -vf \"fps=24,scale=1280:-2:force_original_aspect_ratio=decrease,pad=ceil(iw/2)*2:ceil(ih/2)*2\" -c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v " + bitrateKbps + "k -maxrate " + maxrate + "k -bufsize " + bufsize + "k -movflags +faststart \"" + target + "\"",
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
    };
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    if (process.ExitCode != 0) throw new InvalidOperationException("MP4 转码失败：" + error);
  }

  /// <summary>
  /// Picks a bitrate from the duration, then tries up to three encodes into a side file, moving it
  /// to finalPath only when it fits MaxVideoBytes. The finally block removes any leftover side file
  /// whether the call succeeds or fails.
  /// </summary>
  static long ConvertToMp4(string source, string finalPath) {
    var duration = Math.Max(1, ReadVideoDuration(source));
    // Spreads TargetVideoBytes over the duration in kbit/s. For 60 s: 4,505,600*8/60/1000 = 600.7,
    // so 600 k. For 10 s the value is 3604, which is then clamped to 1800 k.
    var bitrate = (int)Math.Floor(TargetVideoBytes * 8.0 / duration / 1000);
    bitrate = Math.Max(96, Math.Min(1800, bitrate));
    var encoding = finalPath + ".encoding.mp4";
    try {
      for (var pass = 0; pass < 3; pass++) {
        if (File.Exists(encoding)) File.Delete(encoding);
        EncodeMp4(source, encoding, bitrate);
        var size = new FileInfo(encoding).Length;
        if (size <= MaxVideoBytes) { File.Move(encoding, finalPath); return size; }
        // Scales the bitrate by target/actual size, with a further 0.9 margin and a floor of 64 k.
        // For example 600 k producing 6,000,000 bytes gives floor(600*0.7509*0.9) = 405 k on the
        // next pass.
        bitrate = Math.Max(64, (int)Math.Floor(bitrate * (TargetVideoBytes / (double)size) * 0.9));
      }
      throw new InvalidOperationException("MP4 视频压缩后仍超过 5MB，请缩短录制时长后重试。");
    } finally { if (File.Exists(encoding)) File.Delete(encoding); }
  }

  /// <summary>
  /// Reports each order subfolder of the appeal folder with the names of its direct files. Only
  /// names made of letters, digits, '_' and '-' are listed, the same characters
  /// CommitWarehouseVideo keeps for order folders.
  /// </summary>
  void ReadAppealInventory(HttpListenerContext context) {
    var folder = config.WarehouseAppealFolder;
    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { Json(context, 409, "{\"error\":\"请先设置待申诉文件夹。\"}"); return; }
    var items = new StringBuilder("{\"items\":[");
    var first = true;
    foreach (var folderInfo in new DirectoryInfo(folder).GetDirectories()) {
      if (!Regex.IsMatch(folderInfo.Name, "^[A-Za-z0-9_-]+$")) continue;
      if (!first) items.Append(',');
      first = false;
      items.Append("{\"orderNumber\":\"").Append(Escape(folderInfo.Name)).Append("\",\"files\":[");
      var fileFirst = true;
      foreach (var file in folderInfo.GetFiles()) {
        if (!fileFirst) items.Append(',');
        fileFirst = false;
        items.Append("\"").Append(Escape(file.Name)).Append("\"");
      }
      items.Append("]}");
    }
    items.Append("]}");
    Json(context, 200, items.ToString());
  }

  void ExtractWarehouseFrames(HttpListenerContext context) {
    var folder = WarehouseFolder(context.Request.QueryString["kind"] ?? "");
    // GetFileName strips any directory part, so the requested name can only refer to a file
    // directly inside the configured folder.
    var name = Path.GetFileName(context.Request.QueryString["fileName"] ?? "");
    var source = Path.Combine(folder, name);
    if (string.IsNullOrWhiteSpace(folder) || !File.Exists(source) || !IsVideo(source)) { Json(context, 404, "{\"error\":\"视频文件不存在。\"}"); return; }
    // A fresh GUID folder per request keeps concurrent extractions from mixing frames; the finally
    // block deletes it after the response is sent or on failure.
    var temp = Path.Combine(Path.GetTempPath(), "EVVALOR", "warehouse-frames", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    try {
    // Samples one frame every 4 seconds, at most 10 frames (so the first 40 seconds), scaled to
    // 1280 wide with JPEG quality level 3, named frame-001.jpg, frame-002.jpg and so on.
    var output = Path.Combine(temp, "frame-%03d.jpg");
    var start = new ProcessStartInfo {
      FileName = LocateFfmpeg(),
      Arguments = "-hide_banner -loglevel error -i \"" + source + "\" -vf \"fps=1/4,scale=1280:-1\" -frames:v 10 -q:v 3 \"" + output + "\"",
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
    };
    using (var process = Process.Start(start)!) {
      var error = process.StandardError.ReadToEnd();
      process.WaitForExit();
      if (process.ExitCode != 0) throw new InvalidOperationException("FFmpeg 抽帧失败：" + error);
    }
    var frames = Directory.GetFiles(temp, "*.jpg");
    // Not every file system lists files by name; frame-%03d names sort in time order.
    Array.Sort(frames, StringComparer.Ordinal);
    var json = new StringBuilder("{\"frames\":[");
    for (var index = 0; index < frames.Length; index++) {
      if (index > 0) json.Append(',');
      // Each frame is returned inline as a base64 data URI, so the page needs no second request to
      // show it.
      json.Append("\"data:image/jpeg;base64,").Append(Convert.ToBase64String(File.ReadAllBytes(frames[index]))).Append("\"");
    }
    json.Append("]}");
    Json(context, 200, json.ToString());
    } finally { try { Directory.Delete(temp, true); } catch { } }
  }

  /// <summary>
  /// Moves a source video into appealRoot/order under the name order+tracking+label+extension. For
  /// example order "A1", tracking "T9", kind return and file "x.mp4" give "A1+T9+退货视频.mp4"; every
  /// kind other than return gets the packing label.
  /// </summary>
  void CommitWarehouseVideo(HttpListenerContext context) {
    var kind = context.Request.QueryString["kind"] ?? "";
    var sourceFolder = WarehouseFolder(kind);
    var appealRoot = config.WarehouseAppealFolder;
    var fileName = Path.GetFileName(context.Request.QueryString["fileName"] ?? "");
    // Strips every character outside letters, digits, '_' and '-', so "SO 12/3" becomes "SO123".
    // This keeps the order folder a single path segment that ReadAppealInventory will list.
    var order = Regex.Replace(context.Request.QueryString["orderNumber"] ?? "", "[^A-Za-z0-9_-]", "");
    var tracking = Regex.Replace(context.Request.QueryString["trackingNumber"] ?? "", "[^A-Za-z0-9_-]", "");
    var incomingName = order + "+" + tracking + "+" + (kind == "return" ? "退货视频" : "打包视频") + Path.GetExtension(fileName);
    // Failed checks throw, and Handle turns them into 500 responses carrying these messages.
    if (string.IsNullOrWhiteSpace(sourceFolder) || string.IsNullOrWhiteSpace(appealRoot) || string.IsNullOrWhiteSpace(order) || string.IsNullOrWhiteSpace(tracking)) throw new InvalidOperationException("文件夹、订单号或物流单号无效。");
    var source = Path.Combine(sourceFolder, fileName);
    if (!File.Exists(source)) throw new FileNotFoundException("源视频不存在。", source);
    var orderFolder = Path.Combine(appealRoot, order);
    Directory.CreateDirectory(orderFolder);
    // The name is made unique against existing files only; unlike SaveVideo, nothing here reserves
    // it for concurrent requests.
    var destination = UniquePath(Path.Combine(orderFolder, incomingName));
    try { File.Move(source, destination); }
    catch (IOException) {
      File.Copy(source, destination, false);
      if (new FileInfo(source).Length != new FileInfo(destination).Length) { File.Delete(destination); throw; }
      File.Delete(source);
    }
    Json(context, 200, "{\"ok\":true,\"currentName\":\"" + Escape(Path.GetFileName(destination)) + "\"}");
  }

  /// <summary>
  /// Streams the request body to a temp file, reserves a unique .mp4 name in the video folder, and
  /// re-encodes into it. It answers 201 with the final name and byte size. If no folder is
  /// configured it answers 409.
  /// </summary>
  void SaveVideo(HttpListenerContext context) {
    if (string.IsNullOrWhiteSpace(config.VideoFolder)) {
      Json(context, 409, "{\"error\":\"Video folder is not configured\"}");
    } else {
      Directory.CreateDirectory(config.VideoFolder);
      // With no fileName given, a local timestamp name such as packing-20240101-093000.mp4 is
      // used; only its base name is kept, because output is always .mp4.
      var fileName = context.Request.QueryString["fileName"] ?? "packing-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".mp4";
      // Any character outside letters, digits, '.', '_', '+' and '-' becomes '_', then "_packing_"
      // is rewritten in any case. For example "SO1 packing T2.webm" becomes "SO1_packing_T2" and
      // then "SO1+打包视频+T2".
      var safeBase = Regex.Replace(Path.GetFileNameWithoutExtension(fileName), @"[^A-Za-z0-9._+-]", "_");
      safeBase = Regex.Replace(safeBase, @"_packing_", "+打包视频+", RegexOptions.IgnoreCase);
      if (string.IsNullOrWhiteSpace(safeBase)) safeBase = "packing-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
      var capture = Path.Combine(Path.GetTempPath(), "EVVALOR", "capture-upload");
      Directory.CreateDirectory(capture);
      // The GUID name keeps concurrent uploads apart. The .webm extension is only a label, since
      // ffmpeg reads the container from the content.
      var captureFile = Path.Combine(capture, Guid.NewGuid().ToString("N") + ".webm");
      string target;
      // Choosing and claiming the name happen under one lock, so two uploads with the same base
      // name cannot both pick, say, name.mp4 before either file exists.
      lock (savingTargets) {
        target = UniquePath(Path.Combine(config.VideoFolder, safeBase + ".mp4"), savingTargets);
        savingTargets.Add(target);
      }
      try {
        using (var file = new FileStream(captureFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          var buffer = new byte[1024 * 1024];
          int read;
          while ((read = context.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0) file.Write(buffer, 0, read);
          file.Flush(true);
        }
        var size = ConvertToMp4(captureFile, target);
        Json(context, 201, "{\"ok\":true,\"deviceId\":\"" + Escape(config.DeviceId) + "\",\"fileName\":\"" + Escape(Path.GetFileName(target)) + "\",\"bytes\":" + size + ",\"format\":\"mp4\"}");
      } catch {
        // The target name was unique to this request, so deleting it removes only this request's
        // partial output.
        if (File.Exists(target)) File.Delete(target);
        throw;
      } finally {
        if (File.Exists(captureFile)) File.Delete(captureFile);
        // Releases the claimed name in every case, so a later upload may reuse it once the file
        // exists or has been removed.
        lock (savingTargets) savingTargets.Remove(target);
      }
    }
  }

  /// <summary>
  /// Returns the path unchanged if free, otherwise appends -2, -3, … before the extension until an
  /// unused name is found. A name in claimed counts as used, as it is already being written.
  /// </summary>
  static string UniquePath(string target, ICollection<string>? claimed = null) {
    // Treats a path as taken if a file exists there or another request has already claimed it. For
    // example, with a.mp4 and a-2.mp4 present the result is a-3.mp4.
    bool Used(string path) => File.Exists(path) || claimed?.Contains(path) == true;
    if (!Used(target)) return target;
    var folder = Path.GetDirectoryName(target)!;
    var name = Path.GetFileNameWithoutExtension(target);
    var ext = Path.GetExtension(target);
    var index = 2;
    while (Used(Path.Combine(folder, name + "-" + index + ext))) index++;
    return Path.Combine(folder, name + "-" + index + ext);
  }

  /// <summary>
  /// When the named file exists in the video folder, Explorer opens with it selected; otherwise
  /// only the folder opens. An empty name combines to the folder itself, which File.Exists rejects,
  /// so the folder opens.
  /// </summary>
  void OpenVideoFolder(string? fileName) {
    if (string.IsNullOrWhiteSpace(config.VideoFolder) || !Directory.Exists(config.VideoFolder)) {
      tray.ShowBalloonTip(2500, AppName, "请先设置视频文件夹。", ToolTipIcon.Warning);
      return;
    }
    var path = Path.Combine(config.VideoFolder, Path.GetFileName(fileName ?? ""));
    var arguments = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{config.VideoFolder}\"";
    Process.Start("explorer.exe", arguments);
  }

  /// <summary>
  /// Backslashes are doubled first so the backslashes added for quotes are not doubled again. CR is
  /// dropped and LF becomes a space, keeping the hand-built JSON strings on one line.
  /// </summary>
  static string Escape(string? value) => (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");

  static void Json(HttpListenerContext context, int status, string body) {
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    // The length is set before the body is written, and Close completes the response; no handler
    // may write to it after this call.
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
  }

  /// <summary>
  /// Cancelling before Stop ensures the exception that Stop causes in ListenLoop ends the loop
  /// instead of starting a retry. The tray icon is hidden before disposal so it does not linger in
  /// the notification area.
  /// </summary>
  protected override void ExitThreadCore() {
    stopping.Cancel();
    try { listener.Stop(); listener.Close(); } catch { }
    tray.Visible = false;
    tray.Dispose();
    dialogOwner.Close();
    dialogOwner.Dispose();
    base.ExitThreadCore();
  }
}
