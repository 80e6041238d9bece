/*
 * Refreshes a LibreHardwareMonitor tree: the computer traverses its hardware, each hardware item
 * updates itself and then recurses into sub-hardware. Sensors and parameters need no visit because
 * updating their hardware refreshes them.
 */
using LibreHardwareMonitor.Hardware;

namespace UniversalFanControl.Lib.Generic.Utils;

public class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer)
    {
        computer.Traverse(this);
    }
    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (IHardware subHardware in hardware.SubHardware)
        {
            subHardware.Accept(this);
        }
    }
    public void VisitSensor(ISensor sensor) { }
    public void VisitParameter(IParameter parameter) { }
}
