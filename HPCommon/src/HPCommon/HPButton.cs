/*
 * Declares a Button subclass that adds no members, a struct of six color slots for button borders
 * and fills, and two three-value alignment enums.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HPCommon
{
    /// <summary>
    /// The push button of the server's dialogs.
    /// </summary>
    public class HPButton : Button
    {
    }

    public struct ButtonColors
    {
        public Color BorderColor1;
        public Color BorderColor2;
        public Color FillColor1;
        public Color FillColor2;
        public Color FillColor3;
        public Color FillColor4;
    }

    public enum LineVerticalAlign
    {
        Top = 0,
        Middle = 1,
        Bottom = 2
    }

    public enum CaptionOrizontalAlign
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

}
