/*
 * Builds the /c dialog in code: a two-column table of labelled number boxes, an HDR check box
 * spanning both columns, and an OK/Cancel row. The controls start from the Settings object passed
 * in, with density shown as a percentage. Only OK's click handler writes the values back and saves
 * them to the registry, so Cancel or Esc leaves both the object and the registry unchanged.
 */
using System;
using System.Windows.Forms;

namespace ZenSaver {
    // the /c dialog: OK stores the settings, Cancel stores nothing
    internal class SettingsForm : Form {
        readonly Settings st;
        readonly NumericUpDown density = new NumericUpDown(), scene = new NumericUpDown(), peak = new NumericUpDown();
        readonly CheckBox hdr = new CheckBox();

        public SettingsForm(Settings st) {
            this.st = st;
            Text = "Sakura Zen Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.ColumnCount = 2; grid.AutoSize = true; grid.Dock = DockStyle.Fill;
            // Density is shown as a percentage between 50 and 200, so a scale of 1.0 appears as
            // 100.
            Setup(density, 50, 200, (decimal)(st.DensityScale * 100), 10);
            Setup(scene, 10, 300, (decimal)st.SceneSeconds, 5);
            Setup(peak, 400, 10000, (decimal)st.Peak, 100);
            // The box is checked for HDR, which is the inverse of Sdr.
            hdr.Text = "HDR10 output (for an HDR display)"; hdr.AutoSize = true; hdr.Checked = !st.Sdr;
            Row(grid, "Density (%)", density);
            Row(grid, "Seconds per scene", scene);
            // The grid fills left to right, so each Row adds a label and then its control, and a
            // control that spans both columns takes a whole row.
            grid.Controls.Add(hdr); grid.SetColumnSpan(hdr, 2);
            Row(grid, "Display peak (nits)", peak);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.FlowDirection = FlowDirection.RightToLeft; buttons.AutoSize = true; buttons.Dock = DockStyle.Fill;
            Button cancel = new Button(); cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel;
            Button ok = new Button(); ok.Text = "OK"; ok.DialogResult = DialogResult.OK;
            ok.Click += delegate { Store(); };
            // With right-to-left flow, Cancel is added first and so sits at the right edge.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            grid.Controls.Add(buttons); grid.SetColumnSpan(buttons, 2);
            Controls.Add(grid);
            AcceptButton = ok; CancelButton = cancel;
        }

        static void Setup(NumericUpDown n, int lo, int hi, decimal v, int step) {
            // The value is clamped first, since NumericUpDown throws on a value outside Minimum to
            // Maximum.
            n.Minimum = lo; n.Maximum = hi; n.Increment = step; n.Value = Math.Max(lo, Math.Min(hi, v));
        }

        static void Row(TableLayoutPanel grid, string text, Control c) {
            Label l = new Label(); l.Text = text; l.AutoSize = true; l.Anchor = AnchorStyles.Left;
            grid.Controls.Add(l); grid.Controls.Add(c);
        }

        // the dialog's values into the settings, saved
        void Store() {
            // For example, 150 percent becomes a scale of 1.5.
            st.DensityScale = (float)density.Value / 100f;
            st.SceneSeconds = (float)scene.Value;
            st.Sdr = !hdr.Checked;
            st.Peak = (float)peak.Value;
            st.Save();
        }
    }
}
