/*
 * Drives the agent end to end over HTTP through RunningAgent, which starts a fresh process with
 * its own home folder and optional config lines for each test. Each test lays out files under that
 * home, sends requests, then checks status codes, exact JSON fragments and what the agent left on
 * disk. The tests cover the device id and the legacy config, origin rules, scan and inventory,
 * frame extraction, commits into order folders, upload conversion and folder opening.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TalsaNia.Tests;

/// <summary>
/// One class, so xunit runs these one at a time: the agent's port 17877 is fixed in its code.
/// </summary>
public class AgentTests {
  /// <summary>
  /// The first agent starts with no config, so it must write its own deviceId, and /health must
  /// report that id again after a restart. The second agent finds its config only in the
  /// PackingVideoAgent folder and must copy it to the Agent folder's config.txt.
  /// </summary>
  [Fact]
  public void StartKeepsTheDeviceIdAndCopiesTheLegacyConfig() {
    using (var agent = new RunningAgent()) {
      // Groups[1].Value is empty when the pattern does not match, which the next assertion
      // catches.
      var id = Regex.Match(File.ReadAllText(agent.ConfigPath), "deviceId=(packing-[0-9a-f]{32})").Groups[1].Value;
      Assert.NotEqual("", id);
      agent.Restart();
      Assert.Contains("\"deviceId\":\"" + id + "\",", agent.Send("GET", "/health").Body);
    }
    using var legacy = new RunningAgent("deviceId=packing-legacy\nvideoFolder=~/videos/\nwarehouseReturnFolder=~/return\nwarehousePackingFolder=~/packing\nwarehouseAppealFolder=~/appeal", "PackingVideoAgent");
    Assert.Contains("deviceId=packing-legacy", File.ReadAllText(legacy.ConfigPath));
    var health = legacy.Send("GET", "/health").Body;
    Assert.Contains("\"deviceId\":\"packing-legacy\",", health);
    // The trailing slash from the config line is kept in folderPath, and folderName is the last
    // segment of that path.
    Assert.Contains($"\"folderConfigured\":true,\"folderName\":\"videos\",\"folderPath\":\"{legacy.InHome("videos")}/\"", health);
    Assert.Contains($"\"warehouseFolders\":{{\"return\":\"{legacy.InHome("return")}\",\"packing\":\"{legacy.InHome("packing")}\",\"appeal\":\"{legacy.InHome("appeal")}\"}}", health);
  }

  /// <summary>
  /// A request with no Origin header, or with one that isn't allowed, gets 403. A private-network
  /// preflight from the local dev origin gets 204 with that origin echoed back. An allowed origin
  /// on an unknown path gets 404.
  /// </summary>
  [Fact]
  public void OnlyAllowedOriginsAreServed() {
    using var agent = new RunningAgent();
    Assert.Equal(403, agent.Send("GET", "/health", origin: null).Status);
    Assert.Equal(403, agent.Send("GET", "/health", origin: "https://evil.example").Status);
    var preflight = agent.Send("OPTIONS", "/videos", origin: "http://127.0.0.1:5173", privateNetwork: "true");
    Assert.Equal(204, preflight.Status);
    Assert.Equal("http://127.0.0.1:5173", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
    Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
    Assert.Equal(404, agent.Send("GET", "/nothing").Status);
  }

  /// <summary>
  /// Each file's length is the character code of its first letter, so a.mp4 has 97 bytes and must
  /// be listed with size 97.
  /// </summary>
  [Fact]
  public void ScanListsOnlyVideosWithTheirSizes() {
    using var agent = new RunningAgent("warehousePackingFolder=~/packing");
    Directory.CreateDirectory(agent.InHome("packing"));
    // b.MOV shows that extensions match regardless of case.
    var videos = new[] { "a.mp4", "b.MOV", "c.mkv", "d.webm", "e.avi" };
    foreach (var name in videos.Append("notes.txt")) File.WriteAllBytes(agent.InHome("packing", name), new byte[name[0]]);
    var (status, body, _) = agent.Send("POST", "/warehouse/scan?kind=packing");
    Assert.Equal(200, status);
    foreach (var name in videos) Assert.Contains("{\"name\":\"" + name + "\",\"size\":" + (int)name[0] + "}", body);
    Assert.DoesNotContain("notes.txt", body);
    // No return folder is configured here, so scanning it gives 409.
    Assert.Equal(409, agent.Send("POST", "/warehouse/scan?kind=return").Status);
  }

  [Fact]
  public void InventoryListsOrderFoldersWithTheirFiles() {
    using var agent = new RunningAgent("warehouseAppealFolder=~/appeal");
    // Only ORD_1-x may be listed: the folder with a space and the one with non-ASCII letters are
    // skipped even though each holds a video.
    foreach (var folder in new[] { "ORD_1-x", "bad name", "订单" }) {
      Directory.CreateDirectory(agent.InHome("appeal", folder));
      File.WriteAllText(agent.InHome("appeal", folder, "a.mp4"), "");
    }
    var inventory = agent.Send("GET", "/warehouse/inventory");
    Assert.Equal((200, "{\"items\":[{\"orderNumber\":\"ORD_1-x\",\"files\":[\"a.mp4\"]}]}"), (inventory.Status, inventory.Body));
  }

  [Fact]
  public void FramesAreOneJpegEveryFourSecondsInOrderAtMostTen() {
    using var agent = new RunningAgent("warehouseReturnFolder=~/return");
    RunningAgent.MakeVideo(agent.InHome("return", "short.mp4"), 12);
    RunningAgent.MakeVideo(agent.InHome("return", "long.mkv"), 48);
    // Decodes each base64 JPEG data URL and returns the red value of its top-left pixel. Because
    // the chroma is neutral, red follows the brightness.
    int[] Brightness(string fileName) {
      var (status, body, _) = agent.Send("POST", "/warehouse/frames?kind=return&fileName=" + fileName);
      Assert.Equal(200, status);
      return Regex.Matches(body, "\"data:image/jpeg;base64,([^\"]+)\"").Cast<Match>().Select(frame => {
        using var image = new Bitmap(new MemoryStream(Convert.FromBase64String(frame.Groups[1].Value)));
        return (int)image.GetPixel(0, 0).R;
      }).ToArray();
    }
    // 12 seconds at one frame every 4 seconds gives 3 frames. 48 seconds would give 12, capped at
    // 10.
    Assert.Equal(3, Brightness("short.mp4").Length);
    var frames = Brightness("long.mkv");
    Assert.Equal(10, frames.Length);
    // Since brightness rises with time, ascending values mean the frames come back in time order.
    Assert.Equal(frames.OrderBy(level => level), frames);
    // The temporary frame folder under home must exist and be empty once the requests are done.
    Assert.Empty(Directory.GetFileSystemEntries(agent.InHome("EVVALOR", "warehouse-frames")));
    Assert.Equal(404, agent.Send("POST", "/warehouse/frames?kind=return&fileName=missing.mp4").Status);
  }

  [Fact]
  public void CommitMovesTheVideoIntoItsOrderFolder() {
    using var agent = new RunningAgent("warehousePackingFolder=~/packing\nwarehouseReturnFolder=~/return\nwarehouseAppealFolder=~/appeal");
    foreach (var file in new[] { "packing/one.mp4", "packing/two.mp4", "return/three.mov" }) {
      Directory.CreateDirectory(Path.GetDirectoryName(agent.InHome(file)));
      File.WriteAllText(agent.InHome(file), file);
    }
    // These decode to order number "AB 12#3" and tracking number "T-9!". The space, # and ! are
    // dropped from the names below.
    const string numbers = "&orderNumber=AB%2012%233&trackingNumber=T-9%21";
    var first = agent.Send("POST", "/warehouse/commit?kind=packing&fileName=one.mp4" + numbers);
    // The file is renamed to order, tracking and the packing label joined by +, keeps its
    // extension and is moved into appeal/AB123.
    Assert.Equal((200, "{\"ok\":true,\"currentName\":\"AB123+T-9+打包视频.mp4\"}"), (first.Status, first.Body));
    Assert.Equal("packing/one.mp4", File.ReadAllText(agent.InHome("appeal", "AB123", "AB123+T-9+打包视频.mp4")));
    Assert.False(File.Exists(agent.InHome("packing", "one.mp4")));
    // A second commit to the same name gets a -2 suffix instead of overwriting.
    Assert.Contains("\"AB123+T-9+打包视频-2.mp4\"", agent.Send("POST", "/warehouse/commit?kind=packing&fileName=two.mp4" + numbers).Body);
    // A tracking number of only ! leaves nothing once sanitised, so the commit fails with 500 and
    // the video stays where it was.
    Assert.Equal(500, agent.Send("POST", "/warehouse/commit?kind=return&fileName=three.mov&orderNumber=AB123&trackingNumber=%21").Status);
    Assert.True(File.Exists(agent.InHome("return", "three.mov")));
    Assert.Contains("\"AB123+T-9+退货视频.mov\"", agent.Send("POST", "/warehouse/commit?kind=return&fileName=three.mov" + numbers).Body);
  }

  [Fact]
  public void UploadIsSavedAsMp4UnderItsSanitisedName() {
    using (var unset = new RunningAgent()) Assert.Equal(409, unset.Send("POST", "/videos", new byte[] { 1 }).Status);
    using var agent = new RunningAgent("videoFolder=~/videos");
    RunningAgent.MakeVideo(agent.InHome("in.webm"), 5);
    var video = File.ReadAllBytes(agent.InHome("in.webm"));
    var (status, body, _) = agent.Send("POST", "/videos?fileName=" + Uri.EscapeDataString("A1 order_packing_#2.webm"), video);
    // The space and # become underscores, _packing_ becomes the label between + signs, and .webm
    // becomes .mp4.
    var saved = new FileInfo(agent.InHome("videos", "A1_order+打包视频+_2.mp4"));
    Assert.Equal(201, status);
    Assert.EndsWith("\"fileName\":\"" + saved.Name + "\",\"bytes\":" + saved.Length + ",\"format\":\"mp4\"}", body);
    // The size bound and the ftyp box at byte offset 4 show that the WebM was converted to MP4
    // rather than copied.
    Assert.InRange(saved.Length, 1, 5 * 1024 * 1024);
    Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(saved.FullName), 4, 4));
    Assert.Single(Directory.GetFiles(agent.InHome("videos")));
    Assert.Empty(Directory.GetFiles(agent.InHome("EVVALOR", "capture-upload")));
    // Two simultaneous uploads under one name must both succeed and end up as same.mp4 and
    // same-2.mp4.
    var sameName = Enumerable.Range(0, 2).Select(_ => Task.Run(() => agent.Send("POST", "/videos?fileName=same.webm", video))).ToArray();
    Assert.All(sameName, upload => Assert.Equal(201, upload.Result.Status));
    Assert.True(File.Exists(agent.InHome("videos", "same.mp4")) && File.Exists(agent.InHome("videos", "same-2.mp4")));
  }

  [Fact]
  public void OpenFolderStartsExplorer() {
    using var agent = new RunningAgent("videoFolder=~/videos\nwarehousePackingFolder=~/packing");
    Directory.CreateDirectory(agent.InHome("packing"));
    Directory.CreateDirectory(agent.InHome("videos"));
    File.WriteAllText(agent.InHome("videos", "a.mp4"), "");
    Assert.Equal(200, agent.Send("POST", "/folder/open?kind=packing").Status);
    Assert.Equal(200, agent.Send("POST", "/folder/open?fileName=a.mp4").Status);
    // explorer.exe is started through the stubs on PATH. The test polls Output for up to 10
    // seconds for the folder path and for /select with the file path.
    Assert.True(SpinWait.SpinUntil(() => agent.Output.Contains("explorer.exe " + agent.InHome("packing") + "\n") && agent.Output.Contains("explorer.exe /select," + agent.InHome("videos", "a.mp4") + "\n"), 10000), agent.Output);
    var unset = agent.Send("POST", "/folder/open?kind=return");
    Assert.Equal((500, "{\"error\":\"请先设置该文件夹。\"}"), (unset.Status, unset.Body));
  }

  [Fact]
  public void SelectFolderOfAnUnknownKindIsCancelled() {
    using var agent = new RunningAgent();
    // A kind the agent does not know is answered as a cancelled selection with 409.
    var select = agent.Send("POST", "/settings/select-folder?kind=other");
    Assert.Equal((409, "{\"error\":\"Folder selection cancelled\"}"), (select.Status, select.Body));
  }
}
