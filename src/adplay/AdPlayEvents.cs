/*
 * Event data raised while an ad plays: the start or end of the ad view, and a key from a game pad
 * or keyboard as the key code the ad views handle (1 enter, 2 back, 3 next, 4 previous).
 */
using System;

namespace DraleRel.adplay
{
    internal sealed class StartEndEvent : EventArgs
    {
        public StartEndEvent(bool isEnd)
        {
            IsEnd = isEnd;
        }

        public bool IsEnd { get; }
    }

    internal static class KeyStateTransition
    {
        public const int EnterKey = 1;
        public const int BackKey = 2;
        public const int ArrowDownKey = 3;
        public const int ArrowUpKey = 4;
    }

    internal sealed class KeyInputEvent : EventArgs
    {
        public KeyInputEvent(int key)
        {
            Key = key;
        }

        public int Key { get; }
    }
}
