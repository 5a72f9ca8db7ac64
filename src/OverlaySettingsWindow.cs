/*
 * A fixed-size Rhino-styled form that edits the controller's overlay options. Each control's
 * change handler copies the current options with one field replaced and passes the result to
 * Change, which applies it for the active document or the constructor's document and may show a
 * preview. In the other direction, Sync copies the controller's options back into every control
 * whenever the controller raises OptionsChanged and once at construction. The syncing flag is set
 * while Sync runs so those writes do not loop back through Change. The subscription is removed
 * when the form closes.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CommandOverlay
{
    public sealed class OverlaySettingsWindow : Form
    {
        /// <summary>
        /// Shared controller whose Options record is the single source of values; the form keeps no
        /// option state of its own.
        /// </summary>
        private readonly OverlayController controller;
        private readonly RhinoDoc document;

        private readonly CheckBox power = new CheckBox { Text = "Enable command overlay" };
        private readonly CheckBox showIcon = new CheckBox { Text = "Show command icon" };
        private readonly DropDown family = new DropDown();
        private readonly DropDown background = new DropDown();
        private readonly DropDown iconTheme = new DropDown();
        /// <summary>
        /// The sliders start at ±500 while the steppers allow ±10000; SyncSlider widens a slider's
        /// range when a stepper value falls outside it.
        /// </summary>
        private readonly Slider horizontalSlider = new Slider { MinValue = -500, MaxValue = 500 };
        private readonly Slider verticalSlider = new Slider { MinValue = -500, MaxValue = 500 };
        private readonly NumericStepper offsetX = new NumericStepper
        {
            MinValue = -10000,
            MaxValue = 10000,
            Increment = 1,
            DecimalPlaces = 0,
            Width = 80,
            ToolTip = "Additional pixels from the chosen position. Positive moves inward from a corner, or right from center."
        };
        private readonly NumericStepper offsetY = new NumericStepper
        {
            MinValue = -10000,
            MaxValue = 10000,
            Increment = 1,
            DecimalPlaces = 0,
            Width = 80,
            ToolTip = "Additional pixels from the chosen position. Positive moves down from the top or up from the bottom."
        };
        /// <summary>
        /// Whole seconds from 0 to 30, written straight to HoldSeconds.
        /// </summary>
        private readonly NumericStepper duration = new NumericStepper
        {
            MinValue = 0, MaxValue = 30, Increment = 1, DecimalPlaces = 0, Width = 65
        };
        private readonly Button preview = new Button { Text = "Preview" };
        private readonly Label status = new Label { Visible = false };
        /// <summary>
        /// Filled by the local Position function so that Sync can check the radio that matches the
        /// current option.
        /// </summary>
        private readonly Dictionary<OverlayPosition, RadioButton> positions = new Dictionary<OverlayPosition, RadioButton>();
        /// <summary>
        /// True only inside Sync; every handler checks it so that values being loaded into controls
        /// are not sent back to the controller as user edits.
        /// </summary>
        private bool syncing;

        public OverlaySettingsWindow(OverlayController controller, RhinoDoc document)
        {
            this.controller = controller;
            this.document = document;
            Title = "Command Overlay";
            Resizable = false;
            Maximizable = false;
            Minimizable = false;
            Padding = 12;
            ClientSize = new Size(400, 540);

            // Item order is meaningful: family index 1 means ModernIcons, background index 0 means
            // Dark, and the iconTheme index is cast directly to OverlayIconTheme, so these lists
            // must keep the enum's order.
            family.Items.Add("Rhino 8");
            family.Items.Add("Rhino 9");
            background.Items.Add("Dark");
            background.Items.Add("Light");
            iconTheme.Items.Add("Match background");
            iconTheme.Items.Add("Light");
            iconTheme.Items.Add("Dark");

            // The first radio created becomes the group owner, and each later one is built with
            // it, so the six positions form one exclusive group.
            RadioButton first = null;
            RadioButton Position(OverlayPosition value, string title)
            {
                var radio = first == null ? new RadioButton() : new RadioButton(first);
                first ??= radio;
                radio.Text = title;
                positions[value] = radio;
                // Selecting one radio also fires CheckedChanged on the radio being cleared, so
                // only the newly checked one applies its captured position.
                radio.CheckedChanged += (s, e) =>
                {
                    if (!syncing && radio.Checked)
                        Change(controller.Options with { Position = value });
                };
                return radio;
            }

            var grid = new TableLayout { Spacing = new Size(12, 10), Rows =
            {
                new TableRow(new TableCell(Position(OverlayPosition.TopLeft, "Top left"), true),
                    new TableCell(Position(OverlayPosition.TopCenter, "Top center"), true),
                    new TableCell(Position(OverlayPosition.TopRight, "Top right"), true)),
                new TableRow(new TableCell(Position(OverlayPosition.BottomLeft, "Bottom left"), true),
                    new TableCell(Position(OverlayPosition.BottomCenter, "Bottom center"), true),
                    new TableCell(Position(OverlayPosition.BottomRight, "Bottom right"), true))
            }};
            var placement = new DynamicLayout { Spacing = new Size(8, 12) };
            placement.AddRow(grid);
            placement.AddRow(new TableLayout
            {
                Spacing = new Size(10, 8),
                Rows =
                {
                    new TableRow((TableCell)Label("Horizontal offset")),
                    new TableRow(new TableCell(horizontalSlider, true), (TableCell)offsetX, (TableCell)Label("px")),
                    new TableRow((TableCell)Label("Vertical offset")),
                    new TableRow(new TableCell(verticalSlider, true), (TableCell)offsetY, (TableCell)Label("px"))
                }
            });
            var position = new GroupBox { Text = "Position", Padding = 10, Content = placement };
            var look = new DynamicLayout { Spacing = new Size(8, 10) };
            look.AddRow(showIcon);
            look.AddRow(new TableLayout { Spacing = new Size(14, 8), Rows =
            {
                new TableRow((TableCell)Label("Icon style"), new TableCell(family, true)),
                new TableRow((TableCell)Label("Icon theme"), (TableCell)iconTheme),
                new TableRow((TableCell)Label("Background"), (TableCell)background)
            }});
            var durationLayout = new DynamicLayout { Spacing = new Size(8, 6) };
            durationLayout.AddRow(new TableLayout { Spacing = new Size(8, 6), Rows =
            {
                new TableRow((TableCell)Label("Keep visible"), (TableCell)duration,
                    new TableCell(Label("seconds after command"), true))
            }});
            durationLayout.AddRow(Label("Set to 0 to show only while running a command."));
            var close = new Button { Text = "Close" };
            close.Click += (s, e) => Close();

            var appearance = new GroupBox { Text = "Appearance", Padding = 10, Content = look };
            var timingGroup = new GroupBox { Text = "Duration", Padding = 10, Content = durationLayout };
            var content = new DynamicLayout { Spacing = new Size(8, 10) };
            content.AddRow(power);
            content.AddRow(position);
            content.AddRow(appearance);
            content.AddRow(timingGroup);
            // A spacer that stretches vertically, so the status label and the buttons sit at the
            // bottom of the window.
            content.Add(null, true, true);
            content.AddRow(status);
            content.AddRow(new TableLayout { Spacing = new Size(8, 0), Rows =
            {
                new TableRow(new TableCell(null, true), (TableCell)preview, (TableCell)close)
            }});
            Content = content;

            // Enabled and HoldSeconds changes pass false so they never trigger a preview; every
            // other change previews when the overlay is enabled.
            power.CheckedChanged += (s, e) => { if (!syncing) Change(controller.Options with
                { Enabled = power.Checked.GetValueOrDefault() }, false); };
            showIcon.CheckedChanged += (s, e) => { if (!syncing)
                Change(controller.Options with { ShowIcon = showIcon.Checked.GetValueOrDefault() }); };
            family.SelectedIndexChanged += (s, e) => { if (!syncing)
                Change(controller.Options with { ModernIcons = family.SelectedIndex == 1 }); };
            background.SelectedIndexChanged += (s, e) => { if (!syncing)
                Change(controller.Options with { Dark = background.SelectedIndex == 0 }); };
            iconTheme.SelectedIndexChanged += (s, e) => { if (!syncing)
                Change(controller.Options with { IconTheme = (OverlayIconTheme)iconTheme.SelectedIndex }); };
            // Slider and stepper both write the same offset; the other control catches up on the
            // next Sync.
            horizontalSlider.ValueChanged += (s, e) => { if (!syncing) Change(controller.Options with { OffsetX = horizontalSlider.Value }); };
            verticalSlider.ValueChanged += (s, e) => { if (!syncing) Change(controller.Options with { OffsetY = verticalSlider.Value }); };
            // NumericStepper values are doubles; the cast drops any fractional part before storing
            // the offset.
            offsetX.ValueChanged += (s, e) => { if (!syncing) Change(controller.Options with { OffsetX = (int)offsetX.Value }); };
            offsetY.ValueChanged += (s, e) => { if (!syncing) Change(controller.Options with { OffsetY = (int)offsetY.Value }); };
            duration.ValueChanged += (s, e) => { if (!syncing) Change(controller.Options with { HoldSeconds = duration.Value }, false); };
            preview.Click += (s, e) =>
            {
                // Shows the preview directly, without changing any option.
                controller.Configure("Preview", TargetDocument());
            };
            // Handled through a named method so that Closed can detach the same delegate, keeping
            // the controller from calling into a closed form.
            controller.OptionsChanged += Changed;
            Closed += (s, e) => controller.OptionsChanged -= Changed;

            this.UseRhinoStyle();
            // Loads the controls from the current options before the window is shown.
            Sync();
        }

        private static Label Label(string text) => new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// Prefers whichever document is active now, falling back to the one the window was opened
        /// with when there is none.
        /// </summary>
        private RhinoDoc TargetDocument() => RhinoDoc.ActiveDoc ?? document;

        /// <summary>
        /// Applies the new options first, then previews only when asked and when the new options
        /// have the overlay enabled.
        /// </summary>
        private void Change(OverlayOptions next, bool showPreview = true)
        {
            controller.ApplyOptions(next, TargetDocument(), true);
            if (showPreview && next.Enabled) controller.Configure("Preview", TargetDocument());
        }

        /// <summary>
        /// Min and max are set before the value so an offset outside ±500 is not clamped. For
        /// example, -800 gives a range of -800 to 500. An offset back inside the range restores
        /// ±500 on the next call.
        /// </summary>
        private static void SyncSlider(Slider slider, int value)
        {
            slider.MinValue = Math.Min(-500, value);
            slider.MaxValue = Math.Max(500, value);
            slider.Value = value;
        }

        private void Changed(object sender, EventArgs e) => Sync();

        /// <summary>
        /// The try/finally makes sure syncing is cleared even if setting a control throws,
        /// otherwise all later user edits would be ignored.
        /// </summary>
        private void Sync()
        {
            syncing = true;
            try
            {
                var o = controller.Options;
                power.Checked = o.Enabled;
                showIcon.Checked = o.ShowIcon;
                offsetX.Value = o.OffsetX;
                offsetY.Value = o.OffsetY;
                SyncSlider(horizontalSlider, o.OffsetX);
                SyncSlider(verticalSlider, o.OffsetY);
                family.SelectedIndex = o.ModernIcons ? 1 : 0;
                background.SelectedIndex = o.Dark ? 0 : 1;
                iconTheme.SelectedIndex = (int)o.IconTheme;
                duration.Value = o.HoldSeconds;
                // Icon style and theme are only editable while the icon is shown, and Preview only
                // while the overlay is enabled.
                family.Enabled = iconTheme.Enabled = o.ShowIcon;
                preview.Enabled = o.Enabled;
                // Every radio is set explicitly, not just the selected one, so no earlier position
                // stays checked.
                foreach (var item in positions) item.Value.Checked = item.Key == o.Position;
                // Only a fixed message is shown; the error's contents are not displayed.
                status.Visible = controller.SettingsError != null;
                status.Text = controller.SettingsError == null ? "" :
                    "Settings could not be saved.";
            }
            finally { syncing = false; }
        }
    }
}
