using PhoneLink.Core;
using Xunit;

namespace CamDock.Tests;

public class CoreTests
{
    /// <summary>
    /// Each test gets its own folder, so no files are shared between tests.
    /// </summary>
    static string TempDir() => Directory.CreateTempSubdirectory("camdock-").FullName;

    [Fact]
    public void PinStore_SavesAndReloads_AndKeepsACorruptFileAsBad()
    {
        string path = Path.Combine(TempDir(), "pins.json");
        // A second store opened on the same path proves the pin was written to disk.
        new PinStore(path).Pin(new PinnedDevice { Fingerprint = "fp1", Name = "Pixel", Model = "P8" });
        var reloaded = new PinStore(path);
        Assert.Equal(("Pixel", "P8"), (reloaded.Get("fp1")!.Name, reloaded.Get("fp1")!.Model));

        // A file that cannot be parsed gives an empty store. Its content is kept beside it as
        // ".bad".
        File.WriteAllText(path, "{ not json");
        Assert.Empty(new PinStore(path).All);
        Assert.Equal("{ not json", File.ReadAllText(path + ".bad"));
    }

    [Fact]
    public async Task Adb_ReversesReadyPhonesOnce_SkipsEmulators_ListsUnauthorized_AndRemovesOnDispose()
    {
        string dir = TempDir();
        string adb = Path.Combine(dir, "adb");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "fake-adb.sh"), adb);
        // The fake adb is a shell script and needs the execute bit to run.
        File.SetUnixFileMode(adb, UnixFileMode.UserRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite);
        // The fake adb lists one ready phone, one emulator and one phone that is not authorized.
        File.WriteAllText(Path.Combine(dir, "devices"), "R58M\tdevice\nemulator-5554\tdevice\nXYZ\tunauthorized\n");
        string[] Calls() => File.ReadAllLines(Path.Combine(dir, "calls"));

        var helper = new AdbReverseHelper(47123, adb);
        int changes = 0;
        helper.DevicesChanged += _ => changes++;
        // After two polls of the same list, the change count of 1 and the single reverse call show
        // that an unchanged list neither raises the event again nor reverses the phone again.
        await helper.PollOnceAsync();
        var devices = await helper.PollOnceAsync();

        Assert.Equal([("R58M", UsbDeviceState.Ready, true), ("XYZ", UsbDeviceState.Unauthorized, false)],
            devices.Select(d => (d.Serial, d.State, d.Forwarded)));
        Assert.Equal(1, changes);
        // Port 47600 on the phone is mapped to the host port 47123.
        Assert.Single(Calls(), "-s R58M reverse tcp:47600 tcp:47123");

        helper.Dispose();
        // Dispose removes the reverse it set up.
        Assert.Equal("-s R58M reverse --remove tcp:47600", Calls()[^1]);
    }

    [Fact]
    public async Task FrameCodec_CleanEndGivesNull_CutOrOversizeFramesThrow()
    {
        // A stream that ends exactly between frames reads as null. One that is cut inside the
        // header (first 3 bytes) or inside the payload (last byte dropped) throws.
        byte[] frame = FrameCodec.Encode(0, FrameType.Json, "{}"u8);
        var ok = new MemoryStream(frame);
        Assert.Equal("{}"u8.ToArray(), (await FrameCodec.ReadAsync(ok, default))!.Value.Payload.ToArray());
        Assert.Null(await FrameCodec.ReadAsync(ok, default));

        byte[] oversize = [0, 1, 0x7F, 0, 0, 0];
        foreach (byte[] bad in new[] { frame[..3], frame[..^1], oversize })
            await Assert.ThrowsAsync<FramingException>(async () => await FrameCodec.ReadAsync(new MemoryStream(bad), default));
    }

    [Fact]
    public void VideoFramePayload_RoundTrips_AndAShortOneThrows()
    {
        var (pts, key, unit) = FrameCodec.ParseVideoFrame(FrameCodec.VideoFramePayload(123_456, true, [0, 0, 1, 0x65]));
        Assert.Equal((123_456UL, true), (pts, key));
        Assert.Equal([0, 0, 1, 0x65], unit.ToArray());
        // Eight bytes with no unit after them must be refused.
        Assert.Throws<FramingException>(() => FrameCodec.ParseVideoFrame(new byte[8]));
    }

    [Fact]
    public void Firewall_RuleCommands_OpenThePortRangeAndMdnsForTheProgram()
    {
        var commands = FirewallHelper.BuildAddRuleCommands("CamDock", @"C:\Apps\CamDock.Host.exe");
        // The rule is deleted before it is added, so running this again never leaves duplicate
        // rules.
        Assert.Equal("advfirewall firewall delete rule name=\"CamDock (PhoneLink)\"", commands[0]);
        // Only the program's own TCP range is opened, and only on private networks.
        Assert.Contains("program=\"C:\\Apps\\CamDock.Host.exe\" protocol=TCP localport=47600-47609 profile=private", commands[1]);
        Assert.Contains("protocol=UDP localport=5353", commands[2]);
    }
}
