/*
 * Builds a hidden form whose only visible part is a system tray icon. The icon's menu and a
 * double-click toggle the console through Program.ConsoleVisible. Choosing Exit runs
 * Program.ExitCorrectly and then ends the process.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Distropine
{
    public class mainform : Form //formularz obsługujący ikonę w zasobniku systemowym
    {
        public NotifyIcon trayIcon;
        private ContextMenu trayMenu;
      public mainform()
      {
        //init tray icon
        trayMenu = new ContextMenu();
        trayMenu.MenuItems.Add("Show/hide console", new EventHandler(WhenShowHideConsoleMenu));
        trayMenu.MenuItems.Add("Exit", new EventHandler(WhenExitMenu));
        trayIcon = new NotifyIcon();
        trayIcon.Text = "Distropine";
        trayIcon.Icon = new Icon("icon.ico", 48, 48);
        trayIcon.ContextMenu = trayMenu;
        trayIcon.Visible = true;
        trayIcon.DoubleClick += WhenShowHideConsoleMenu;
      }

      protected override void OnLoad(EventArgs a)
      {
        // Hiding the form before base.OnLoad keeps it from appearing on screen or in the taskbar,
        // so only the tray icon shows.
        Visible = false;
        ShowInTaskbar = false;
        base.OnLoad(a);
      }

      public void WhenExitMenu(object sender, EventArgs e)
      {
        Program.ExitCorrectly();
        // Environment.Exit stops the whole process with code 0, including any threads that are
        // still running.
        Environment.Exit(0);
      }

      private void WhenShowHideConsoleMenu(object sender, EventArgs e)
      {
        Program.ConsoleVisible = !Program.ConsoleVisible;
      }

      protected override void Dispose(bool isDisposing)
      {
          if (isDisposing)
          {
              // Disposing the NotifyIcon takes it out of the tray.
              trayIcon.Dispose();
          }
          base.Dispose(isDisposing);
      }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // mainform
            // 
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Name = "mainform";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.mainform_FormClosed);
            this.Load += new System.EventHandler(this.mainform_Load);
            this.ResumeLayout(false);

        }

        private void mainform_FormClosed(object sender, FormClosedEventArgs e)
        {
            WhenExitMenu(sender, e);
        }

        private void mainform_Load(object sender, EventArgs e)
        {

        }
    }
}
