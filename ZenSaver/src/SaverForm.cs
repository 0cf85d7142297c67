/*
 * Hosts the renderer in a borderless form. It either covers the primary screen with the cursor
 * hidden or is reparented as a child that fills a preview host window. The renderer is created in
 * OnShown, once the window handle exists. A 16 ms timer then draws one frame per tick, using the
 * seconds elapsed since the form was built. Closing stops the timer before disposing the renderer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenSaver {
    // the saver's window: full screen (/s) or a child of the preview pane (/p)
    internal class SaverForm : Form {
        const int GWL_STYLE = -16, WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);
        readonly Settings st;
        readonly IntPtr host;
        readonly Timer timer = new Timer();
        readonly DateTime start = DateTime.Now;
        Renderer gl;
        Point? mouse;

        public SaverForm(Settings st, IntPtr host) {
            this.st = st; this.host = host;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            // Opaque with painting done by the form itself keeps WinForms from erasing over the GL
            // output.
            SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            if (host == IntPtr.Zero) {
                Bounds = Screen.PrimaryScreen.Bounds;
                TopMost = true;
                Cursor.Hide();
            }
            // A WinForms timer ticks on the UI thread, so GL stays on the thread where the context
            // was made; 16 ms allows at most about 60 frames per second.
            timer.Interval = 16;
            timer.Tick += delegate { Tick(); };
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (host != IntPtr.Zero) {
                Win.SetParent(Handle, host);
                // The window must become a true child: the style gains WS_CHILD and loses
                // WS_POPUP, so it moves and clips with the host.
                Win.SetWindowLong(Handle, GWL_STYLE, (Win.GetWindowLong(Handle, GWL_STYLE) | WS_CHILD) & ~WS_POPUP);
                Win.RECT r;
                Win.GetClientRect(host, out r);
                // Child bounds are in the host's client coordinates, so this covers the whole pane
                // from 0,0.
                Bounds = new Rectangle(0, 0, r.R - r.L, r.B - r.T);
            }
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            gl = new Renderer(Handle, st);
            timer.Start();
        }

        void Tick() {
            // the preview ends by itself once its host window is gone: this child window went with it,
            // so there is no window left to close
            if (host != IntPtr.Zero && !Win.IsWindow(host)) { timer.Stop(); Environment.Exit(0); }
            // Time is wall-clock seconds since the form was constructed.
            gl.Frame((DateTime.Now - start).TotalSeconds, ClientSize.Width, ClientSize.Height);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            timer.Stop();
            if (gl != null) gl.Dispose();
            base.OnFormClosed(e);
        }

        // full screen only: any key, click or real mouse move ends the saver
        protected override void OnKeyDown(KeyEventArgs e) { if (host == IntPtr.Zero) Close(); }
        protected override void OnMouseDown(MouseEventArgs e) { if (host == IntPtr.Zero) Close(); }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (host != IntPtr.Zero) return;
            // The first move only records a position, because a move event can arrive without the
            // user touching the mouse; a later move of more than 5 pixels on either axis closes
            // the form.
            if (mouse == null) mouse = e.Location;
            else if (Math.Abs(e.X - mouse.Value.X) > 5 || Math.Abs(e.Y - mouse.Value.Y) > 5) Close();
        }
    }
}
