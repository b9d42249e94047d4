/*
 * Describes input passed to an agent as one record for key, pointer or release events, whose
 * factories fill the fields a kind does not use with zeros and Move, plus a record of injection
 * counts and the last error code.
 */
namespace SynoVo.Core;

public enum AgentInputKind { Key, Pointer, Release }
public enum AgentPointerAction { Move, LeftDown, LeftUp, RightDown, RightUp, Wheel, Activate, Snapshot }

public sealed record AgentInput(
    AgentInputKind Kind,
    int VirtualKey,
    bool Down,
    double X,
    double Y,
    AgentPointerAction Action,
    int Button,
    int Delta)
{
    public static AgentInput Key(int virtualKey, bool down) =>
        new(AgentInputKind.Key, virtualKey, down, 0, 0, AgentPointerAction.Move, 0, 0);

    /// <summary>
    /// Coordinates are clamped into 0..1, so x 1.4 becomes 1 and y -0.2 becomes 0.
    /// </summary>
    public static AgentInput Pointer(
        double x, double y, AgentPointerAction action, int button, int delta) =>
        new(AgentInputKind.Pointer, 0, false, Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1),
            action, button, delta);

    public static AgentInput Release() =>
        new(AgentInputKind.Release, 0, false, 0, 0, AgentPointerAction.Move, 0, 0);
}

public sealed record AgentStats(long Injected, long Failed, int LastError);
