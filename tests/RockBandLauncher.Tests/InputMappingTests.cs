/*
 * Checks InputMapping's parsing, serializing, slot splitting and joining, and key naming, plus
 * ControllerBridge's token text, using small inline inputs.
 */
using System.Windows.Forms;

namespace RockBandLauncher.Tests;

public class InputMappingTests
{
    [Fact]
    public void ParseControllerBindingsSplitsAtTheFirstEqualsDropsBadPiecesAndLetsALaterCaseVariantWin()
    {
        // The pieces are trimmed. "=hat:0:1" has no key, "junk" has no '=', and "red=" has no
        // value, so all three are dropped. "green" replaces "Green" because keys match regardless
        // of case, and "blue" keeps "a=b" because only the first '=' splits.
        var bindings = InputMapping.ParseControllerBindings(" Green = button:0 ;=hat:0:1;junk;red=;green=button:2;blue=a=b");

        Assert.Equal(2, bindings.Count);
        Assert.Equal("button:2", bindings["GREEN"]);
        Assert.Equal("a=b", bindings["blue"]);
    }

    [Fact]
    public void SerializeControllerBindingsFollowsPhysicalActionsAndSkipsBlankAndUnknownKeys()
    {
        var bindings = new Dictionary<string, string>
        {
            ["start"] = "button:7",
            ["green"] = "button:0",
            ["whammy"] = " ",
            ["turbo"] = "button:9",
        };

        // The output follows the order of PhysicalActions rather than insertion order, so green
        // comes before start. The blank whammy value and the unknown turbo key are left out.
        Assert.Equal("green=button:0;start=button:7", InputMapping.SerializeControllerBindings(bindings));
    }

    [Theory]
    [InlineData(" , X ,Y, Z", "X", "Y")]
    [InlineData("  ", "", "")]
    public void SplitKeybindSlotsTrimsDropsEmptyPiecesAndKeepsTwo(string raw, string slot1, string slot2) =>
        Assert.Equal((slot1, slot2), InputMapping.SplitKeybindSlots(raw));

    [Theory]
    [InlineData(" A ", "B", "A,B")]
    [InlineData("", "Q", "Q")]
    [InlineData("Space", " space ", "Space")]
    public void JoinKeybindSlotsTrimsAndDropsASecondSlotEqualToTheFirst(string slot1, string slot2, string joined) =>
        Assert.Equal(joined, InputMapping.JoinKeybindSlots(slot1, slot2));

    [Theory]
    [InlineData("Up", "↑")]
    [InlineData(" up ", "up")]
    [InlineData("", "Unassigned")]
    public void FormatKeyForDisplayNamesOnlyExactTokens(string token, string shown) =>
        Assert.Equal(shown, InputMapping.FormatKeyForDisplay(token));

    [Theory]
    [InlineData(Keys.D3, "3")]
    [InlineData(Keys.NumPad3, "Numpad3")]
    [InlineData(Keys.Enter, "Return")]
    [InlineData(Keys.A | Keys.Shift, null)]
    [InlineData(Keys.Escape, null)]
    public void KeyEventToRexTokenNamesBindableKeysOnly(Keys keyCode, string? token) =>
        Assert.Equal(token, InputMapping.KeyEventToRexToken(keyCode));

    [Theory]
    [InlineData("button:0", "Button 1")]
    [InlineData("hat:0:8", "D-Pad Left")]
    [InlineData("hat:0:3", "D-Pad Mask 3")]
    [InlineData("axis:2:0:-5", "Axis 3 (-)")]
    [InlineData("axis:2:5:5", "Axis 3 (+)")]
    [InlineData("button:x", "button:x")]
    [InlineData(" ", "Unassigned")]
    public void FormatTokenDisplayShowsTokensOneBased(string token, string shown) =>
        Assert.Equal(shown, ControllerBridge.FormatTokenDisplay(token));
}
