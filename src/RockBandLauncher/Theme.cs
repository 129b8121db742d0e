/*
 * Fixed RGB colors named for the five frets; static readonly, so each is built once and shared by
 * every reader.
 */
using System.Drawing;

namespace RockBandLauncher;

internal static class Theme
{
    public static readonly Color FretGreen = Color.FromArgb(0x2E, 0xB8, 0x4B);
    public static readonly Color FretRed = Color.FromArgb(0xE0, 0x3A, 0x3A);
    public static readonly Color FretYellow = Color.FromArgb(0xF2, 0xC9, 0x1F);
    public static readonly Color FretBlue = Color.FromArgb(0x2F, 0x7D, 0xE1);
    public static readonly Color FretOrange = Color.FromArgb(0xF0, 0x8A, 0x24);
}
