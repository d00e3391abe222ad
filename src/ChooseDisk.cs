/*
 * Dialog that lists the disks with enough free space so the user picks the one that will hold the
 * resource and app folders. OK closes it with DialogResult.OK, Cancel with DialogResult.Cancel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ResourceHelperUtil
{
    public class ChooseDisk : Form
    {
        private ListBox diskListBox = new ListBox();

        /// <summary>
        /// The disk picked when OK was clicked; it is kept after the dialog is disposed.
        /// </summary>
        public DiskInfo SelectedDisk { get; private set; }

        public ChooseDisk(string oldResourcePath, long leastSize, List<DiskInfo> diskList, bool isTaskEasy)
        {
            Text = "选择资源磁盘";
            ClientSize = new Size(420, 260);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            Label infoLabel = new Label();
            infoLabel.Dock = DockStyle.Top;
            infoLabel.Height = 60;
            infoLabel.Text = string.Format("请选择可用空间在{0} G以上的磁盘，用于存放资源和应用。\n当前资源路径：{1}",
                DiskInfo.longSizeToGbStr(leastSize), oldResourcePath);
            if (!isTaskEasy) {
                infoLabel.Text += "\n当前资源较多，迁移需要一些时间。";
            }

            foreach (DiskInfo disk in diskList) {
                diskListBox.Items.Add(string.Format("{0}    可用 {1} G", disk.RootPath, DiskInfo.longSizeToGbStr(disk.FreeSize)));
            }
            diskListBox.SelectedIndex = 0;
            diskListBox.Dock = DockStyle.Fill;

            Button okButton = new Button { Text = "确定", DialogResult = DialogResult.OK };
            okButton.Click += (sender, e) => SelectedDisk = diskList[diskListBox.SelectedIndex];
            Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // The filling list is added first so that it takes the room left by the docked bars.
            Controls.Add(diskListBox);
            Controls.Add(buttonPanel);
            Controls.Add(infoLabel);
        }
    }
}
