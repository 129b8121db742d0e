/*
 * Drives a shown MainForm against a temporary game folder. It presses keys through the form's
 * message preprocessing, and clicks pad buttons while an rb1-input.dll reads a state file named by
 * RB1_INPUT_STATE. The tests check the button texts, then the saved input.ini and a reopened form.
 */
using System.Windows.Forms;

namespace RockBandLauncher.Tests;

public class MainFormTests
{
    [Fact]
    public void AKeyPressedOnASlotShowsInEveryRowOfItsKeyAndIsSavedAndReadBack()
    {
        var gameDir = NewGameDir();
        var settings = Path.Combine(gameDir, "input.ini");
        // One unknown line that must survive a save, and one keybind with an empty value.
        File.WriteAllText(settings, "fullscreen=1\nkeybind_x=\n");

        using (var form = Open(gameDir))
        {
            // The new folder has no rb1-input.dll, so the library is reported missing.
            Assert.Contains("not found", form.DeviceStatus.Text);
            Assert.Equal("1", Slots(form, "keybind_a", 0)[0].Text);
            Assert.Equal("Space", Slots(form, "keybind_a", 1)[0].Text);
            Assert.Equal("Unassigned", Slots(form, "keybind_x", 0)[0].Text);

            // Tab would move the focus were the capture not to take it first.
            Press(Slots(form, "keybind_b", 0)[0], Keys.Tab);
            // The same key appears in four rows of the two tables, and all of them show the new
            // key.
            Assert.Equal(4, Slots(form, "keybind_b", 0).Count(button => button.Text == "Tab"));

            // Escape can't be bound, so slot 1, which was empty, stays Unassigned.
            Press(Slots(form, "keybind_dpad_up", 1)[0], Keys.Escape);
            Assert.Equal("Unassigned", Slots(form, "keybind_dpad_up", 1)[0].Text);
            Assert.Contains("can't be bound", form.Status.Text);

            form.SaveButton.PerformClick();
        }

        var saved = File.ReadAllLines(settings);
        Assert.Equal("fullscreen=1", saved[0]);
        // Tab replaced the first key and the default second key stayed.
        Assert.Contains("keybind_b=Tab,Backspace", saved);
        Assert.Contains("keybind_x=", saved);

        using var reopened = Open(gameDir);
        Assert.Equal("Tab", Slots(reopened, "keybind_b", 0)[0].Text);
        Assert.Equal("Unassigned", Slots(reopened, "keybind_x", 0)[0].Text);
    }

    [Fact]
    public void TheStandInControllerIsListedAndItsButtonHatAndAxisAreCapturedAndSaved()
    {
        var gameDir = NewGameDir();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stub", "rb1-input.dll"), Path.Combine(gameDir, "rb1-input.dll"));
        var state = Path.Combine(gameDir, "pad.txt");
        File.WriteAllText(state, "name Test Pad\nlabel button:0 Green Key\naxis 2 100\n");
        // The variable is set for the whole process, so the library reads this test's file.
        Environment.SetEnvironmentVariable("RB1_INPUT_STATE", state);

        using var form = Open(gameDir);
        Assert.Equal("Test Pad", form.DeviceChoice.Text);
        Assert.Equal("Green Key", Pad(form, "green").Text);
        Assert.Equal("D-Pad Up", Pad(form, "strum_up").Text);

        Assert.Equal("Button 6", Capture(form, "orange", state, "button 5"));
        Assert.Equal("D-Pad Right", Capture(form, "red", state, "hat 0 2"));
        // The axis starts at 100 from the file, so -30000 is 30100 away and shows as the minus
        // direction of axis 3.
        Assert.Equal("Axis 3 (-)", Capture(form, "whammy", state, "axis 2 -30000"));

        form.DrumsChoice.Checked = true;
        Assert.False(Pad(form, "whammy").Visible);
        Assert.True(Pad(form, "orange").Visible);

        form.SaveButton.PerformClick();
        // The order follows PhysicalActions. Untouched actions keep their default tokens.
        Assert.Contains(
            "controller_bindings=green=button:0;red=hat:0:2;yellow=button:3;blue=button:2;orange=button:5;" +
            "strum_up=hat:0:1;strum_down=hat:0:4;whammy=axis:2:100:-30000;star_power=button:6;start=button:7;" +
            "menu_left=hat:0:8;menu_right=hat:0:2",
            File.ReadAllLines(Path.Combine(gameDir, "input.ini")));
    }

    private static string NewGameDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    private static MainForm Open(string gameDir)
    {
        var form = new MainForm(gameDir);
        // Showing the form makes Control.Visible report true for rows that aren't hidden, which
        // the visibility checks need.
        form.Show();
        return form;
    }

    private static List<Button> Slots(MainForm form, string actionKey, int slot) =>
        form.SlotButtons.Where(button => button.Tag.Equals((actionKey, slot))).ToList();

    private static Button Pad(MainForm form, string actionKey) =>
        form.PadButtons.Single(button => ((ControllerActionDef)button.Tag).ActionKey == actionKey);

    // Clicks the slot, then sends the key down as Windows Forms receives it from the keyboard.
    private static void Press(Button slot, Keys key)
    {
        slot.PerformClick();
        // The key code goes in wParam. PreProcessMessage passes the message up to the form's
        // ProcessCmdKey.
        var message = Message.Create(slot.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)key, IntPtr.Zero);
        slot.PreProcessMessage(ref message);
    }

    private static string Capture(MainForm form, string actionKey, string state, string control)
    {
        var button = Pad(form, actionKey);
        button.PerformClick();
        File.AppendAllText(state, control + "\n");
        // Pumps messages so the timer's Tick can run, for up to 250 tries of 20 ms, and stops once
        // the prompt text changes.
        for (var tries = 0; tries < 250 && button.Text == "Press a control…"; tries++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        return button.Text;
    }
}
