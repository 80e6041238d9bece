/*
 * Routes every embedded-controller register access through one background worker thread, after
 * claiming a machine-wide named mutex and starting the PawnIO driver. InitiliazeFanControl must
 * succeed before any access, because it takes the mutex, initializes PawnIO and starts the worker.
 * Public reads and writes wrap a register in an EcOperation, enqueue it and block on its
 * completion event until the worker has done the port access. Cleanup undoes the setup by stopping
 * the worker, releasing the mutex and closing the driver.
 */
using System.Collections.Concurrent;
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.PawnIO;
using UniversalFanControl.Lib.Generic.Utils;

namespace UniversalFanControl.Lib;

public class FanControl : IDisposable
{
    /// <summary>
    /// Holds pending operations, which EcWorkerLoop takes one at a time while each caller waits for
    /// its own to finish.
    /// </summary>
    private readonly BlockingCollection<EcOperation> _ecQueue = new BlockingCollection<EcOperation>();
    private Thread? _ecWorkerThread;
    private volatile bool _ecWorkerRunning;

    /// <summary>
    /// Static, so all instances in the process share one handle; the Global prefix makes the name
    /// visible across Windows sessions.
    /// </summary>
    private static Mutex? _ecMutex;
    private const string EcMutexName = "Global\\UniversalFanControl_EcAccessMutex";
    /// <summary>
    /// True only while this process owns the mutex; IsInitialized and Cleanup both depend on it.
    /// </summary>
    private bool _hasMutex;

    // EC Ports (Standard: 0x4E/0x4F for ITE)
    public byte EcAddrPort { get; set; } = 0x4E;
    public byte EcDataPort { get; set; } = 0x4F;

    private bool _disposed;

    public bool InitiliazeFanControl()
    {
        Logger.Info("Initializing FanControl Hardware Layer...");

        // Initialize EC Mutex
        try 
        {
            _ecMutex = new Mutex(false, EcMutexName);
            // Waits up to 5 seconds for another holder to release the mutex before giving up.
            _hasMutex = _ecMutex.WaitOne(5000);
            if (!_hasMutex)
            {
                Logger.Error("Failed to acquire EC mutex. Another instance is likely running.");
                _ecMutex.Dispose();
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
            // A holder that ended without releasing hands the mutex to this wait.
            _hasMutex = true;
        }
        catch (Exception ex)
        {
            Logger.Error("Mutex initialization failed", ex);
            return false; 
        }

        // Initialize Driver
        PawnIO.Initialize();

        if (!PawnIO.IsInitialized)
        {
            Logger.Error("PawnIO failed to initialize.");
            return false;
        }

        StartEcWorker();

        Logger.Info("Hardware Layer Initialized successfully.");
        return true;
    }

    private void EcWorkerLoop()
    {
        Logger.Info("EC Worker Thread started.");
        // The loop also ends when Take throws after CompleteAdding, which is how Cleanup wakes a
        // worker blocked on an empty queue.
        while (_ecWorkerRunning)
        {
            EcOperation? op = null;
            try
            {
                op = _ecQueue.Take();
                switch (op.Type)
                {
                    case EcOperationType.Read:
                        op.ReadResult = PawnIO.DirectEcRead(EcAddrPort, EcDataPort, op.Register);
                        break;
                    case EcOperationType.Write:
                        PawnIO.DirectEcWrite(EcAddrPort, EcDataPort, op.Register, op.WriteValue);
                        break;
                }
                // Keeps at least 5 ms between consecutive port accesses.
                Thread.Sleep(5);
            }
            catch (InvalidOperationException) { break; } // CompleteAdding called
            catch (Exception ex) { Logger.Error("EC Worker error", ex); }
            // A failed access releases its caller too; a read then gives 0.
            finally { op?.CompletionEvent.Set(); }
        }
    }

    public int GetFanRpm(ushort fanLowReg, ushort fanHighReg)
    {
        byte lowByte = QueueEcRead(fanLowReg);
        byte highByte = QueueEcRead(fanHighReg);
        // For example, low 0x10 and high 0x02 give count 0x0210 = 528, and 2156250 / 528 = 4083
        // after integer division.
        ushort count = (ushort)(highByte << 8 | lowByte);

        // Guards the division below, so a zero count reads as 0 RPM.
        if (count == 0)
            return 0;

        return 2156250 / count;
    }

    public void SetFanPwm(ushort dcrReg, byte value)
    {
        QueueEcWrite(dcrReg, value);
    }

    public void SetRegister(ushort reg, byte value)
    {
        QueueEcWrite(reg, value);
    }
    
    public byte GetCtr(ushort ctrReg)
    {
        return QueueEcRead(ctrReg);
    }

    public bool IsInitialized()
    {
        return PawnIO.IsInitialized && _hasMutex;
    }

    private byte QueueEcRead(ushort reg)
    {
        // Before initialization, or once the driver or mutex is gone, reads return 0 without
        // queuing anything.
        if (!IsInitialized()) return 0;
        var op = new EcOperation { Type = EcOperationType.Read, Register = reg };
        _ecQueue.Add(op);
        // Blocks until the worker sets the event, which its finally block does even when the
        // access throws.
        op.CompletionEvent.Wait();
        return op.ReadResult;
    }

    private void QueueEcWrite(ushort reg, byte value)
    {
        if (!IsInitialized()) return;
        var op = new EcOperation { Type = EcOperationType.Write, Register = reg, WriteValue = value };
        _ecQueue.Add(op);
        op.CompletionEvent.Wait();
    }

    private void StartEcWorker()
    {
        _ecWorkerRunning = true;
        _ecWorkerThread = new Thread(EcWorkerLoop) { IsBackground = true, Name = "ECWorker" };
        _ecWorkerThread.Start();
    }

    public void Cleanup()
    {
        // Calls after the first one do nothing.
        if (_disposed) return;
        Logger.Info("Cleaning up FanControl resources...");
        
        // The flag and CompleteAdding stop the loop, and Join gives the worker up to 1 second to
        // finish before the mutex and driver are released.
        _ecWorkerRunning = false;
        _ecQueue.CompleteAdding();
        _ecWorkerThread?.Join(1000);

        // ReleaseMutex throws when the calling thread does not own the mutex, so it is called only
        // after a successful acquisition.
        if (_hasMutex)
        {
            _ecMutex?.ReleaseMutex();
        }
        _ecMutex?.Dispose();

        if (PawnIO.IsInitialized)
        {
            PawnIO.Close();
        }
        _disposed = true;
    }

    public void Dispose()
    {
        Cleanup();
        GC.SuppressFinalize(this);
    }
}
