namespace ZalbeRio
{
    // What a quick tap does; the number is what settings.ini stores.
    internal enum TapAction { Maximize, NextMonitor, PassThrough }

    internal enum Tier { Trial, Pro, Expired }

    internal enum TriggerKind { Mouse, Key }

    // What the input thread hands a running session.
    internal enum SessionInput { Abort, Release, Wheel, LeftDown, RightDown, MiddleDown }

    internal enum ButtonKind { Primary, Secondary, Ghost }

    // Virtual-key codes the presets name.
    internal static class Vk
    {
        public const int CAPITAL = 0x14;
        public const int RCONTROL = 0xA3;
    }
}
