/*
 * Runs a desktop window that fronts a local file-exchange Server: the form creates the server,
 * starts it on Load and stops it when closing. Files chosen in a dialog or dropped on the list are
 * passed to the server for sharing, and the list is rebuilt from the server's snapshot after each
 * change. The server's Received event is queued onto the form's thread with BeginInvoke before
 * OnReceived touches a label. All visible text comes from Localizer, and ApplyText has to run
 * again whenever the language flag changes. A firewall notice is shown on first run only,
 * remembered by a marker file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace BearDrop
{
    /******************** window / entry ********************/
    internal class MainForm : Form
    {
        /// <summary>
        /// One server per form; it is created in the constructor but only started in OnStart.
        /// </summary>
        private readonly Server server;
        private Label status, urlLabel, recvLabel;
        private ListBox shareList;
        private Button addBtn, openFolderBtn, openPageBtn, clearBtn, langBtn;

        public MainForm()
        {
            server = new Server();
            Text = "BearDrop";
            StartPosition = FormStartPosition.CenterScreen;
            Width = 520; Height = 440;
            MinimumSize = new Size(460, 400);
            Font = new Font("Segoe UI", 9.5f);
            try { Icon = SystemIcons.Application; } catch { }

            // Queued with BeginInvoke so OnReceived runs on the UI thread. The server is started
            // only in Load, so the window handle that BeginInvoke needs already exists by then.
            server.Received += delegate(string p) { BeginInvoke((Action)(() => OnReceived(p))); };

            langBtn = new Button();
            // X is taken from the Width set above (520 - 90 = 430), and the right anchor keeps the
            // button at that offset from the right edge when the window is resized.
            langBtn.SetBounds(Width - 90, 10, 60, 26);
            langBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Flips the language, persists it, then relabels every control, because labels are not
            // updated on their own.
            langBtn.Click += delegate { Localizer.IsChinese = !Localizer.IsChinese; Localizer.Save(); ApplyText(); };
            Controls.Add(langBtn);

            status = new Label(); status.SetBounds(16, 16, 380, 24);
            status.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(status);

            urlLabel = new Label();
            urlLabel.SetBounds(16, 44, 480, 22);
            urlLabel.ForeColor = Color.DimGray;
            urlLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(urlLabel);

            openPageBtn = new Button(); openPageBtn.SetBounds(16, 76, 150, 34);
            openPageBtn.Click += delegate { OpenPage(); };
            Controls.Add(openPageBtn);

            addBtn = new Button(); addBtn.SetBounds(176, 76, 150, 34);
            addBtn.Click += delegate { AddFiles(); };
            Controls.Add(addBtn);

            openFolderBtn = new Button(); openFolderBtn.SetBounds(336, 76, 150, 34);
            openFolderBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Opens the receive folder through the shell; any failure is ignored silently.
            openFolderBtn.Click += delegate { try { Process.Start(server.ReceivedDir); } catch { } };
            Controls.Add(openFolderBtn);

            recvLabel = new Label();
            recvLabel.SetBounds(16, 120, 480, 20);
            recvLabel.ForeColor = Color.DimGray;
            recvLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(recvLabel);

            shareList = new ListBox();
            shareList.SetBounds(16, 148, 470, 200);
            shareList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            shareList.AllowDrop = true;
            // Only file drops get the Copy effect; other data leaves the effect at None, so no
            // drop is accepted.
            shareList.DragEnter += delegate(object s, DragEventArgs e) {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            shareList.DragDrop += delegate(object s, DragEventArgs e) {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Folders and paths that no longer exist fail File.Exists and are skipped.
                foreach (string f in files) { if (File.Exists(f)) server.AddShared(f); }
                RefreshShare();
            };
            Controls.Add(shareList);

            clearBtn = new Button();
            clearBtn.SetBounds(16, 356, 120, 30);
            clearBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            clearBtn.Click += delegate { server.ClearShared(); RefreshShare(); };
            Controls.Add(clearBtn);

            Load += delegate { OnStart(); };
        }

        /// <summary>
        /// The server is started before ApplyText so the status text and MobileUrl reflect whether
        /// it actually came up.
        /// </summary>
        private void OnStart()
        {
            // A failed start shows a message and the form still opens; the status line then says
            // the service is not running.
            try { server.Start(); }
            catch (Exception e)
            { MessageBox.Show(this, Localizer.Translate("无法启动服务：", "Could not start the service: ") + e.Message, "BearDrop"); }
            ApplyText();
            RefreshShare();
            FirstRunFirewallNote();
            OpenPage();
        }

        /// <summary>
        /// Rebuilds every caption from the current language and server state; it is called at
        /// startup and after each language toggle.
        /// </summary>
        private void ApplyText()
        {
            langBtn.Text = Localizer.IsChinese ? "EN" : "中";
            status.Text = server.Running
                ? Localizer.Translate("正在运行 — 已在浏览器打开页面", "Running — page opened in your browser")
                : Localizer.Translate("服务未启动", "The service is not running");
            // The phone uses MobileUrl, while OpenPage uses the loopback address for this
            // machine's own browser.
            urlLabel.Text = Localizer.Translate("手机扫码或打开：", "On your phone, scan the QR or open: ") + server.MobileUrl();
            openPageBtn.Text = Localizer.Translate("重新打开页面", "Open page");
            addBtn.Text = Localizer.Translate("添加文件（给手机下载）", "Add files to share");
            openFolderBtn.Text = Localizer.Translate("打开接收文件夹", "Received folder");
            clearBtn.Text = Localizer.Translate("清空分享", "Clear");
            recvLabel.Text = Localizer.Translate("手机传来的文件保存到：", "Files from your phone are saved to: ") + server.ReceivedDir;
        }

        private void OpenPage()
        {
            // The loopback URL only reaches this computer, and errors from the browser launch are
            // swallowed.
            try { Process.Start("http://127.0.0.1:" + server.Port + "/"); } catch { }
        }

        private void AddFiles()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Multiselect = true;
                ofd.Title = Localizer.Translate("选择要分享给手机的文件", "Choose files to share with your phone");
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    foreach (string f in ofd.FileNames) server.AddShared(f);
                    RefreshShare();
                }
            }
        }

        private void RefreshShare()
        {
            // BeginUpdate/EndUpdate suppress repainting while the list is cleared and refilled
            // from a fresh snapshot.
            shareList.BeginUpdate();
            shareList.Items.Clear();
            List<SharedFile> snap = server.SharedSnapshot();
            // With nothing shared, a hint line is added as an ordinary item; it is text, not a
            // file entry.
            if (snap.Count == 0)
                shareList.Items.Add(Localizer.Translate("（还没有分享文件。点「添加文件」或把文件拖到这里，手机即可下载）",
                                          "(No shared files yet. Click “Add files” or drop files here for your phone to download.)"));
            else foreach (SharedFile f in snap)
                shareList.Items.Add(f.Name + "   (" + FmtSize(f.Size) + ")");
            shareList.EndUpdate();
        }

        private void OnReceived(string path)
        {
            // Only the file name is shown, and an exception from GetFileName leaves the status
            // text as it was.
            try { status.Text = Localizer.Translate("已收到：", "Received: ") + Path.GetFileName(path); } catch { }
        }

        private void FirstRunFirewallNote()
        {
            // Only the existence of AppData\BearDrop\fw.ok matters; its contents are never read.
            string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BearDrop", "fw.ok");
            try { if (File.Exists(marker)) return; } catch { }
            MessageBox.Show(this,
                Localizer.Translate("BearDrop 需要在局域网里和你的手机通信。\n\nWindows 第一次可能会弹出防火墙提示，请勾选「专用网络」并点「允许访问」。\n\n只在你信任的 Wi‑Fi（如家里）使用。",
                    "BearDrop talks to your phone over the local network.\n\nWindows may ask about the firewall the first time — please tick “Private networks” and click “Allow access”.\n\nUse it only on a Wi‑Fi you trust, such as at home."),
                "BearDrop");
            // The BearDrop folder is created first, since WriteAllText does not create it.
            try { Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker, "1"); } catch { }
        }

        /// <summary>
        /// Uses binary units and the current culture's decimal format. For example, 1536 gives "1.5
        /// KB", 5242880 gives "5.0 MB", and values of 1 GiB and up get two decimals.
        /// </summary>
        private static string FmtSize(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("0.0") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (n / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stop errors are ignored so the window can always close.
            try { server.Stop(); } catch { }
            base.OnFormClosing(e);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and OLE drag-and-drop require a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // The saved language is loaded before the form exists, so the first ApplyText already
            // uses it.
            Localizer.Load();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
