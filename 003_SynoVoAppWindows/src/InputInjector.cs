using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SynoVo.Core;
using static SynoVo.App.Windows.Native;

namespace SynoVo.App.Windows;

/// <summary>
/// Plays the partner's keys and pointer into this desktop with SendInput and counts the outcome.
/// Used from one thread (the UI thread of HostSession).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InputInjector
{
    private static readonly int InputSize = Marshal.SizeOf<INPUT>();

    // AgentInput carries no scan code, so keys are tracked and sent by virtual key alone.
    private readonly InputTracker _held = new();

    public long Received { get; private set; }
    public long Injected { get; private set; }
    public long Failed { get; private set; }
    public int LastError { get; private set; }

    public void Inject(AgentInput input)
    {
        Received++;
        switch (input.Kind)
        {
            case AgentInputKind.Key:
                if (input.Down) _held.KeyDown(input.VirtualKey, 0);
                else _held.KeyUp(input.VirtualKey, 0);
                Send([Key(input.VirtualKey, input.Down)]);
                break;
            case AgentInputKind.Pointer:
                Send([Pointer(input)]);
                break;
            case AgentInputKind.Release:
                ReleaseKeys();
                break;
        }
    }

    /// <summary>Sends a key-up for every key still held; nothing when none is.</summary>
    public void ReleaseKeys()
    {
        var ups = _held.ReleaseAll().Select(key => Key(key.VirtualKey, false)).ToArray();
        if (ups.Length > 0) Send(ups);
    }

    private void Send(INPUT[] inputs)
    {
        // SendInput inserts nothing or a prefix; anything short of all of them counts as a failure.
        if (SendInput((uint)inputs.Length, inputs, InputSize) == inputs.Length)
        {
            Injected++;
            return;
        }
        Failed++;
        LastError = Marshal.GetLastPInvokeError();
    }

    private static INPUT Key(int virtualKey, bool down) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)virtualKey, dwFlags = down ? 0 : KEYEVENTF_KEYUP } },
    };

    /// <summary>
    /// Every pointer event also moves to its position, so a click lands where the viewer saw it.
    /// For a press or release the action only says down or up; Button (0 left, 1 right, 2 middle,
    /// 3 and 4 the X buttons) says which. For Wheel, Button 1 is the horizontal wheel.
    /// </summary>
    private static INPUT Pointer(AgentInput input)
    {
        var flags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE;
        uint data = 0;
        switch (input.Action)
        {
            case AgentPointerAction.LeftDown or AgentPointerAction.RightDown:
                flags |= Button(input.Button, true, out data);
                break;
            case AgentPointerAction.LeftUp or AgentPointerAction.RightUp:
                flags |= Button(input.Button, false, out data);
                break;
            case AgentPointerAction.Wheel:
                flags |= input.Button == 1 ? MOUSEEVENTF_HWHEEL : MOUSEEVENTF_WHEEL;
                // A negative delta goes as its two's complement, as mouseData expects.
                data = unchecked((uint)input.Delta);
                break;
        }
        return new INPUT
        {
            type = INPUT_MOUSE,
            u = new InputUnion
            {
                mi = new MOUSEINPUT
                {
                    // 0..1 over the primary screen becomes 0..65535.
                    dx = (int)Math.Round(input.X * 65535),
                    dy = (int)Math.Round(input.Y * 65535),
                    mouseData = data,
                    dwFlags = flags,
                },
            },
        };
    }

    private static uint Button(int button, bool down, out uint data)
    {
        data = button switch { 3 => XBUTTON1, 4 => XBUTTON2, _ => 0 };
        return button switch
        {
            1 => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
            2 => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
            3 or 4 => down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP,
            _ => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
        };
    }
}
