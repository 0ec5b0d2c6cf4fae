/*
 * Two shared System.Drawing fonts, both Segoe UI size 10; Large differs only by bold style.
 */
using System.Drawing;

namespace MyFourthGame.Engine.UI
{
    public static class Fonts
    {
        // Medium text
        public static readonly Font Medium = new Font("Segoe UI", 10, FontStyle.Regular);

        // Large text (bold)
        public static readonly Font Large = new Font("Segoe UI", 10, FontStyle.Bold);
    }
}
