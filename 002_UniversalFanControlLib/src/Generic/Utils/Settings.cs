/*
 * Holds the app's persisted settings and loads or saves them as JSON through Newtonsoft.Json. The
 * constructor seeds three fan entries with fixed register addresses, so a fresh or unreadable file
 * still gives a usable configuration. Save writes immediately, while SaveDebounced collapses a
 * burst of calls into one later Save; both share one static lock across all instances.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.Converter;
using System.Threading;
using System.Threading.Tasks;

namespace UniversalFanControl.Lib.Generic.Utils;

[Serializable]
public class Settings
{
    /// <summary>
    /// Static, so saves from different Settings instances never write at the same time, and shared
    /// by SaveDebounced to guard _saveCts.
    /// </summary>
    private static readonly object _saveLock = new();
    private static CancellationTokenSource _saveCts;

    public bool IsLegion { get; set; }
    public float LegionLowTempThreshold { get; set; }
    public LogLevel LogLevel { get; set; } = LogLevel.Info;
    public string FanCurvesPath { get; set; } = "FanCurves.json";
    public bool IsDarkTheme { get; set; } = true;

    public int LogicInterval { get; set; } = 1000;
    public int UiUpdateInterval { get; set; } = 500;
    public int WriteInterval { get; set; } = 500;
    public int AccelerationStep { get; set; } = 1;
    public int DecelerationStep { get; set; } = 1;
    public int AccelerationDelay { get; set; } = 1;
    public int DecelerationDelay { get; set; } = 1;
    /// <summary>
    /// Both ports are written and read through HexConverter, like the register fields of FanConfig.
    /// </summary>
    [JsonConverter(typeof(HexConverter))]
    public byte EcAddrPort { get; set; } = 0x4E;
    [JsonConverter(typeof(HexConverter))]
    public byte EcDataPort { get; set; } = 0x4F;
    public int AccelerationDcrReduction { get; set; } = 1;
    public int DecelerationDcrReduction { get; set; } = 1;

    public Dictionary<string, FanConfig> FanConfigs { get; set; } = new();

    /// <summary>
    /// Property initializers run before this body, so each seeded fan gets UpdateInterval 1000 and
    /// UiUpdateInterval 500 from the defaults, not from loaded values.
    /// </summary>
    public Settings()
    {
        if(!FanConfigs.ContainsKey("CPU Fan"))
        {
            FanConfigs.Add("CPU Fan", new FanConfig
            {
                PwmRegister = 0x1806,
                RpmRegisterLow = 0x1820,
                RpmRegisterHigh = 0x1821,
                CriticalTemp = 90,
                UpdateInterval = LogicInterval,
                UiUpdateInterval = UiUpdateInterval
            });
        }
        
        if(!FanConfigs.ContainsKey("GPU Fan"))
        {
            FanConfigs.Add("GPU Fan", new FanConfig
            {
                PwmRegister = 0x1807,
                RpmRegisterLow = 0x181E,
                RpmRegisterHigh = 0x181F,
                CriticalTemp = 85,
                IsGpu = true,
                UpdateInterval = LogicInterval,
                UiUpdateInterval = UiUpdateInterval
            });
        }
        
        if(!FanConfigs.ContainsKey("System Fan"))
        {
            FanConfigs.Add("System Fan", new FanConfig
            {
                PwmRegister = 0x1808,
                RpmRegisterLow = 0x1845,
                RpmRegisterHigh = 0x1846,
                CriticalTemp = 80,
                UpdateInterval = LogicInterval,
                UiUpdateInterval = UiUpdateInterval
            });
        }
    }

    public static Settings Load(string path = "settings.json")
    {
        try
        {
            if (File.Exists(path))
            {
                // A missing file, a JSON "null" or any read or parse error all end in a default
                // Settings; errors are logged as warnings, not thrown.
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) ?? new Settings();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to load settings: {ex.Message}");
        }
        return new Settings();
    }

    public void Save(string path = "settings.json")
    {
        // Serialization or write errors are logged and swallowed, so callers never see an
        // exception from Save.
        lock (_saveLock)
        {
            try
            {
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to save settings: {ex.Message}", ex);
            }
        }
    }
    
    /// <summary>
    /// Each call cancels the previous pending save and starts a new timer, so only the last call in
    /// a burst writes. For example, calls at 0, 200 and 400 ms with the default 500 ms delay give a
    /// single write at about 900 ms.
    /// </summary>
    public void SaveDebounced(string path = "settings.json", int delayMs = 500)
    {
        lock (_saveLock)
        {
            _saveCts?.Cancel();
            _saveCts = new CancellationTokenSource();
            var token = _saveCts.Token;

            _ = Task.Delay(delayMs, token).ContinueWith(t =>
            {
                // A cancelled delay or token skips the write; Save takes _saveLock itself when it
                // runs on the pool thread.
                if (t.IsCompletedSuccessfully && !token.IsCancellationRequested)
                {
                    Save(path);
                }
            }, token);
        }
    }
}

/// <summary>
/// Per-fan EC register addresses and limits; the RPM value is split over a low and a high register.
/// </summary>
public class FanConfig
{
    [JsonConverter(typeof(HexConverter))]
    public int PwmRegister { get; set; }
    [JsonConverter(typeof(HexConverter))]
    public int RpmRegisterLow { get; set; }
    [JsonConverter(typeof(HexConverter))]
    public int RpmRegisterHigh { get; set; }
    public bool IsGpu { get; set; }
    public int CriticalTemp { get; set; } = 90;
    public int UpdateInterval { get; set; } = 1000;
    public int UiUpdateInterval { get; set; } = 500;
}
