namespace Zallanor.Hotkey
{
    // Trạng thái bộ phím tắt mà thẻ Phím tắt hiển thị.
    public enum HotkeyState
    {
        Off,
        Waiting,
        Active,
        Paused,
        Chatting,
        NeedAdmin
    }
}
