/*
 * Lets the user edit the keyboard and controller bindings in the game folder's input.ini. The
 * constructor splits the file into three parts: keybind_* values (defaults first, then values from
 * the file), the controller_bindings line parsed into a dictionary, and every other line kept
 * verbatim. Each slot or pad button stores its identity in Tag. A click starts a capture: keys
 * arrive through ProcessCmdKey, and controller input comes from a 20 ms timer that compares each
 * state with a baseline. Every change ends in StopCaptures, which redraws all buttons from the two
 * dictionaries, so those dictionaries hold the only truth that Save writes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RockBandLauncher;

internal sealed class MainForm : Form
{
    /// <summary>
    /// The key of the single line that holds every controller binding, joined into one value.
    /// </summary>
    private const string ControllerBindingsKey = "controller_bindings";

    // An axis counts as moved once it stands this far from where it was when the capture began.
    private const int AxisCaptureDistance = 16000;

    /// <summary>
    /// Guitar actions come first, then drums. Keys that appear in both lists collapse into one
    /// _keybinds entry.
    /// </summary>
    private static readonly KeyboardActionDef[] KeyboardActions =
        [.. InputMapping.GuitarKeyboardActions, .. InputMapping.DrumsKeyboardActions];

    internal readonly RadioButton DrumsChoice = new() { Text = "Drums", AutoSize = true };
    internal readonly Button SaveButton = new() { Text = "Save", AutoSize = true };
    internal readonly Label Status = new() { AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
    internal readonly ComboBox DeviceChoice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    internal readonly Label DeviceStatus = new() { AutoSize = true };
    /// <summary>
    /// Every keyboard slot button in both tables. The Tag of each is an (actionKey, slot) tuple,
    /// where slot 0 is the first key and slot 1 the second.
    /// </summary>
    internal readonly List<Button> SlotButtons = [];
    internal readonly List<Button> PadButtons = [];

    private readonly string _settingsPath;
    private readonly ControllerBridge _bridge;
    // One value per keybind_* key, shared by every row of both tables that names it.
    private readonly Dictionary<string, string> _keybinds = new();
    /// <summary>
    /// Lines that are neither keybinds nor the controller line, including lines with no '='. They
    /// keep their order and are written back first.
    /// </summary>
    private readonly List<string> _otherLines = [];
    /// <summary>
    /// Maps an action key to a controller token. It is filled from the saved line, or from the
    /// defaults when the file has no such line.
    /// </summary>
    private readonly Dictionary<string, string> _controllerBindings;
    private readonly FlowLayoutPanel _guitarRows = NewColumn();
    private readonly FlowLayoutPanel _drumsRows = NewColumn();
    private readonly FlowLayoutPanel _controllerRows = NewColumn();
    /// <summary>
    /// Polls the controller only while a pad capture runs. StartPadCapture starts it and
    /// StopCaptures stops it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _captureTimer = new() { Interval = 20 };
    /// <summary>
    /// At most one of these two is set, because every capture start calls StopCaptures first.
    /// </summary>
    private Button? _keyCapture;
    private Button? _padCapture;
    /// <summary>
    /// The controller state read when the pad capture began. CapturePadTick compares against it.
    /// </summary>
    private ControllerBridge.BR_State _padStart;

    public MainForm(string gameDir)
    {
        Text = "Input bindings";
        ClientSize = new Size(900, 760);
        _settingsPath = Path.Combine(gameDir, "input.ini");
        _bridge = new ControllerBridge(gameDir);

        // Defaults go in first, so a keybind that is missing from the file still has a value.
        foreach (var action in KeyboardActions)
            _keybinds[action.ActionKey] = action.DefaultKeys;

        string? savedControllerBindings = null;
        if (File.Exists(_settingsPath))
        {
            foreach (var line in File.ReadAllLines(_settingsPath))
            {
                // A line with no '=', or one that starts with '=', gets an empty key and so falls
                // through to _otherLines.
                var idx = line.IndexOf('=');
                var key = idx > 0 ? line[..idx].Trim() : "";
                // The controller value is stored untrimmed and keybind values are trimmed. When a
                // key repeats in the file, its last line wins.
                if (key == ControllerBindingsKey)
                    savedControllerBindings = line[(idx + 1)..];
                else if (_keybinds.ContainsKey(key))
                    _keybinds[key] = line[(idx + 1)..].Trim();
                else
                    _otherLines.Add(line);
            }
        }

        _controllerBindings = savedControllerBindings is null
            ? InputMapping.GetDefaultControllerBindings()
            : InputMapping.ParseControllerBindings(savedControllerBindings);

        AddGrouped(_guitarRows, InputMapping.GuitarKeyboardActions, action => action.Group, NewKeyboardRow);
        AddGrouped(_drumsRows, InputMapping.DrumsKeyboardActions, action => action.Group, NewKeyboardRow);

        var devices = _bridge.ListDevices();
        DeviceChoice.DisplayMember = nameof(ControllerDeviceInfo.Name);
        DeviceChoice.Items.AddRange(devices.ToArray());
        if (devices.Count > 0)
            DeviceChoice.SelectedIndex = 0;
        // A missing library takes precedence over an empty device list. The message is blank when
        // a device is listed.
        DeviceStatus.Text = !_bridge.IsAvailable ? "The controller library (rb1-input.dll) was not found."
            : devices.Count == 0 ? "No controller is connected." : "";
        // Pad button text depends on the chosen device, so every button is redrawn when the device
        // changes.
        DeviceChoice.SelectedIndexChanged += (_, _) => RefreshButtons();
        _controllerRows.Controls.AddRange([DeviceChoice, DeviceStatus]);
        AddGrouped(_controllerRows, InputMapping.PhysicalActions, action => action.Group,
            action => NewRow(action, action.DotColor, action.Label, NewPadButton(action)));

        // Only Guitar's event is handled. The two radio buttons share the top panel, so checking
        // Drums unchecks Guitar and this handler still fires.
        var guitarChoice = new RadioButton { Text = "Guitar", AutoSize = true, Checked = true };
        guitarChoice.CheckedChanged += (_, _) => ShowInstrument();
        SaveButton.Click += (_, _) => Save();
        _captureTimer.Tick += (_, _) => CapturePadTick();

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        top.Controls.AddRange([guitarChoice, DrumsChoice, SaveButton, Status]);
        var columns = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
        columns.Controls.AddRange([_guitarRows, _drumsRows, _controllerRows]);
        // The Fill panel is added before the Top bar so that docking places the bar first and the
        // columns take the space below it.
        Controls.Add(columns);
        Controls.Add(top);

        ShowInstrument();
    }

    private void ShowInstrument()
    {
        _guitarRows.Visible = !DrumsChoice.Checked;
        _drumsRows.Visible = DrumsChoice.Checked;
        // Only rows tagged with a guitar-only ControllerActionDef hide in drums mode. The device
        // picker, the status label and the group headers carry no such tag and stay visible.
        foreach (Control row in _controllerRows.Controls)
            row.Visible = !(DrumsChoice.Checked && row.Tag is ControllerActionDef { GuitarOnly: true });
        RefreshButtons();
    }

    /// <summary>
    /// Rewrites every button's text from the dictionaries. This also replaces any "Press a key…" or
    /// "Press a control…" prompt.
    /// </summary>
    private void RefreshButtons()
    {
        foreach (var button in SlotButtons)
        {
            // Slot 0 shows the first comma-separated key and slot 1 the second. For example,
            // "Tab,Backspace" gives "Tab" and "Backspace".
            var (actionKey, slot) = ((string, int))button.Tag;
            var (slot1, slot2) = InputMapping.SplitKeybindSlots(_keybinds[actionKey]);
            button.Text = InputMapping.FormatKeyForDisplay(slot == 0 ? slot1 : slot2);
        }

        var deviceId = (DeviceChoice.SelectedItem as ControllerDeviceInfo)?.Id ?? "";
        foreach (var button in PadButtons)
        {
            // An action with no entry gets a null token, which is passed as "".
            _controllerBindings.TryGetValue(((ControllerActionDef)button.Tag).ActionKey, out var token);
            button.Text = _bridge.FormatTokenForDevice(deviceId, token ?? "");
        }
    }

    private Control NewKeyboardRow(KeyboardActionDef action) =>
        NewRow(action, action.DotColor, action.Label, NewSlotButton(action.ActionKey, 0), NewSlotButton(action.ActionKey, 1));

    private Button NewSlotButton(string actionKey, int slot)
    {
        var button = new Button { Tag = (actionKey, slot), Width = 110 };
        button.Click += (_, _) =>
        {
            StopCaptures();
            _keyCapture = button;
            // The prompt stays until a key arrives or some other action calls StopCaptures.
            button.Text = "Press a key…";
        };
        // A right-click clears this slot and ends any running capture.
        button.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
                SetSlot(button, "");
        };
        SlotButtons.Add(button);
        return button;
    }

    private void SetSlot(Button button, string token)
    {
        var (actionKey, slot) = ((string, int))button.Tag;
        var (slot1, slot2) = InputMapping.SplitKeybindSlots(_keybinds[actionKey]);
        // Only the chosen slot is replaced. Clearing slot 0 of "A,B" joins to "B", so B moves into
        // slot 0 on the next redraw.
        _keybinds[actionKey] = slot == 0
            ? InputMapping.JoinKeybindSlots(token, slot2)
            : InputMapping.JoinKeybindSlots(slot1, token);
        StopCaptures();
    }

    // Runs before Windows Forms uses arrow keys, Tab and Enter for focus, so those reach a capture too.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // With no keyboard capture running, keys get their normal handling.
        if (_keyCapture is null)
            return base.ProcessCmdKey(ref msg, keyData);

        // Modifier bits are masked off, so Shift+A is looked up as A.
        var keyCode = keyData & Keys.KeyCode;
        var token = InputMapping.KeyEventToRexToken(keyCode);
        // An unbindable key such as Escape ends the capture and leaves the slot as it was.
        if (token is null)
        {
            Status.Text = $"{keyCode} can't be bound; the slot keeps its key.";
            StopCaptures();
        }
        else
        {
            Status.Text = "";
            SetSlot(_keyCapture, token);
        }

        // Returning true swallows the key whether or not it was bound, so Tab, Enter or Escape
        // never act on the form during a capture.
        return true;
    }

    private Button NewPadButton(ControllerActionDef action)
    {
        var button = new Button { Tag = action, Width = 160 };
        button.Click += (_, _) => StartPadCapture(button);
        button.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
                SetPadBinding(button, "");
        };
        PadButtons.Add(button);
        return button;
    }

    private void StartPadCapture(Button button)
    {
        StopCaptures();
        // Without a selected device, or when its state can't be read, no baseline exists and the
        // capture does not start.
        if (DeviceChoice.SelectedItem is not ControllerDeviceInfo device || !_bridge.TryReadState(device.Id, out _padStart))
        {
            Status.Text = "Choose a connected controller first.";
            return;
        }

        _padCapture = button;
        button.Text = "Press a control…";
        _captureTimer.Start();
    }

    // The first control that changes since the capture began gives the token.
    private unsafe void CapturePadTick()
    {
        // A failed read is ignored, and the next tick tries again.
        if (_padCapture is null || DeviceChoice.SelectedItem is not ControllerDeviceInfo device ||
            !_bridge.TryReadState(device.Id, out var now))
            return;

        var start = _padStart;
        string? token = null;
        // Only buttons pressed since the start count, checked from the lowest bit up. With start 0
        // and bit 5 now set, the token is "button:5".
        for (var bit = 0; token is null && bit < 64; bit++)
        {
            if ((now.buttons & ~start.buttons & (1UL << bit)) != 0)
                token = $"button:{bit}";
        }

        // A hat counts when it is non-zero and differs from its start value. Its raw value becomes
        // the token's last part, as in "hat:0:2".
        for (var hat = 0; token is null && hat < now.hat_count; hat++)
        {
            if (now.hats[hat] != 0 && now.hats[hat] != start.hats[hat])
                token = $"hat:{hat}:{now.hats[hat]}";
        }

        // Axes are checked only for actions that allow them, and after buttons and hats, so a
        // button or hat wins on the same tick.
        var allowAxis = ((ControllerActionDef)_padCapture.Tag).AllowAxis;
        for (var axis = 0; token is null && allowAxis && axis < now.axis_count; axis++)
        {
            // With a start of 100 and a reading of -30000, the distance is 30100, which is at
            // least 16000, so the token is "axis:2:100:-30000".
            if (Math.Abs(now.axes[axis] - start.axes[axis]) >= AxisCaptureDistance)
                token = $"axis:{axis}:{start.axes[axis]}:{now.axes[axis]}";
        }

        // When nothing has changed enough yet, the timer keeps polling.
        if (token is not null)
            SetPadBinding(_padCapture, token);
    }

    private void SetPadBinding(Button button, string token)
    {
        _controllerBindings[((ControllerActionDef)button.Tag).ActionKey] = token;
        StopCaptures();
    }

    private void StopCaptures()
    {
        _captureTimer.Stop();
        _keyCapture = null;
        _padCapture = null;
        RefreshButtons();
    }

    private void Save()
    {
        // Unknown lines come first, then every keybind, and the controller line always comes last.
        var lines = _otherLines
            .Concat(_keybinds.Select(pair => pair.Key + "=" + pair.Value))
            .Append(ControllerBindingsKey + "=" + InputMapping.SerializeControllerBindings(_controllerBindings));
        // Rewrites the whole file.
        File.WriteAllLines(_settingsPath, lines);
        Status.Text = "Saved to " + _settingsPath;
    }

    /// <summary>
    /// A bold header is added whenever an item's group differs from the previous item's group.
    /// Items must therefore arrive grouped; a group that shows up again later gets a second header.
    /// </summary>
    private static void AddGrouped<T>(Control column, IEnumerable<T> actions, Func<T, string> group, Func<T, Control> newRow)
    {
        string? current = null;
        foreach (var action in actions)
        {
            if (group(action) != current)
            {
                current = group(action);
                // UseMnemonic is off so an '&' in a name shows as typed.
                column.Controls.Add(new Label
                {
                    Text = current,
                    UseMnemonic = false,
                    AutoSize = true,
                    Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                    Margin = new Padding(0, 12, 0, 4),
                });
            }

            column.Controls.Add(newRow(action));
        }
    }

    private static Control NewRow(object action, Color? dot, string label, params Control[] buttons)
    {
        var row = new FlowLayoutPanel { Tag = action, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // With no color, the dot label stays blank but keeps its 20 px width, so the action names
        // still line up.
        row.Controls.Add(new Label { Text = dot is null ? "" : "●", ForeColor = dot ?? Color.Empty, Width = 20, Height = 28 });
        row.Controls.Add(new Label { Text = label, UseMnemonic = false, Width = 170, Height = 28, TextAlign = ContentAlignment.MiddleLeft });
        row.Controls.AddRange(buttons);
        return row;
    }

    private static FlowLayoutPanel NewColumn() =>
        new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and bridge belong to this form and are disposed with it.
            _captureTimer.Dispose();
            _bridge.Dispose();
        }

        base.Dispose(disposing);
    }
}
