/*
 * Holds one fan's editable settings for data binding, raising PropertyChanged only when a value
 * really changes. The three register numbers also appear as hexadecimal text. Each hex getter
 * formats its integer, and each hex setter parses typed text back into the integer property. That
 * integer setter then announces both the number and its text form, so bound views stay in step
 * either way.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UniversalFanControl.Lib.View
{
    public class FanConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property, so changing it raises no PropertyChanged.
        /// </summary>
        public string Name { get; set; }

        private int _pwmRegister;
        public int PwmRegister
        {
            get => _pwmRegister;
            // Also raises the hex text's name, because that string is computed from this value and
            // would otherwise show a stale address.
            set { if (_pwmRegister != value) { _pwmRegister = value; OnPropertyChanged(); OnPropertyChanged(nameof(RegisterAddressHex)); } }
        }

        private int _rpmLowRegister;
        public int RpmLowRegister
        {
            get => _rpmLowRegister;
            set { if (_rpmLowRegister != value) { _rpmLowRegister = value; OnPropertyChanged(); OnPropertyChanged(nameof(RpmLowRegisterHex)); } }
        }

        private int _rpmHighRegister;
        public int RpmHighRegister
        {
            get => _rpmHighRegister;
            set { if (_rpmHighRegister != value) { _rpmHighRegister = value; OnPropertyChanged(); OnPropertyChanged(nameof(RpmHighRegisterHex)); } }
        }

        /// <summary>
        /// The defaults 1000, 500 and 90 apply to these settings until a setter changes them.
        /// </summary>
        private int _updateInterval = 1000;
        public int UpdateInterval
        {
            get => _updateInterval;
            set { if (_updateInterval != value) { _updateInterval = value; OnPropertyChanged(); } }
        }

        private int _uiUpdateInterval = 500;
        public int UiUpdateInterval
        {
            get => _uiUpdateInterval;
            set { if (_uiUpdateInterval != value) { _uiUpdateInterval = value; OnPropertyChanged(); } }
        }

        private int _criticalTemp = 90;
        public int CriticalTemp
        {
            get => _criticalTemp;
            set { if (_criticalTemp != value) { _criticalTemp = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string RegisterAddressHex
        {
            // Formats as at least four uppercase hex digits with a 0x prefix, so 78 becomes
            // "0x004E"; values above 0xFFFF print more digits.
            get => $"0x{PwmRegister:X4}";
            set
            {
                // Unparsable text such as "zz" or more than eight hex digits throws and is
                // swallowed, keeping the previous value; eight digits can parse as negative, so
                // "FFFFFFFF" gives -1.
                try
                {
                    // Blank or whitespace text leaves the register unchanged.
                    if (string.IsNullOrWhiteSpace(value)) return;
                    string cleaned = value.Trim();
                    // The prefix is stripped in either letter case because NumberStyles.HexNumber
                    // rejects it; " 0x1a " parses to 26.
                    if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        cleaned = cleaned.Substring(2);
                    }
                    // Assigning through the property means notifications fire only when the parsed
                    // value differs from the current one.
                    PwmRegister = int.Parse(cleaned, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                catch { /* Ignore parse errors */ }
            }
        }

        public string RpmLowRegisterHex
        {
            get => $"0x{RpmLowRegister:X4}";
            set
            {
                try
                {
                    // Follows the same parsing rules as RegisterAddressHex, here updating
                    // RpmLowRegister.
                    if (string.IsNullOrWhiteSpace(value)) return;
                    string cleaned = value.Trim();
                    if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        cleaned = cleaned.Substring(2);
                    }
                    RpmLowRegister = int.Parse(cleaned, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                catch { }
            }
        }

        public string RpmHighRegisterHex
        {
            get => $"0x{RpmHighRegister:X4}";
            set
            {
                try
                {
                    // Follows the same parsing rules as RegisterAddressHex, here updating
                    // RpmHighRegister.
                    if (string.IsNullOrWhiteSpace(value)) return;
                    string cleaned = value.Trim();
                    if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        cleaned = cleaned.Substring(2);
                    }
                    RpmHighRegister = int.Parse(cleaned, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                catch { }
            }
        }
    }
}
