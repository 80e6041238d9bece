/*
 * Binds the settings screen to properties with change notification, with defaults that match those
 * of Settings. Most setters store the value and always notify; the two EC port setters notify only
 * on a real change and also refresh the matching hex text. The hex properties let the user type
 * ports as text, and bad input is silently ignored.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using UniversalFanControl.Lib.Generic.Utils;

namespace UniversalFanControl.Lib.View;

public class SettingsViewModel : INotifyPropertyChanged
{
    public string Name { get; set; } = "Settings";
    /// <summary>
    /// This setter and the others like it notify even when the value is unchanged, so a bound view
    /// refreshes on every assignment.
    /// </summary>
    private int _accelerationDelay = 1;
    public int AccelerationDelay
    {
        get => _accelerationDelay;
        set
        {
            _accelerationDelay = value;
            OnPropertyChanged(nameof(AccelerationDelay));
        }
    }

    private int _decelerationDelay = 1;
    public int DecelerationDelay
    {
        get => _decelerationDelay;
        set
        {
            _decelerationDelay = value;
            OnPropertyChanged(nameof(DecelerationDelay));
        }
    }

    private int _accelerationDcrReduction = 1;
    public int AccelerationDcrReduction
    {
        get => _accelerationDcrReduction;
        set
        {
            _accelerationDcrReduction = value;
            OnPropertyChanged(nameof(AccelerationDcrReduction));
        }
    }

    private int _decelerationDcrReduction = 1;
    public int DecelerationDcrReduction
    {
        get => _decelerationDcrReduction;
        set
        {
            _decelerationDcrReduction = value;
            OnPropertyChanged(nameof(DecelerationDcrReduction));
        }
    }
    
    private int _logicInterval = 1000;
    public int LogicInterval
    {
        get => _logicInterval;
        set
        {
            _logicInterval = value;
            OnPropertyChanged(nameof(LogicInterval));
        }
    }

    private int _uiUpdateInterval = 500;
    public int UiUpdateInterval
    {
        get => _uiUpdateInterval;
        set
        {
            _uiUpdateInterval = value;
            OnPropertyChanged(nameof(UiUpdateInterval));
        }
    }

    private bool _isLegion;
    public bool IsLegion
    {
        get => _isLegion;
        set
        {
            _isLegion = value;
            OnPropertyChanged(nameof(IsLegion));
        }
    }

    private float _legionLowTempThreshold;
    public float LegionLowTempThreshold
    {
        get => _legionLowTempThreshold;
        set
        {
            _legionLowTempThreshold = value;
            OnPropertyChanged(nameof(LegionLowTempThreshold));
        }
    }

    private byte _ecAddrPort = 0x4E;
    public byte EcAddrPort
    {
        get => _ecAddrPort;
        set
        {
            // Raises two notifications because EcAddrPortHex is computed from this value and has
            // no field of its own.
            if (_ecAddrPort != value)
            {
                _ecAddrPort = value;
                OnPropertyChanged(nameof(EcAddrPort));
                OnPropertyChanged(nameof(EcAddrPortHex));
            }
        }
    }

    private byte _ecDataPort = 0x4F;
    public byte EcDataPort
    {
        get => _ecDataPort;
        set
        {
            if (_ecDataPort != value)
            {
                _ecDataPort = value;
                OnPropertyChanged(nameof(EcDataPort));
                OnPropertyChanged(nameof(EcDataPortHex));
            }
        }
    }

    public string EcAddrPortHex
    {
        // Always two uppercase digits, so 10 shows as 0x0A.
        get => $"0x{EcAddrPort:X2}";
        set
        {
            try
            {
                // Blank input is ignored; an optional "0x" or "0X" prefix and surrounding spaces
                // are stripped, so " 0x4e " parses to 0x4E.
                if (string.IsNullOrWhiteSpace(value)) return;
                string cleanValue = value.Trim();
                if (cleanValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    cleanValue = cleanValue.Substring(2);
                // Non-hex text or a value above 0xFF, such as "1FF", throws inside the try and is
                // swallowed, so the port keeps its previous value.
                EcAddrPort = byte.Parse(cleanValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }
    }

    public string EcDataPortHex
    {
        get => $"0x{EcDataPort:X2}";
        set
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                string cleanValue = value.Trim();
                if (cleanValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    cleanValue = cleanValue.Substring(2);
                // Same parsing rules as EcAddrPortHex, applied to the data port.
                EcDataPort = byte.Parse(cleanValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// These names match the keys that Settings seeds in FanConfigs.
    /// </summary>
    public FanConfigViewModel CpuFanConfig { get; set; } = new FanConfigViewModel { Name = "CPU Fan" };
    public FanConfigViewModel GpuFanConfig { get; set; } = new FanConfigViewModel { Name = "GPU Fan" };
    public FanConfigViewModel SysFanConfig { get; set; } = new FanConfigViewModel { Name = "System Fan" };

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
