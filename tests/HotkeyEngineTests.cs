/*
 * Drives HotkeyEngine.Decide, which turns one key press and a game-focus flag into an action and,
 * for Send, the key code to emit. The engine carries state between calls: a pause flag and a chat
 * flag. Several tests therefore feed a sequence of presses to one instance and assert after each
 * press. Each press is built by K with explicit modifiers.
 */
using Zallanor.Hotkey;
using Xunit;
using Action = Zallanor.Hotkey.HotkeyEngine.KeyAction;

namespace Zallanor.Tests
{
    public class HotkeyEngineTests
    {
        /// <summary>
        /// Letters use their character codes as key codes. The other constants are the codes named,
        /// fed straight into K.
        /// </summary>
        const int Q = 'Q', W = 'W', X = 'X', F5 = 0x74, F6 = 0x75, Enter = 0x0D, Esc = 0x1B, LWin = 0x5B, RWin = 0x5C;

        static KeyBinding K(int vk, bool alt = false, bool ctrl = false, bool shift = false)
        {
            return new KeyBinding { Vk = vk, Alt = alt, Ctrl = ctrl, Shift = shift };
        }

        /// <summary>
        /// Drops the emitted code for tests that only check the action. The game counts as focused
        /// unless the caller says otherwise.
        /// </summary>
        static Action Act(HotkeyEngine e, HotkeySettings s, KeyBinding key, bool inGame = true)
        {
            int sendVk;
            return e.Decide(s, key, inGame, out sendVk);
        }

        // Mặc định ô 1 = Alt + Q (Num 7), ô 6 = Alt + X (Num 2); phải đúng cả phím bổ trợ.
        [Theory]
        [InlineData(Q, true, false, false, 0x67)]
        [InlineData(X, true, false, false, 0x62)]
        [InlineData(Q, false, false, false, 0)]
        [InlineData(Q, true, false, true, 0)]
        public void SlotKeyNeedsExactModifiers(int vk, bool alt, bool ctrl, bool shift, int expected)
        {
            int sendVk;
            Action a = new HotkeyEngine().Decide(new HotkeySettings(), K(vk, alt, ctrl, shift), true, out sendVk);
            // An expected code of 0 means no match, so the action must be Pass and the code 0. Alt
            // + Shift + Q misses the Alt + Q slot because an extra modifier makes it a different
            // key.
            Assert.Equal(expected == 0 ? Action.Pass : Action.Send, a);
            Assert.Equal(expected, sendVk);
        }

        [Fact]
        public void PauseKeyTogglesAndPausedPassesEverything()
        {
            var e = new HotkeyEngine();
            var s = new HotkeySettings();
            // The pause key must match exactly: Ctrl + Shift + F5 passes, and only Ctrl + F5
            // toggles.
            Assert.Equal(Action.Pass, Act(e, s, K(F5, ctrl: true, shift: true)));
            Assert.Equal(Action.TogglePause, Act(e, s, K(F5, ctrl: true)));
            Assert.True(e.Paused);
            Assert.Equal(Action.Pass, Act(e, s, K(Q, alt: true)));
            // While paused, the Windows key passes as well.
            Assert.Equal(Action.Pass, Act(e, s, K(LWin)));
            Assert.Equal(Action.TogglePause, Act(e, s, K(F5, ctrl: true)));
            Assert.False(e.Paused);
            Assert.Equal(Action.Send, Act(e, s, K(Q, alt: true)));
        }

        [Fact]
        public void ChatPassesPlainKeysButNotAltSlots()
        {
            var e = new HotkeyEngine();
            var s = new HotkeySettings();
            s.Slots[1] = K(W);
            Assert.Equal(Action.Send, Act(e, s, K(W)));
            // Enter passes to the game and opens chat. Plain W then passes so it can be typed,
            // while the Alt slot still sends.
            Assert.Equal(Action.Pass, Act(e, s, K(Enter)));
            Assert.Equal(Action.Pass, Act(e, s, K(W)));
            Assert.Equal(Action.Send, Act(e, s, K(Q, alt: true)));
            Assert.Equal(Action.Pass, Act(e, s, K(Enter)));
            Assert.Equal(Action.Send, Act(e, s, K(W)));
            Act(e, s, K(Enter));
            // Esc passes and also closes the chat opened by the Enter just above, so plain W sends
            // again.
            Assert.Equal(Action.Pass, Act(e, s, K(Esc)));
            Assert.Equal(Action.Send, Act(e, s, K(W)));

            // With PauseInChat off, Enter no longer makes plain slot keys pass.
            s.PauseInChat = false;
            Act(e, s, K(Enter));
            Assert.Equal(Action.Send, Act(e, s, K(W)));
        }

        [Theory]
        [InlineData(true, LWin)]
        [InlineData(true, RWin)]
        [InlineData(false, LWin)]
        public void WindowsKeyIsSwallowedOnlyWithBlockWinKey(bool block, int vk)
        {
            Assert.Equal(block ? Action.Swallow : Action.Pass, Act(new HotkeyEngine(), new HotkeySettings { BlockWinKey = block }, K(vk)));
        }

        [Fact]
        public void NothingIsTouchedOutsideTheGame()
        {
            var e = new HotkeyEngine();
            var s = new HotkeySettings { CameraEnabled = true, CameraKey = K(F6) };
            s.Slots[1] = K(W);
            foreach (KeyBinding key in new[] { K(Q, alt: true), K(F5, ctrl: true), K(LWin), K(F6), K(Enter) })
                Assert.Equal(Action.Pass, Act(e, s, key, false));
            // Neither the pause key nor Enter changed any state outside the game. The engine is
            // not paused, and plain W still sends, so chat never opened.
            Assert.False(e.Paused);
            Assert.Equal(Action.Send, Act(e, s, K(W)));
        }

        [Fact]
        public void CameraKeyOnlyWhenEnabled()
        {
            var e = new HotkeyEngine();
            var s = new HotkeySettings { CameraKey = K(F6, alt: true) };
            Assert.Equal(Action.Pass, Act(e, s, K(F6, alt: true)));
            s.CameraEnabled = true;
            Assert.Equal(Action.Camera, Act(e, s, K(F6, alt: true)));
            Assert.Equal(Action.Pass, Act(e, s, K(F6)));
        }
    }
}
