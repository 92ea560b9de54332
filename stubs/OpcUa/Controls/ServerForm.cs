// Stand-in for the OPC UA .NET SDK (Opc.Ua.Server.Controls, Opc.Ua.Com): written from the program's callers; not the SDK's code.
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Opc.Ua.Configuration;

namespace Opc.Ua.Server.Controls
{
    /// <summary>A plain window showing the application's name and the server's state; closing it stops the server.</summary>
    public class ServerForm : Form
    {
        private readonly ApplicationInstance m_application;
        private readonly Label m_state;
        private readonly Timer m_timer;

        public ServerForm(ApplicationInstance application)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            m_application = application;

            Text = application.ApplicationName;
            ClientSize = new Size(420, 90);

            Label name = new Label() { Text = application.ApplicationName, Dock = DockStyle.Top, Height = 30, Font = new Font(Font, FontStyle.Bold) };
            m_state = new Label() { Dock = DockStyle.Fill };
            Controls.Add(m_state);
            Controls.Add(name);

            m_timer = new Timer() { Interval = 1000 };
            m_timer.Tick += (sender, e) => UpdateState();
            m_timer.Start();
            UpdateState();
        }

        private void UpdateState()
        {
            StandardServer server = m_application.Server;
            m_state.Text = "State: " + (server == null ? "Not started" : server.IsRunning ? "Running" : "Stopped");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_timer.Stop();
            m_application.Stop();
            base.OnFormClosed(e);
        }
    }

    /// <summary>Shows an exception's messages in a message box.</summary>
    public static class ExceptionDlg
    {
        public static void Show(string caption, Exception e)
        {
            StringBuilder message = new StringBuilder();
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (message.Length > 0)
                {
                    message.AppendLine();
                }
                message.Append(current.GetType().Name).Append(": ").Append(current.Message);
            }

            MessageBox.Show(message.ToString(), caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

namespace Opc.Ua.Com
{
    /// <summary>COM helpers: there is no COM here.</summary>
    public static class ComUtils
    {
        /// <summary>Nothing to initialise without COM.</summary>
        public static void InitializeSecurity()
        {
        }
    }
}
