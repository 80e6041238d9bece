/*
 * Runs FanCurveController over a five-level curve with MaxPwm 200, critical temperature 90 and
 * kickstart 50 %, checking level hysteresis, the forced minimum, the critical jump, stepped
 * ramping, kickstart and the null answers.
 */
using UniversalFanControl.Lib.Generic.Api;
using UniversalFanControl.Lib.Generic.Utils;

namespace Tests;

public class FanCurveControllerTests
{
    // Levels 0-4 at 40, 50, 60, 70 and 80 °C; with MaxPwm 200 their targets are 0, 80, 120, 160, 200.
    private static readonly CurveNode[] Curve =
    [
        new() { Temperature = 40, TargetPercent = 0 },
        new() { Temperature = 50, TargetPercent = 40 },
        new() { Temperature = 60, TargetPercent = 60 },
        new() { Temperature = 70, TargetPercent = 80 },
        new() { Temperature = 80, TargetPercent = 100 },
    ];

    private static FanCurveController Controller(int acceleration = 1, int deceleration = 1, int[]? rampUp = null, int[]? rampDown = null)
    {
        var controller = new FanCurveController(new FanCurveConfig
        {
            CriticalTemp = 90,
            MaxPwm = 200,
            KickstartPwm = 50,
            AccelerationDcrReduction = acceleration,
            DecelerationDcrReduction = deceleration,
            RampUpThresholds = rampUp ?? [],
            RampDownThresholds = rampDown ?? []
        }, _ => { });
        controller.SetCurve(Curve);
        return controller;
    }

    [Theory]
    [InlineData(new int[0], new int[0], new[] { 65f, 55f, 50f, 49.9f }, new[] { 2, 1, 1, 0 })]
    [InlineData(new[] { 0, 52, 62 }, new[] { 0, 45, 55 }, new[] { 51f, 52f, 46f, 61f, 63f, 56f, 54f, 44f }, new[] { 0, 1, 1, 1, 2, 2, 1, 0 })]
    public void LevelClimbsAtRampUpAndDescendsBelowRampDown(int[] rampUp, int[] rampDown, float[] temperatures, int[] levels)
    {
        var controller = Controller(rampUp: rampUp, rampDown: rampDown);
        Assert.Equal(levels, temperatures.Select(t => { controller.Update(t, 0); return controller.CalculatedIndex; }).ToArray());
    }

    [Fact]
    public void ForcedMinimumRaisesTheLevelUsedWithinTheCurve()
    {
        var controller = Controller();
        // At 45 the computed level stays 0 but level 2 is used: its target of 120 is reached in
        // one step and lies above the kickstart of 100; a forced minimum of 99 clamps to level 4.
        Assert.Equal((byte?)120, controller.Update(45, 2));
        Assert.Equal(0, controller.CalculatedIndex);
        Assert.Equal((byte?)200, controller.Update(45, 99));
    }

    [Fact]
    public void CriticalTemperatureWritesMaxPwmAtOnce()
    {
        Assert.Equal((byte?)200, Controller(acceleration: 10).Update(90, 0));
    }

    [Fact]
    public void PwmStepsByTheReductionsAndJumpsBelowOne()
    {
        var halving = Controller(acceleration: 2, deceleration: 2);
        // Each step is ceil(gap/2): from 0 the PWM goes to 100, 150 and 175 toward 200, then down
        // by 88 to 87 and by 44 to 43. A reduction of 0 counts as 1, so the PWM jumps straight to
        // its target.
        Assert.Equal(new byte?[] { 100, 150, 175, 87, 43 }, new[] { 85f, 85, 85, 45, 45 }.Select(t => halving.Update(t, 0)).ToArray());
        var jumping = Controller(acceleration: 0, deceleration: 0);
        Assert.Equal(new byte?[] { 200, 0 }, new[] { 85f, 45 }.Select(t => jumping.Update(t, 0)).ToArray());
    }

    [Fact]
    public void StoppedFanIsKickstartedThenComesDownToItsTarget()
    {
        var controller = Controller();
        // From a stopped fan, the target of 80 is raised to the kickstart of 100 and then steps
        // down to 80; after the fan stops at 45, it is kicked again.
        Assert.Equal(new byte?[] { 100, 80, 0, 100 }, new[] { 55f, 55, 45, 55 }.Select(t => controller.Update(t, 0)).ToArray());
    }

    [Fact]
    public void UnchangedPwmAndEmptyCurveAnswerNull()
    {
        var controller = Controller();
        Assert.Equal((byte?)120, controller.Update(65, 0));
        controller.SetCurve(Curve);
        Assert.Null(controller.Update(65, 0));
        controller.SetCurve([]);
        Assert.Null(controller.Update(65, 0));
    }
}
