/*
 * Finds CPU, GPU and memory temperature sensors through LibreHardwareMonitor and serves their
 * latest readings. InitializeAsync checks for a PawnIO install, opens a Computer and picks the
 * hardware and sensors once. After that, UpdateAsync refreshes the whole hardware tree under the
 * same lock, and the getters read the chosen sensors' cached values, giving 0 when there is
 * nothing to read. Close resets all of this shared state, so a later InitializeAsync starts over
 * from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using UniversalFanControl.Lib.Generic.Utils;

namespace UniversalFanControl.Lib.Generic.Sensors;

public class SensorsController : ISensorsProvider
{
    /// <summary>
    /// Excludes AMD GPUs whose names look like "AMD Radeon(TM) 780M" ("AMD Radeon(TM)", whitespace,
    /// digits, then M), matched case-insensitively; only other AMD GPUs can become _amdGpuHardware.
    /// </summary>
    private const string REGEX_AMD_GPU_INTEGRATED = @"AMD Radeon\(TM\)\s+\d+M";
    /// <summary>
    /// IsPawnIOInstalled reads these registry locations in order: the uninstall key with
    /// InstallLocation, then the WOW6432Node key with Install_Dir.
    /// </summary>
    private const string REG_KEY_PAWN_IO = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO";
    private const string REG_VAL_INSTALL_LOC = "InstallLocation";
    private const string REG_KEY_PAWN_IO_WOW64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\PawnIO";
    private const string REG_VAL_INSTALL_DIR = "Install_Dir";
    private const string FOLDER_PAWN_IO = "PawnIO";
    
    private Computer _computer;
    private IHardware _cpuHardware;
    private IHardware _amdGpuHardware;
    private IHardware _gpuHardware;
    private ISensor _cpuTempSensor;
    private ISensor _gpuTempSensor;
    private ISensor _memTempSensor;
    /// <summary>
    /// Holds every temperature sensor of every memory hardware item; GetMemoryTemperature reports
    /// the hottest of them.
    /// </summary>
    private readonly List<ISensor> _memoryTempSensors = new();
    /// <summary>
    /// Serializes InitializeAsync, UpdateAsync and the Close they may trigger, which all touch
    /// _computer from pool threads; the getters read without taking it.
    /// </summary>
    private readonly Lock _lock = new();
    private bool _initialized;

    public async Task<bool> InitializeAsync()
    {
        // Once a call has succeeded, later calls return true without doing any work.
        if (_initialized) return true;
        // Without a PawnIO install, the hardware is never opened and the call reports false.
        if (!IsPawnIOInstalled()) return false;
        
        return await Task.Run(() =>
        {
            using (_lock.EnterScope())
            {
                try
                {
                    // Only the CPU, GPU, motherboard and memory groups are enabled, so controller,
                    // network and storage hardware never show up in Hardware.
                    _computer = new Computer
                    {
                        IsCpuEnabled = true,
                        IsGpuEnabled = true,
                        IsMotherboardEnabled = true,
                        IsControllerEnabled = false,
                        IsNetworkEnabled = false,
                        IsStorageEnabled = false,
                        IsMemoryEnabled = true
                    };
                    
                    _computer.Open();
                    
                    _cpuHardware = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
                    // Skips AMD GPUs that match the integrated-name pattern and keeps the first
                    // remaining one.
                    _amdGpuHardware = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuAmd && !Regex.IsMatch(h.Name, REGEX_AMD_GPU_INTEGRATED, RegexOptions.IgnoreCase));
                    _gpuHardware = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia);
                    
                    foreach (var hw in _computer.Hardware.Where(h => h.HardwareType == HardwareType.Memory))
                    {
                        if (hw.Sensors != null)
                        {
                            // Adds every temperature sensor of each memory item; two items with
                            // two sensors each give a list of four.
                            _memoryTempSensors.AddRange(hw.Sensors.Where(s => s.SensorType == SensorType.Temperature));
                        }
                    }
                    
                    if (_cpuHardware != null)
                    {
                        _cpuHardware.Update();
                        // Takes the first temperature sensor, in sensor order, whose name contains
                        // "Package" or "Core"; if none matches it stays null and GetCpuTemperature
                        // returns 0.
                        _cpuTempSensor = _cpuHardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && (s.Name.Contains("Package") || s.Name.Contains("Core")));
                    }
                    
                    // The discrete AMD GPU is the fallback when no NVIDIA GPU or sensor is found.
                    if (_gpuHardware != null || _amdGpuHardware != null)
                    {
                        _gpuHardware?.Update();
                        _amdGpuHardware?.Update();
                        _gpuTempSensor = _gpuHardware?.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && (s.Name.Contains("Core") || s.Name.Contains("Junction")))
                                        ?? _amdGpuHardware?.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && (s.Name.Contains("Core") || s.Name.Contains("Junction")));
                    }
                    
                    // Success needs CPU or NVIDIA GPU hardware; an AMD GPU or memory sensors on
                    // their own do not count.
                    _initialized = _cpuHardware != null || _gpuHardware != null;
                    // Closed when not enough was found, so a retry opens the computer afresh.
                    if (!_initialized) Close();
                    return _initialized;
                }
                catch
                {
                    // Any exception while opening or searching throws away everything picked so
                    // far and reports false.
                    Close();
                    return false;
                }
            }
        });
    }

    public async Task UpdateAsync()
    {
        // Does nothing before a successful InitializeAsync, or after Close.
        if (!_initialized) return;
        
        await Task.Run(() =>
        {
            using (_lock.EnterScope())
            {
                try
                {
                    // Walks the whole hardware tree with UpdateVisitor, updating each hardware
                    // item and its sub-hardware; any exception is swallowed, so the returned task
                    // never faults.
                    _computer?.Accept(new UpdateVisitor());
                }
                catch
                {
                }
            }
        });
    }

    public float GetCpuTemperature()
    {
        // Returns the reading from the last refresh, or 0 when no sensor was chosen or it has no
        // value yet.
        return _cpuTempSensor?.Value ?? 0;
    }

    public float GetGpuTemperature()
    {
        return _gpuTempSensor?.Value ?? 0;
    }

    public float GetMemoryTemperature()
    {
        // A value from _memTempSensor, when present, is returned directly and the list is not
        // consulted.
        if (_memTempSensor?.Value is float directTemp)
            return directTemp;

        if (_memoryTempSensors.Count <= 0)
            return 0;

        // Starting at float.MinValue lets even negative readings win, and hasValue tells "no
        // readings" apart from a real maximum; for example, readings 41, null and 45 give 45,
        // while all nulls give 0.
        float maxTemp = float.MinValue;
        bool hasValue = false;
        
        foreach (var sensor in _memoryTempSensors)
        {
            if (sensor.Value.HasValue)
            {
                hasValue = true;
                float temp = sensor.Value.Value;
                if (temp > maxTemp)
                {
                    maxTemp = temp;
                }
            }
        }
        
        return hasValue ? maxTemp : 0;
    }

    /// <summary>
    /// Releases the Computer and forgets the chosen hardware and sensors; getters then return 0 and
    /// UpdateAsync does nothing until InitializeAsync succeeds again.
    /// </summary>
    private void Close()
    {
        _computer?.Close();
        _computer = null;
        _cpuHardware = null;
        _gpuHardware = null;
        _cpuTempSensor = null;
        _gpuTempSensor = null;
        _memTempSensor = null;
        _memoryTempSensors.Clear();
        _initialized = false;
    }

    /// <summary>
    /// Returns true as soon as one of three places names an existing directory: the uninstall key,
    /// the WOW6432Node key, then a PawnIO folder under Program Files. Non-Windows systems and any
    /// exception give false.
    /// </summary>
    private static bool IsPawnIOInstalled()
    {
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;

            // Registry.GetValue gives null when the key is absent, and "as string" turns a
            // non-string value into null, so both cases fall through to the next check.
            string installPath = Registry.GetValue(REG_KEY_PAWN_IO, REG_VAL_INSTALL_LOC, null) as string;
            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                return true;

            installPath = Registry.GetValue(REG_KEY_PAWN_IO_WOW64, REG_VAL_INSTALL_DIR, null) as string;
            if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
                return true;

            installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), FOLDER_PAWN_IO);
            return Directory.Exists(installPath);
        }
        catch
        {
            return false;
        }
    }
}
