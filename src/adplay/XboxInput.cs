/*
 * Polls the first connected game controller every 50 ms on a dispatcher timer and turns its
 * buttons, D-pad and left thumbstick into key events for ad navigation. start creates and runs the
 * timer. Each tick reads one snapshot and raises at most one onKeyEvent. XboxInputState keeps the
 * alternation flags and stick cooldowns between ticks. Dispose stops the timer and unhooks the
 * tick, so start must have run before it.
 */
using System;
using System.Linq;
using Windows.Gaming.Input;
using Windows.UI.Xaml;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DraleRel.adplay
{
    internal class XboxInputState
    {
        public bool AButtonToggled = false;
        public bool BButtonToggled = false;
        public bool isDNext = false;
        public bool isDPrev = false;
        public int stickNextCounter = 0;
        public int stickPrevCounter = 0;
    }

    internal class XboxInput : IKeyInput, IDisposable
    {
        DispatcherTimer xboxInputCheckTimer = null;
        IDiagnosticLog Log;
        XboxInputState state = new XboxInputState();

        public event EventHandler<KeyInputEvent> onKeyEvent;

        public XboxInput(string ns)
        {
            Log = InstanceManager.Environemnt[ns].GetLogger<XboxInput>();
        }

		void IDisposable.Dispose()
		{
			xboxInputCheckTimer.Stop();
			xboxInputCheckTimer.Tick -= processXboxInput;
		}

		bool IKeyInput.start()
		{
			xboxInputCheckTimer = new DispatcherTimer();//メインスレッドで使う事
			// With 4-tick stick cooldowns, this interval spaces repeated stick events about 200 ms
			// apart.
			xboxInputCheckTimer.Interval = TimeSpan.FromMilliseconds(50);
			xboxInputCheckTimer.Tick += processXboxInput;
			xboxInputCheckTimer.Start();
			return true;
		}

		void processXboxInput(object sender, object e)
		{
            try
            {
                if (hasXboxInput())
                {
                    var currentGamePad = Gamepad.Gamepads.First();
                    var currentGamePadReading = currentGamePad.GetCurrentReading();

                    // Cooldowns drop by one on every tick, before any check, and clamp at 0. After
                    // a stick event sets 4, the next ticks read 3, 2, 1, 0, so the fourth tick can
                    // fire again.
                    state.stickNextCounter = Math.Max(0, state.stickNextCounter - 1);
                    state.stickPrevCounter = Math.Max(0, state.stickPrevCounter - 1);

                    #region A or B button
                    // This is one else-if chain, so only the highest-priority held input counts
                    // per tick: A, then B, then D-pad back, then D-pad forward, then the stick.
                    if (currentGamePadReading.Buttons.HasFlag(GamepadButtons.A))
                    {
                        // The flag flips on each tick A is held, and the event fires only when it
                        // turns true. A held A therefore raises EnterKey on alternate ticks, about
                        // every 100 ms.
                        state.AButtonToggled = !state.AButtonToggled;
                        if (state.AButtonToggled == true)
                        {
                            Log.Trace("Got A key from xbox ctrl");
                            onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.EnterKey));
                        }
                    }
                    else if (currentGamePadReading.Buttons.HasFlag(GamepadButtons.B))
                    {
                        state.BButtonToggled = !state.BButtonToggled;
                        if (state.BButtonToggled == true)
                        {
                            Log.Trace("Got B key from xbox ctrl");
                            onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.BackKey));
                        }
                    }
                    #endregion
                    #region d-pad
                    else if (currentGamePadReading.Buttons.HasFlag(GamepadButtons.DPadLeft) || currentGamePadReading.Buttons.HasFlag(GamepadButtons.DPadUp))
                    {
                        // Left and Up share one flag and both raise ArrowUpKey, alternating like
                        // the buttons.
                        state.isDPrev = !state.isDPrev;
                        if (state.isDPrev == true)
                        {
                            Log.Trace("Got P key from xbox ctrl");
                            onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.ArrowUpKey));
                        }
                    }
                    else if (currentGamePadReading.Buttons.HasFlag(GamepadButtons.DPadRight) || currentGamePadReading.Buttons.HasFlag(GamepadButtons.DPadDown))
                    {
                        state.isDNext = !state.isDNext;
                        if (state.isDNext == true)
                        {
                            Log.Trace("Got N key from xbox ctrl");
                            onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.ArrowDownKey));
                        }
                    }
                    #endregion
                    #region stick
                    else if (Math.Abs(currentGamePadReading.LeftThumbstickX) + Math.Abs(currentGamePadReading.LeftThumbstickY) > 0.7)
                    {
                        // The stick counts once |X| + |Y| passes 0.7, and the sign of X + Y picks
                        // the direction. X 0.5 and Y 0.3 sum to 0.8, giving ArrowDownKey. X -0.5
                        // and Y 0.3 have the same magnitude but sum to -0.2, giving ArrowUpKey.
                        if (currentGamePadReading.LeftThumbstickX + currentGamePadReading.LeftThumbstickY > 0)
                        {
                            if (state.stickNextCounter <= 0)
                            {
                                // Each direction has its own cooldown, so reversing the stick can
                                // fire at once.
                                state.stickNextCounter = 4;
                                Log.Trace("Got N key from xbox stick ctrl");
                                onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.ArrowDownKey));
                            }
                        }
                        else if (state.stickPrevCounter <= 0)
                        {
                            state.stickPrevCounter = 4;
                            Log.Trace("Got P key from xbox stick ctrl");
                            onKeyEvent.Invoke(this, new KeyInputEvent(KeyStateTransition.ArrowUpKey));
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading the pad or from event handlers are logged here instead
                // of escaping the timer tick.
                Log?.Error(ex.ToString());
            }
		}

		bool hasXboxInput()
        {
            return Gamepad.Gamepads.Count > 0;
        }
    }
}
