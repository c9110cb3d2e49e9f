using System.Drawing;
using System.Windows.Forms;

namespace OtmServiceApplication
{
    /// <summary>
    /// A small window that tells what is being done. Its caller blocks the UI thread meanwhile,
    /// so it has its window shown and painted at once, and again when its text changes.
    /// </summary>
    public class PleaseWaitDialog : Form
    {
        private Label m_label;

        public PleaseWaitDialog(string text)
        {
            m_label = new Label();
            m_label.Dock = DockStyle.Fill;
            m_label.TextAlign = ContentAlignment.MiddleCenter;
            m_label.Text = text;
            Controls.Add(m_label);

            Text = "OTM";
            ClientSize = new Size(300, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
        }

        public void SetText(string text)
        {
            m_label.Text = text;
            Application.DoEvents();
        }

        public new void Show()
        {
            base.Show();
            Application.DoEvents();
        }
    }
}
