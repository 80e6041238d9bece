/*
 * Checks Settings persistence and the hex text properties of the settings view models. Save writes
 * ports and registers as 0x-prefixed hex strings, and Load reads them back. Load also accepts bare
 * hex strings and plain numbers, fills fans absent from the file with their defaults, and returns
 * all defaults for a file it cannot parse. SaveDebounced holds back the write until a burst of
 * calls ends. Each SettingsTests instance uses its own GUID-named temp path, which Dispose
 * deletes.
 */
using UniversalFanControl.Lib.Generic.Utils;
using UniversalFanControl.Lib.View;

namespace Tests;

public class SettingsTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid()}.json");

    /// <summary>
    /// File.Delete does nothing if the file does not exist.
    /// </summary>
    public void Dispose() => File.Delete(_path);

    [Fact]
    public void SavedSettingsLoadBackWithPortsAndRegistersAsHex()
    {
        var settings = new Settings { EcAddrPort = 0x2E, LogicInterval = 750 };
        settings.FanConfigs["CPU Fan"].PwmRegister = 0x1A07;
        settings.Save(_path);

        string json = File.ReadAllText(_path);
        Assert.Contains("\"EcAddrPort\": \"0x2E\"", json);
        Assert.Contains("\"PwmRegister\": \"0x1A07\"", json);
        var loaded = Settings.Load(_path);
        Assert.Equal(0x2E, loaded.EcAddrPort);
        Assert.Equal(750, loaded.LogicInterval);
        Assert.Equal(0x1A07, loaded.FanConfigs["CPU Fan"].PwmRegister);
    }

    [Fact]
    public void FansMissingFromTheFileKeepTheirDefaults()
    {
        // The bare PwmRegister "1900" is still read as hex 0x1900, and the port is read as the
        // plain number 47. Only CPU Fan is listed, so GPU Fan and System Fan must come from
        // defaults.
        File.WriteAllText(_path, """{ "EcDataPort": 47, "FanConfigs": { "CPU Fan": { "PwmRegister": "1900", "CriticalTemp": 70 } } }""");
        var loaded = Settings.Load(_path);
        Assert.Equal(47, loaded.EcDataPort);
        Assert.Equal(0x1900, loaded.FanConfigs["CPU Fan"].PwmRegister);
        Assert.Equal(70, loaded.FanConfigs["CPU Fan"].CriticalTemp);
        Assert.Equal(0x181E, loaded.FanConfigs["GPU Fan"].RpmRegisterLow);
        Assert.Equal(0x1845, loaded.FanConfigs["System Fan"].RpmRegisterLow);
    }

    [Fact]
    public void UnreadableFileGivesTheDefaults()
    {
        // For this truncated JSON, Load falls back to the defaults, 0x4E and three fans, instead
        // of throwing.
        File.WriteAllText(_path, "{ \"EcAddrPort\": ");
        var loaded = Settings.Load(_path);
        Assert.Equal(0x4E, loaded.EcAddrPort);
        Assert.Equal(3, loaded.FanConfigs.Count);
    }

    [Fact]
    public void SaveDebouncedWritesOnceForABurst()
    {
        var settings = new Settings();
        // Calls come at 0, 200 and 400 ms with a 500 ms delay. Each call restarts the wait, so the
        // single write lands near 900 ms.
        for (int i = 0; i < 3; i++)
        {
            settings.LogicInterval = 100 * (i + 1);
            settings.SaveDebounced(_path, 500);
            Thread.Sleep(200);
        }
        // Without the debounce the first call would have written 500 ms after it.
        Thread.Sleep(100);
        // At about 700 ms, the first call's own deadline has passed, yet nothing has been written.
        Assert.False(File.Exists(_path));
        Thread.Sleep(700);
        // By about 1400 ms the write has happened, and it holds the last value set, 300.
        Assert.Equal(300, Settings.Load(_path).LogicInterval);
    }
}

public class HexTextTests
{
    [Theory]
    [InlineData("0x2e", 0x2E)]
    [InlineData("2E", 0x2E)]
    [InlineData("  ", null)]
    [InlineData("2G", null)]
    public void HexTextSetsTheValueOrKeepsIt(string text, int? expected)
    {
        // Valid hex text, with or without 0x and in either case, sets both ports. Blank or non-hex
        // text leaves the defaults, 0x4E and 0x4F.
        var settings = new SettingsViewModel { EcAddrPortHex = text, EcDataPortHex = text };
        Assert.Equal(expected ?? 0x4E, settings.EcAddrPort);
        Assert.Equal(expected ?? 0x4F, settings.EcDataPort);

        var fan = new FanConfigViewModel { PwmRegister = 0x1806, RpmLowRegister = 0x1820, RpmHighRegister = 0x1821 };
        // RegisterAddressHex sets PwmRegister, and rejected text keeps each register at the value
        // set above.
        fan.RegisterAddressHex = text;
        fan.RpmLowRegisterHex = text;
        fan.RpmHighRegisterHex = text;
        Assert.Equal(expected ?? 0x1806, fan.PwmRegister);
        Assert.Equal(expected ?? 0x1820, fan.RpmLowRegister);
        Assert.Equal(expected ?? 0x1821, fan.RpmHighRegister);
    }
}
