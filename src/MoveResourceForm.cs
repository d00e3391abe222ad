/*
 * Progress dialog that moves the items of a ResourceMoveTask in list order on a worker thread. A
 * file goes to its destination, or, when the destination already exists, only its source goes; a
 * directory item, which follows everything beneath it, removes its emptied source folder. It closes
 * with DialogResult.OK when every item moved, Abort when an item failed and Cancel when cancelled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ResourceHelperUtil
{
    public class MoveResourceForm : Form
    {
        private ResourceMoveTask task;
        private ProgressBar progressBar = new ProgressBar();
        private Button cancelButton = new Button();
        private System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
        private Thread worker;
        private volatile int movedCount = 0;
        private volatile bool cancelled = false;
        private volatile bool failed = false;

        /// <summary>
        /// False hides the cancel button, so the move always runs to the end.
        /// </summary>
        public bool EnableCancel { get; set; } = true;

        /// <summary>
        /// srcPath and dstPath are shown to the user; refreshInterval is the time in milliseconds
        /// between two progress updates.
        /// </summary>
        public MoveResourceForm(ResourceMoveTask task, string srcPath, string dstPath, int refreshInterval)
        {
            this.task = task;
            Text = "资源迁移";
            ClientSize = new Size(420, 120);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;

            Label infoLabel = new Label { Dock = DockStyle.Top, Height = 48 };
            infoLabel.Text = string.Format("正在将资源从 {0} 迁移到 {1}，请稍候……", srcPath, dstPath);
            progressBar.Dock = DockStyle.Top;
            progressBar.Maximum = task.ResourceList.Count;
            cancelButton.Text = "取消";
            cancelButton.Location = new Point(330, 85);
            cancelButton.Click += (sender, e) => { cancelled = true; cancelButton.Enabled = false; };
            Controls.Add(cancelButton);
            Controls.Add(progressBar);
            Controls.Add(infoLabel);

            refreshTimer.Interval = refreshInterval;
            refreshTimer.Tick += onRefresh;
        }

        public void startAndShowDialog()
        {
            cancelButton.Visible = EnableCancel;
            ShowDialog();
            refreshTimer.Stop();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            worker = new Thread(moveAll);
            worker.IsBackground = true;
            worker.Start();
            refreshTimer.Start();
        }

        private void moveAll()
        {
            foreach (ResourceMoveTaskItem item in task.ResourceList) {
                if (cancelled) {
                    return;
                }
                try {
                    moveItem(item);
                } catch {
                    failed = true;
                }
                movedCount++;
            }
        }

        private static void moveItem(ResourceMoveTaskItem item)
        {
            ResourceMoveTaskFileItem fileItem = item as ResourceMoveTaskFileItem;
            if (fileItem == null) {
                // Throws when the folder is not empty, that is when something beneath it failed.
                Directory.Delete(((ResourceMoveTaskDirItem)item).RemainPath);
            } else if (File.Exists(fileItem.DstPath)) {
                File.Delete(fileItem.SrcPath);
            } else {
                Directory.CreateDirectory(Path.GetDirectoryName(fileItem.DstPath));
                File.Move(fileItem.SrcPath, fileItem.DstPath);
            }
        }

        private void onRefresh(object sender, EventArgs e)
        {
            progressBar.Value = movedCount;
            if (worker.IsAlive) {
                return;
            }
            if (movedCount < task.ResourceList.Count) {
                DialogResult = DialogResult.Cancel;
            } else {
                DialogResult = failed ? DialogResult.Abort : DialogResult.OK;
            }
        }
    }
}
