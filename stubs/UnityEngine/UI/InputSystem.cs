// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .LowLevel), not the
// real package: one always-present Keyboard and Mouse whose state is set through StandIn* hooks and
// becomes visible at the input frame boundary (InputState.StandInBeginFrame, run by EngineLoop.Frame
// through EngineLoop.BeforeFrame).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>Non-generic base of every control.</summary>
    public abstract class InputControl
    {
        internal InputControl(string name) { }
        internal abstract void BeginFrame();
        internal abstract void ResetState();
    }

    /// <summary>A control with a value of type TValue.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name) : base(name) { }

        /// <summary>The current value.</summary>
        public abstract TValue ReadValue();

        internal abstract void SetValue(TValue value);
    }

    /// <summary>A button: pressed/released with per-frame edges.</summary>
    public class ButtonControl : InputControl<float>
    {
        readonly object gate = new object();
        bool held, pendingHeld, pendingDown, pendingUp, down, up;

        internal ButtonControl(string name) : base(name) { InputState.Register(this); }

        /// <summary>Held down this frame.</summary>
        public bool isPressed { get { lock (gate) return held; } }
        /// <summary>Went down in this frame.</summary>
        public bool wasPressedThisFrame { get { lock (gate) return down; } }
        /// <summary>Went up in this frame.</summary>
        public bool wasReleasedThisFrame { get { lock (gate) return up; } }

        /// <summary>1 while held, else 0.</summary>
        public override float ReadValue() => isPressed ? 1f : 0f;

        internal override void SetValue(float value) { if (value >= 0.5f) StandInPress(); else StandInRelease(); }

        /// <summary>Stand-in only: presses the button; seen from the next frame boundary on.</summary>
        public void StandInPress() { lock (gate) { if (!pendingHeld) pendingDown = true; pendingHeld = true; } }

        /// <summary>Stand-in only: releases the button; seen from the next frame boundary on.</summary>
        public void StandInRelease() { lock (gate) { if (pendingHeld) pendingUp = true; pendingHeld = false; } }

        internal override void BeginFrame()
        {
            lock (gate) { down = pendingDown; up = pendingUp; held = pendingHeld; pendingDown = pendingUp = false; }
        }

        internal override void ResetState() { lock (gate) held = pendingHeld = pendingDown = pendingUp = down = up = false; }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base(name) { }
    }

    /// <summary>A 2D vector control (pointer position).</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal readonly object gate = new object();
        internal Vector2 current;

        internal Vector2Control(string name) : base(name) { InputState.Register(this); }

        /// <summary>The current value.</summary>
        public override Vector2 ReadValue() { lock (gate) return current; }

        internal override void SetValue(Vector2 value) { lock (gate) current = value; }
        internal override void BeginFrame() { }
        internal override void ResetState() { lock (gate) current = default; }
    }

    /// <summary>Motion accumulated over one frame.</summary>
    public class DeltaControl : Vector2Control
    {
        Vector2 pending;

        internal DeltaControl(string name) : base(name) { }

        internal void Accumulate(Vector2 d) { lock (gate) pending += d; }
        internal override void BeginFrame() { lock (gate) { current = pending; pending = default; } }
        internal override void ResetState() { lock (gate) current = pending = default; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Direct access to control state.</summary>
    public static class InputState
    {
        static readonly List<InputControl> controls = new List<InputControl>();

        // Wired into the engine loop here: the boundary runs at the start of every EngineLoop.Frame, the reset on EngineLoop.Reset.
        static InputState()
        {
            UnityEngine.StandIn.EngineLoop.BeforeFrame += StandInBeginFrame;
            UnityEngine.StandIn.EngineLoop.Resetting += StandInReset;
        }

        internal static void Register(InputControl c) { lock (controls) controls.Add(c); }

        /// <summary>Sets a control's value at once (e.g. warps the pointer position).</summary>
        public static void Change<TValue>(InputControl<TValue> control, TValue value) where TValue : struct => control.SetValue(value);

        /// <summary>Stand-in only: the input frame boundary; pending presses/releases/motion become this frame's state.</summary>
        public static void StandInBeginFrame()
        {
            InputControl[] all;
            lock (controls) all = controls.ToArray();
            foreach (InputControl c in all) c.BeginFrame();
        }

        /// <summary>Stand-in only: releases every key and button and zeroes the pointer (for tests).</summary>
        public static void StandInReset()
        {
            InputControl[] all;
            lock (controls) all = controls.ToArray();
            foreach (InputControl c in all) c.ResetState();
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A pointing device.</summary>
    public abstract class Pointer
    {
        /// <summary>Screen position in pixels, origin bottom-left.</summary>
        public Vector2Control position { get; } = new Vector2Control("position");
        /// <summary>Motion in this frame.</summary>
        public DeltaControl delta { get; } = new DeltaControl("delta");
    }

    /// <summary>The mouse; always present in the stand-in.</summary>
    public class Mouse : Pointer
    {
        /// <summary>The mouse.</summary>
        public static Mouse current { get; } = new Mouse();

        Mouse() { }

        /// <summary>Left button.</summary>
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        /// <summary>Right button.</summary>
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");

        /// <summary>Stand-in only: moves the pointer to a screen position (bottom-left origin); the motion shows in the next frame's delta.</summary>
        public void StandInMoveTo(Vector2 screen)
        {
            Vector2 was = position.ReadValue();
            position.SetValue(screen);
            delta.Accumulate(screen - was);
        }
    }

    /// <summary>The keyboard; always present in the stand-in. Only the keys the game reads.</summary>
    public class Keyboard
    {
        /// <summary>The keyboard.</summary>
        public static Keyboard current { get; } = new Keyboard();

        Keyboard() { }

        public KeyControl escapeKey { get; } = new KeyControl("escape");
        public KeyControl f1Key { get; } = new KeyControl("f1");
        public KeyControl tabKey { get; } = new KeyControl("tab");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl enterKey { get; } = new KeyControl("enter");
        public KeyControl aKey { get; } = new KeyControl("a");
        public KeyControl cKey { get; } = new KeyControl("c");
        public KeyControl fKey { get; } = new KeyControl("f");
        public KeyControl mKey { get; } = new KeyControl("m");
        public KeyControl rKey { get; } = new KeyControl("r");
        public KeyControl sKey { get; } = new KeyControl("s");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl digit0Key { get; } = new KeyControl("0");
        public KeyControl digit1Key { get; } = new KeyControl("1");
        public KeyControl digit2Key { get; } = new KeyControl("2");
        public KeyControl digit3Key { get; } = new KeyControl("3");
        public KeyControl digit4Key { get; } = new KeyControl("4");
        public KeyControl digit5Key { get; } = new KeyControl("5");
        public KeyControl digit6Key { get; } = new KeyControl("6");
        public KeyControl digit7Key { get; } = new KeyControl("7");
        public KeyControl digit8Key { get; } = new KeyControl("8");
        public KeyControl digit9Key { get; } = new KeyControl("9");
    }
}
