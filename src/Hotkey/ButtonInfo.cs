namespace Zallanor.Hotkey
{
    // Vị trí nút của một lệnh/kỹ năng trên bảng lệnh 4x3; -1 là chưa có.
    public sealed class ButtonInfo
    {
        public int X = -1, Y = -1;
        public int RX = -1, RY = -1;
        public int UX = -1, UY = -1;
        // Map có nhắc đến mã này.
        public bool FromMap;

        public ButtonInfo Clone()
        {
            return (ButtonInfo)MemberwiseClone();
        }

        public static bool InGrid(int x, int y)
        {
            return x >= 0 && x < 4 && y >= 0 && y < 3;
        }
    }
}
