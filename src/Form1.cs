/*
 * A window with four controller rows, each a status label, nine number boxes and a Send button,
 * all backed by one unmanaged controller struct. The constructor builds the rows and shows each
 * slot's Connected flag. Send passes a row's nine values to that row's SendReport function, and a
 * false result marks the row not connected. Closing the form destroys and frees the struct.
 */
using System.Drawing;
using System.Windows.Forms;

namespace controllerGUI
{
    public unsafe class Form1 : Form
    {
        private controller* c;
        private Label[] labels = new Label[4];
        private NumericUpDown[,] values = new NumericUpDown[4, 9];
        private Button[] buttons = new Button[4];

        public Form1()
        {
            // The struct lives in Module.malloc memory and is released in OnFormClosed by Destroy
            // and then free.
            c = Module.Construct((controller*)Module.malloc((uint)sizeof(controller)));
            Text = "controllerGUI";
            ClientSize = new Size(790, 140);
            for (int n = 0; n < 4; n++)
            {
                // Each lambda captures its own copy, because capturing n would give every button
                // the final value 4.
                int row = n;
                labels[n] = new Label { Location = new Point(10, 14 + 30 * n), AutoSize = true };
                Controls.Add(labels[n]);
                for (int k = 0; k < 9; k++)
                {
                    // Maximum 255 and the default Minimum of 0 keep each value in byte range.
                    values[n, k] = new NumericUpDown { Location = new Point(180 + 55 * k, 10 + 30 * n), Width = 50, Maximum = 255 };
                    Controls.Add(values[n, k]);
                }
                buttons[n] = new Button { Location = new Point(700, 9 + 30 * n), Text = "Send" };
                buttons[n].Click += (sender, e) => Send(row);
                Controls.Add(buttons[n]);
                // State is read only here, and afterwards only a failed send changes it.
                ShowState(n, c->Connected[n] != 0);
            }
        }

        private void ShowState(int n, bool connected)
        {
            labels[n].Text = "Controller " + (n + 1) + (connected ? ": connected" : ": not connected");
            buttons[n].Enabled = connected;
        }

        private void Send(int n)
        {
            int[] v = new int[9];
            for (int k = 0; k < 9; k++)
                v[k] = (int)values[n, k].Value;
            bool sent;
            // Any row other than 0, 1 or 2 goes to SendReport4.
            if (n == 0)
                sent = Module.SendReport1(c, v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
            else if (n == 1)
                sent = Module.SendReport2(c, v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
            else if (n == 2)
                sent = Module.SendReport3(c, v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
            else
                sent = Module.SendReport4(c, v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8]);
            // Once disabled, the row's button is never enabled again.
            if (!sent)
                ShowState(n, false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Module.Destroy(c);
            Module.free(c);
            base.OnFormClosed(e);
        }
    }
}
