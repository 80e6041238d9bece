/*
 * Runs one fan. A background control loop refreshes the sensors, reads the chosen temperature and
 * the fan RPM, and passes the temperature through a FanCurveController, which is built from the
 * editable curve nodes and the hysteresis settings. It writes the resulting PWM byte to the fan's
 * register through FanControl. A second loop copies the last readings into display strings and
 * raises UiUpdateNeeded. Edits to the nodes are clamped against their neighbours, and each curve
 * change replaces the controller. Both loops share _isRunning, _lastTemp, _lastRealRpm and
 * CurrentPwmByte, and StopLoop ends both; curves and thresholds round-trip through JSON files.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq;
using System.Runtime;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.Sensors;
using UniversalFanControl.Lib.Generic.Utils;
#pragma warning disable CA1416

namespace UniversalFanControl.Lib.View
{
    public class FanViewModel : INotifyPropertyChanged
    {
        private const double DefaultKickstartPwm = 50.0;
        
        // Events
        public event Action<FanViewModel, float, int, byte, byte>? UiUpdateNeeded;
        
        // Services
        private readonly ISensorsProvider _sensors;
        /// <summary>
        /// Reads the CTR value, reads the RPM register pair and writes the PWM register;
        /// ControlLoop checks IsInitialized before its RPM read and its PWM write.
        /// </summary>
        private readonly FanControl _writer;
        /// <summary>
        /// Replaced as a whole by InitializeController and RebuildController, while ControlLoop
        /// reads and updates it on every iteration.
        /// </summary>
        private FanCurveController _fanController;
        
        // State
        public string Name { get; set; }
        /// <summary>
        /// Set only in the constructor; GetTemperatureForSource switches on it on each control
        /// iteration.
        /// </summary>
        private TemperatureSource _temperatureSource;
        
        // Registers (EC)
        private byte _ctrValue; // The resolution read from the CTR register
        
        // Curve Data
        public ObservableCollection<CurveNode> CurveNodes { get; } = new ObservableCollection<CurveNode>();

        // Selection Support
        private CurveNode? _selectedNode;
        /// <summary>
        /// Also raises IsPointSelected, because that property is computed from this one and has no
        /// notification of its own.
        /// </summary>
        public CurveNode? SelectedNode
        {
            get => _selectedNode;
            set
            {
                if (_selectedNode != value)
                {
                    _selectedNode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsPointSelected));
                }
            }
        }
        public bool IsPointSelected => SelectedNode != null;

        // Hysteresis Properties
        public int[] RampUpThresholds { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Both threshold arrays, like the two DCR reductions below, are copied into the config
        /// only when the controller is rebuilt, so assigning them alone does not change the running
        /// curve logic.
        /// </summary>
        public int[] RampDownThresholds { get; set; } = Array.Empty<int>();
        
        // DCR-based hysteresis settings
        public int AccelerationDcrReduction { get; set; }
        public int DecelerationDcrReduction { get; set; }
        
        // Update interval (in milliseconds)
        private int _updateInterval = 500;
        public int UpdateInterval 
        { 
            get => _updateInterval; 
            set 
            { 
                // Clamped to at least 50 ms, so 10 becomes 50; both loops read the value again
                // before each delay, so a change applies from the next pass.
                _updateInterval = Math.Max(50, value);
                OnPropertyChanged();
            } 
        }
        
        // UI Update interval (in milliseconds)
        private int _uiUpdateInterval = 500;
        public int UiUpdateInterval 
        { 
            get => _uiUpdateInterval; 
            set 
            { 
                _uiUpdateInterval = Math.Max(50, value);
                OnPropertyChanged();
            } 
        }
        
        // Forced Minimum Index
        private int _forcedMinIndex;
        /// <summary>
        /// Passed to FanCurveController.Update on every control iteration as a lower bound for the
        /// index.
        /// </summary>
        public int ForcedMinIndex { get => _forcedMinIndex; set { _forcedMinIndex = value; OnPropertyChanged(); } }

        // Memory Addresses (Per Fan Config)
        public int PwmRegister { get; set; }
        public int RpmRegisterLow { get; set; }
        public int RpmRegisterHigh { get; set; }
        
        private int _criticalTemp;


        /// <summary>
        /// A changed value rebuilds the controller at once and also rereads the CTR value.
        /// </summary>
        public int CriticalTemp
        {
            get => _criticalTemp;
            set { 
                if (_criticalTemp != value) { 
                    _criticalTemp = value; 
                    OnPropertyChanged(); 
                    InitializeController(); 
                } 
            }
        }

        // Helper for UI binding
        public string RegisterAddressHex
        {
            // Four uppercase hex digits with no prefix, so 0x4A shows as "004A".
            get => $"{PwmRegister:X4}";
            set
            {
                // A leading "0x" is stripped, so "0x00C4" parses to 196; text that does not parse
                // leaves PwmRegister unchanged.
                if (int.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, null, out int address))
                {
                    PwmRegister = address;
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Fire-and-forget: the task is not kept, and exceptions inside the loop body are swallowed
        /// there.
        /// </summary>
        public void StartUiLoop()
        {
            _ = Task.Run(UiLoop);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so PropertyChanged and UiUpdateNeeded are raised off the
        /// UI thread and subscribers must marshal to it themselves.
        /// </summary>
        private async Task UiLoop()
        {
            while (_isRunning)
            {
                try 
                {
                    // Update display properties
                    DisplayTemp = _lastTemp.ToString("F1");
                    ActualRpmDisplay = _lastRealRpm.ToString();
                    // The event also carries _ctrValue so subscribers can turn the PWM byte into a
                    // percentage.
                    CurrentPwmDisplay = $"{CurrentPwmByte}";

                    // Fire event for subscribers
                    UiUpdateNeeded?.Invoke(this, _lastTemp, _lastRealRpm, (byte)CurrentPwmByte, _ctrValue);
                }
                catch { }

                await Task.Delay(UiUpdateInterval); // Adjustable refresh rate
            }
        }

        // UI Properties
        private string _displayTemp = "--";
        public string DisplayTemp
        {
            get => _displayTemp;
            set { _displayTemp = value; OnPropertyChanged(); }
        }

        private string _actualRpmDisplay = "--";
        public string ActualRpmDisplay
        {
            get => _actualRpmDisplay;
            set { _actualRpmDisplay = value; OnPropertyChanged(); }
        }

        private string _currentPwmDisplay = "--";
        public string CurrentPwmDisplay
        {
            get => _currentPwmDisplay;
            set { _currentPwmDisplay = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Set only after a real write in ControlLoop; when Update returns null it keeps its last
        /// value.
        /// </summary>
        private int _currentPwmByte; // Used to calculate %
        public int CurrentPwmByte
        {
            get => _currentPwmByte;
            set { _currentPwmByte = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Gives 0 while no controller exists, and raises no change notification when the
        /// controller's index moves.
        /// </summary>
        public int CalculatedIndex => _fanController?.CalculatedIndex ?? 0;

        /// <summary>
        /// Starts true and is only ever set to false in this class, so a loop started after
        /// StopLoop exits at once.
        /// </summary>
        private bool _isRunning = true;

        /// <summary>
        /// Fields are assigned before the curve and controller are set up, because CreateConfig
        /// reads them; the intervals go through their property setters so the 50 ms floor applies.
        /// </summary>
        public FanViewModel(string name, int pwmReg, int rpmLow, int rpmHigh, int criticalTemp, 
                           ISensorsProvider sensors, FanControl writer, 
                           TemperatureSource temperatureSource = TemperatureSource.Cpu,
                           int accelerationDcrReduction = 1, int decelerationDcrReduction = 2,
                           int updateInterval = 1000, int uiUpdateInterval = 500, 
                           int[]? rampUpThresholds = null, int[]? rampDownThresholds = null)
        {
            Name = name;
            _sensors = sensors;
            _writer = writer;
            _temperatureSource = temperatureSource;
            
            PwmRegister = pwmReg;
            RpmRegisterLow = rpmLow;
            RpmRegisterHigh = rpmHigh;
            // The field is set directly so the CriticalTemp setter does not build a controller
            // before the curve exists.
            _criticalTemp = criticalTemp;
            UpdateInterval = updateInterval;
            UiUpdateInterval = uiUpdateInterval;
            // Ensure they are never null
            RampUpThresholds = rampUpThresholds ?? Array.Empty<int>();
            RampDownThresholds = rampDownThresholds ?? Array.Empty<int>();
            AccelerationDcrReduction = accelerationDcrReduction;
            DecelerationDcrReduction = decelerationDcrReduction;

            // Initialize commands
            AddPointCommand = new RelayCommand(_ => AddPoint());
            RemovePointCommand = new RelayCommand(RemovePoint);

            // The curve must exist before InitializeController, because the new controller
            // receives CurveNodes through SetCurve.
            InitializeCurve();
            InitializeController();
        }

        // Load a default curve
        private void InitializeCurve()
        {
            // Default curve: fan off up to 45 °C, rising to 40% at 50 °C, and full speed from 90
            // °C.
            CurveNodes.Clear();
            CurveNodes.Add(new CurveNode { Temperature = 40, TargetPercent = 0 });
            CurveNodes.Add(new CurveNode { Temperature = 45, TargetPercent = 0 });
            CurveNodes.Add(new CurveNode { Temperature = 50, TargetPercent = 40 });
            CurveNodes.Add(new CurveNode { Temperature = 60, TargetPercent = 55 });
            CurveNodes.Add(new CurveNode { Temperature = 70, TargetPercent = 70 });
            CurveNodes.Add(new CurveNode { Temperature = 80, TargetPercent = 85 });
            CurveNodes.Add(new CurveNode { Temperature = 90, TargetPercent = 100 });
            CurveNodes.Add(new CurveNode { Temperature = 100, TargetPercent = 100 });
            
            // Subscribe to node property changes to update curve and enforce constraints
            foreach (var node in CurveNodes)
            {
                node.PropertyChanged += OnNodePropertyChanged;
            }
            // Subscribed after the defaults are added, so those adds do not trigger a rebuild
            // before InitializeController has read the CTR value; only the constructor calls this
            // method.
            CurveNodes.CollectionChanged += (s, e) =>
            {
                // Sync PropertyChanged subscriptions on collection modification
                if (e.NewItems != null)
                {
                    foreach (CurveNode node in e.NewItems)
                        node.PropertyChanged += OnNodePropertyChanged;
                }
                if (e.OldItems != null)
                {
                    foreach (CurveNode node in e.OldItems)
                        node.PropertyChanged -= OnNodePropertyChanged;
                }

                // Any add or remove rebuilds the controller, so an import of eight nodes rebuilds
                // it once for the clear and once for each add.
                RebuildController();
            };
        }

        /// <summary>
        /// Keeps the curve ordered by clamping an edited node between its neighbours. With nodes at
        /// 50, 60 and 70 °C, moving the middle node to 75 sets it back to 70; the first and last
        /// nodes are bounded by 0 and 120 °C, or 0 and 100%.
        /// </summary>
        private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not CurveNode node) return;

            // Enforce monotonic constraints: temperature increases, PWM percent increases
            if (e.PropertyName == nameof(CurveNode.Temperature))
            {
                int idx = CurveNodes.IndexOf(node);
                // A node that is no longer in the collection gives -1, and the handler returns
                // without rebuilding.
                if (idx < 0) return;

                float prevTemp = idx > 0 ? CurveNodes[idx - 1].Temperature : 0f;
                float nextTemp = idx < CurveNodes.Count - 1 ? CurveNodes[idx + 1].Temperature : 120f;

                if (node.Temperature < prevTemp) node.Temperature = prevTemp;
                if (node.Temperature > nextTemp) node.Temperature = nextTemp;
            }
            else if (e.PropertyName == nameof(CurveNode.TargetPercent))
            {
                int idx = CurveNodes.IndexOf(node);
                if (idx < 0) return;

                int prevPct = idx > 0 ? CurveNodes[idx - 1].TargetPercent : 0;
                int nextPct = idx < CurveNodes.Count - 1 ? CurveNodes[idx + 1].TargetPercent : 100;

                if (node.TargetPercent < prevPct) node.TargetPercent = prevPct;
                if (node.TargetPercent > nextPct) node.TargetPercent = nextPct;
            }

            // Reached for any other property name too, so every node change rebuilds the
            // controller.
            RebuildController();

        }

        public ICommand AddPointCommand { get; private set; }
        public ICommand RemovePointCommand { get; private set; }

        /// <summary>
        /// The new node sits 5 °C above the last one, capped at 100, with the same percentage;
        /// after 90 °C at 100% it adds 95 °C at 100%. An empty curve gets 50 °C at 50%. The add
        /// triggers a rebuild through CollectionChanged.
        /// </summary>
        private void AddPoint()
        {
            var lastNode = CurveNodes.LastOrDefault();
            float newTemp = lastNode != null ? Math.Min(lastNode.Temperature + 5, 100) : 50;
            int newPercent = lastNode?.TargetPercent ?? 50;
            
            CurveNodes.Add(new CurveNode { Temperature = newTemp, TargetPercent = newPercent });
        }

        private void RemovePoint(object parameter)
        {
            // Keeps at least two nodes, and ignores a parameter that is not a CurveNode.
            if (parameter is CurveNode node && CurveNodes.Count > 2)
            {
                CurveNodes.Remove(node);
            }
        }

        private void InitializeController()
        {
            // Read first because CreateConfig uses _ctrValue as MaxPwm.
            _ctrValue = _writer.GetCtr(0x1801);

            _fanController = new FanCurveController(CreateConfig(), msg => Logger.Debug($"[{Name} Engine] {msg}"));
            _fanController.SetCurve(CurveNodes);
        }

        /// <summary>
        /// Same as InitializeController but keeps the cached CTR value, so node edits do not touch
        /// the register.
        /// </summary>
        private void RebuildController()
        {
            _fanController = new FanCurveController(CreateConfig(), msg => Logger.Debug($"[{Name} Engine] {msg}"));
            _fanController.SetCurve(CurveNodes);
        }

        /// <summary>
        /// Takes a snapshot of the current settings; later changes to them reach the controller
        /// only through another rebuild.
        /// </summary>
        private FanCurveConfig CreateConfig()
        {
            return new FanCurveConfig
            {
                CriticalTemp = CriticalTemp,
                MaxPwm = _ctrValue,
                KickstartPwm = DefaultKickstartPwm, // 50% Force
                AccelerationDcrReduction = AccelerationDcrReduction,
                DecelerationDcrReduction = DecelerationDcrReduction,
                RampUpThresholds = RampUpThresholds,
                RampDownThresholds = RampDownThresholds
            };
        }

        public void ExportCurve(string filePath)
        {
            try
            {
                // Written under the keys CurveNodes, RampUpThresholds and RampDownThresholds,
                // which ImportCurve reads back.
                var data = new 
                {
                    CurveNodes = CurveNodes.ToList(),
                    RampUpThresholds = RampUpThresholds,
                    RampDownThresholds = RampDownThresholds
                };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to export the curve of {Name}", ex);
                // Logged and then rethrown, so the caller still sees the failure.
                throw;
            }
        }

        public void ImportCurve(string filePath)
        {
            try
            {
                // A missing file does nothing and raises no error.
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    dynamic? data = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                    // The whole file is read before anything is replaced, so a file that cannot be
                    // read leaves the curve and the thresholds as they were.
                    List<CurveNode>? nodes = null;
                    // A file without CurveNodes keeps the current curve.
                    if (data?.CurveNodes != null)
                    {
                        nodes = new List<CurveNode>();
                        foreach (var node in data.CurveNodes)
                        {
                            nodes.Add(new CurveNode 
                            { 
                                Temperature = (float)node.Temperature, 
                                TargetPercent = (int)node.TargetPercent 
                            });
                        }
                    }
                    
                    // A missing key keeps the current array; a key whose value converts to null
                    // gives an empty array.
                    int[] rampUpThresholds = data?.RampUpThresholds != null
                        ? data.RampUpThresholds.ToObject<int[]>() ?? Array.Empty<int>() : RampUpThresholds;
                    int[] rampDownThresholds = data?.RampDownThresholds != null
                        ? data.RampDownThresholds.ToObject<int[]>() ?? Array.Empty<int>() : RampDownThresholds;

                    if (nodes != null)
                    {
                        CurveNodes.Clear();
                        foreach (var node in nodes)
                            CurveNodes.Add(node);
                    }
                    RampUpThresholds = rampUpThresholds;
                    RampDownThresholds = rampDownThresholds;

                    // Rebuilds with the new thresholds and rereads the CTR value.
                    InitializeController();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to import a curve into {Name}", ex);
                throw;
            }
        }

        public void StartLoop()
        {
            // Fire-and-forget, like StartUiLoop; errors inside an iteration are caught and logged
            // by the loop itself.
            _ = Task.Run(ControlLoop);
        }

        public void StopLoop()
        {
            _isRunning = false;
        }

        /// <summary>
        /// Each pass refreshes the sensors, reads the temperature and RPM, syncs the curve, asks
        /// the controller for a PWM byte, writes it, and then waits UpdateInterval.
        /// </summary>
        private async Task ControlLoop()
        {
            while (_isRunning)
            {
                try 
                {
                    Logger.Debug($"Starting control loop iteration for {Name}");
                    await _sensors.UpdateAsync();

                    float rawTemp = GetTemperatureForSource();
                    // Handle invalid temp (sentinel value)
                    if (rawTemp < 0) rawTemp = 0;
                    Logger.Debug($"{Name}: Temperature = {rawTemp}°C");

                    int rawRpm = 0;
                    // RPM stays 0 while the writer is missing or not initialized.
                    if (_writer != null && _writer.IsInitialized()) {
                        rawRpm = _writer.GetFanRpm((ushort)RpmRegisterLow, (ushort)RpmRegisterHigh);
                    }
                    Logger.Debug($"{Name}: RPM = {rawRpm}");

                    // Used only for the log line; Update receives _forcedMinIndex itself.
                    int effectiveIndex = Math.Max(_fanController?.CalculatedIndex ?? 0, _forcedMinIndex); 
                    Logger.Debug($"{Name}: Calculated index = {_fanController?.CalculatedIndex ?? 0}, Forced min index = {_forcedMinIndex}, Effective index = {effectiveIndex}");
                    
                    // Pushed on every pass so node edits from the UI reach the controller even
                    // between rebuilds.
                    if (_fanController != null) _fanController.SetCurve(CurveNodes); // Sync curve points from UI
                    // Null either when no controller exists or when Update declines to change the
                    // fan.
                    byte? baseTargetPwm = _fanController?.Update(rawTemp, _forcedMinIndex);
                    
                    // No write happens, and CurrentPwmByte keeps its previous value, but the
                    // temperature and RPM shown still update.
                    if (!baseTargetPwm.HasValue)
                    {
                        Logger.Debug($"{Name}: [Legion Mode] Update returned NULL. Skipping fan write.");
                        
                        // Still update display values
                        _lastTemp = rawTemp;
                        _lastRealRpm = rawRpm;
                        
                        Logger.Debug($"Completed control loop iteration for {Name} (SKIPPED WRITE), delaying {UpdateInterval}ms");
                        await Task.Delay(UpdateInterval);
                        continue;
                    }
                    
                    byte targetPwm = baseTargetPwm.Value;
                    Logger.Debug($"{Name}: [Legion Mode] Update returned {targetPwm}. Writing to fan.");

                    // Float division, so a PWM of 100 with a CTR of 200 logs 50.0%, and a CTR of 0
                    // logs Infinity or NaN instead of throwing.
                    Logger.Debug($"{Name}: Setting PWM to {targetPwm} ({(float)targetPwm / _ctrValue * 100f:F1}%)");
                    
                    if (_writer != null && _writer.IsInitialized()) 
                    {
                        // The register number is cast to ushort for the EC write.
                        _writer.SetFanPwm((ushort)PwmRegister, targetPwm);
                    }

                    // Logging/UI Updates
                    _lastTemp = rawTemp;
                    _lastRealRpm = rawRpm;
                    CurrentPwmByte = targetPwm;
                }
                catch (Exception ex)
                {
                    // The error is only logged; the loop still delays and tries again.
                    Logger.Error($"Error in control loop for {Name}", ex);
                }
                
                Logger.Debug($"Completed control loop iteration for {Name}, delaying {UpdateInterval}ms");
                await Task.Delay(UpdateInterval);
            }
            // Reached after StopLoop, once the current delay has ended.
            Logger.Info($"Control loop stopped for {Name}");
        }

        private float GetTemperatureForSource()
        {
            // Any other source value falls back to the CPU temperature.
            return _temperatureSource switch
            {
                TemperatureSource.Cpu => _sensors.GetCpuTemperature(),
                TemperatureSource.Gpu => _sensors.GetGpuTemperature(),
                TemperatureSource.Memory => _sensors.GetMemoryTemperature(),
                _ => _sensors.GetCpuTemperature()
            };
        }

        /// <summary>
        /// Written by ControlLoop and read by UiLoop.
        /// </summary>
        private float _lastTemp;
        private int _lastRealRpm;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
