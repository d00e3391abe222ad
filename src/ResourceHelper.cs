/*
 * Resolves two storage folders, one for resources and one for applications, from values under a
 * local-machine registry key. When the resource value is unset, it lets the user pick a disk with
 * at least 10 GiB free and stores that disk's root plus a fixed folder name for each.
 * checkAndPrepareResourceFlow drives the flow: it reads or chooses the paths and caches them in
 * static fields. It then scans the working directory for driver, osTool, upPackage and app folders
 * into a ResourceMoveTask and hands the task to a progress form. The scan builds destinations from
 * the cached paths, so it must run after they are set.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using Tools;

namespace ResourceHelperUtil
{
    public class ResourceHelper
    {
        /// <summary>
        /// Every registry read and write here goes to HKEY_LOCAL_MACHINE under REG_PATH.
        /// </summary>
        private static RegistryKey ROOT_KEY = Registry.LocalMachine;

        /// <summary>
        /// Assumed transfer rate in bytes per second (20 MiB), used only to turn a byte count into
        /// an estimated duration.
        /// </summary>
        public const double PREDICT_MOVE_SPEED = 20 * 1024 * 1024;
        /** 消除警告门限，当满足资源路径和应用路径以及系统临时目录均不在同一盘时，夹带着的资源超过门限之后，自动迁移资源从确认对话框中消失 */
        public const double NOT_WARNING_THRESHOLD = 100 * 1024 * 1024;
        /// <summary>
        /// The same 100 MiB limit as a long, passed as the stop threshold when summing folder
        /// sizes.
        /// </summary>
        public const long NOT_WARNING_THRESHOLD_LONG = 100 * 1024 * 1024L;

        /// <summary>
        /// Top-level folder name whose contents go to the app path; the three names below go to the
        /// resource path.
        /// </summary>
        private const string APP_PATH = "app";
        private const string DRIVER_PATH = "driver";
        private const string OSTOOL_PATH = "osTool";
        private const string UP_PACKAGE = "upPackage";

        // HKEY_LOCAL_MACHINE
        private const String REG_PATH = "SOFTWARE\\4SService";
        private const String RESOURCE_NAME = "install-path";
        private const String APP_NAME = "app-path";
        private const String REG_APP_PATH = "app-path";
        /// <summary>
        /// Folder names appended to the chosen disk root, so root D:\ gives D:\4SResource and
        /// D:\4SApp.
        /// </summary>
        private const String RESOURCEPATH = "4SResource";
        private const String APPPATH = "4SApp";
        /** 最小磁盘可用空间 */
        private const long LEAST_SIZE = 10 * 1024 * 1024 * 1024L;

        /// <summary>
        /// Cached paths; once non-empty, getResourcePath and getAppPath return them without reading
        /// the registry again.
        /// </summary>
        private static string sResourcePath = null;
        private static string sAppPath = null;

        /// <summary>
        /// oldResourcePath drives the volume comparison, the size estimate and the disk dialog,
        /// while the leftover scan below uses the current working directory.
        /// </summary>
        public static void checkAndPrepareResourceFlow(string oldResourcePath)
        {
            sResourcePath = getResourcePath();
            if (string.IsNullOrEmpty(sResourcePath)) {
                // 预估是否简单
                bool isTaskEasy = testTaskEasy(oldResourcePath);

                // Gets null when no disk qualifies, the user cancels or the registry write fails,
                // and the flow then stops at the next check.
                sResourcePath = chooseDiskForResource(oldResourcePath, isTaskEasy);
            }

            // The app path comes only from the cache or registry; chooseDiskForResource writes it
            // together with the resource path.
            sAppPath = getAppPath();
            if (string.IsNullOrEmpty(sResourcePath) || string.IsNullOrEmpty(sAppPath)) {
                return;
            }

            // Destinations in the task are built from sResourcePath and sAppPath, so both must be
            // set before this call.
            ResourceMoveTask task = ResourceHelper.checkResourceAndAppRemain(Directory.GetCurrentDirectory());
            // The count includes directory items, so any matching folder, even an empty one, makes
            // it nonzero.
            if (task.ResourceList.Count <= 0) {
                return;
            }

            // 如果实际需要移动的容量小于NOT_WARNING_THRESHOLD，自动迁移，不提示用户
            if (getVolume(oldResourcePath) == getVolume(sResourcePath) 
                || task.Size <= NOT_WARNING_THRESHOLD) {
                // task.Size counts only files whose destination does not yet exist, so a large
                // tree that is already mostly copied can still move here without a prompt or a
                // cancel button.
                moveResourceWithoutCancel(task, oldResourcePath, sResourcePath);
                return;
            }

            // 资源不在用一个盘中、并且资源大小超过 NOT_WARNING_THRESHOLD 则提示用户
            if (!isAgreeToMoveResource(task)) {
                return;  // 用户取消
            }

            // Unlike the silent path above, this form keeps cancel enabled.
            moveResource(task, oldResourcePath, sResourcePath);
        }

        private static string getVolume(string path){
            // GetFullPath resolves a relative path against the working directory first, so "." and
            // "C:\4SResource" both give "C:\" when the process runs on drive C.
            return Path.GetPathRoot(Path.GetFullPath(path));
        }

        private static void moveResource(ResourceMoveTask task, string srcPath, string dstPath) {
            MoveResourceForm moveResourceForm = new MoveResourceForm(task, srcPath, dstPath, 1000);
            moveResourceForm.startAndShowDialog();
            moveResourceForm.Dispose();
        }

        private static void moveResourceWithoutCancel(ResourceMoveTask task, string srcPath, string dstPath)
        {
            MoveResourceForm moveResourceForm = new MoveResourceForm(task, srcPath, dstPath, 1000);
            moveResourceForm.EnableCancel = false;
            moveResourceForm.startAndShowDialog();
            moveResourceForm.Dispose();
        }

        private static bool isAgreeToMoveResource(ResourceMoveTask task)
        {
            // The estimate divides task.Size by PREDICT_MOVE_SPEED, so 600 MiB shows as 30
            // seconds.
            DialogResult result = MessageBox.Show(string.Format("是否现在进行资源迁徙，预计需要{0}", getPredictLeftTimeStr(task.Size, PREDICT_MOVE_SPEED)),
                 "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            return result == DialogResult.OK;
        }
        

        private static bool isAgreeToCreateResource() {
            DialogResult result = MessageBox.Show("版本升级，是否选择创建资源路径？", null,
                                                    MessageBoxButtons.OKCancel);

            if (result == DialogResult.OK) {
                return true;
            }
            return false;
        }

        /**
         * 
         * return 为null，表示不需要迁徙路径
         * */
        private static string chooseDiskForResource(string oldResourcePath, bool isTaskEasy)
        {
            string ret = null;
            string appPath = null;
            
            // Only disks reporting at least LEAST_SIZE free are offered; with none, no path is
            // stored and the choice is asked again on the next start.
            List<DiskInfo> diskList = DiskInfo.listDiskWithLeastSize(LEAST_SIZE);
            if (diskList.Count == 0) {
                string info = string.Format("本机系统中未能找到可用空间在{0} G以上的磁盘分区，资源更新功能将受到影响。\n" +
                    "请整理磁盘空间并在下次启动的时候选择", DiskInfo.longSizeToGbStr(LEAST_SIZE));

                MessageBox.Show(info, "提示", MessageBoxButtons.OK);
                return null;
            }

            using (ChooseDisk chooseDiskForm = new ChooseDisk(oldResourcePath, LEAST_SIZE, diskList, isTaskEasy)) {
                DialogResult result = chooseDiskForm.ShowDialog();
                chooseDiskForm.Dispose();
                if (result == DialogResult.OK) {
                    DiskInfo selectedDisk = chooseDiskForm.SelectedDisk;

                    // 并将路径记录到配置资源中
                    ret = Path.Combine(selectedDisk.RootPath, ResourceHelper.RESOURCEPATH);
                    appPath = Path.Combine(selectedDisk.RootPath, ResourceHelper.APPPATH);                
                    // The && skips the app-path write when the resource-path write fails.
                    bool success = RegistryHelper.createValue(ROOT_KEY, REG_PATH, RESOURCE_NAME, ret) &&
                        RegistryHelper.createValue(ROOT_KEY, REG_PATH, APP_NAME, appPath);
                    
                    if (!success) {
                        MessageBox.Show("遇到问题，无法创建资源路径。");
                        ret = null;
                    }
                } else {
                    ret = null;
                }
            }

            return ret;
        }

        public static string getResourcePath()
        {
            if (!string.IsNullOrEmpty(sResourcePath))
            {
                return sResourcePath;
            }

            // The value is cast to string, and null means it is absent.
            string ret = (string)RegistryHelper.getValue(ROOT_KEY, REG_PATH, RESOURCE_NAME);
            // An absent value becomes string.Empty so callers can test with IsNullOrEmpty.
            if (ret == null)
            {
                ret = string.Empty;
            }
            else
            {
                try
                {
                    // The result is discarded; the call only checks that the stored text works as
                    // a path, and any exception makes the value count as unset.
                    Path.Combine(ret, "");
                }
                catch
                {
                    ret = string.Empty;
                }
            }

            return ret;
        }

        public static string getAppPath()
        {
            if (!string.IsNullOrEmpty(sAppPath))
            {
                return sAppPath;
            }

            // Same read and check as getResourcePath, applied to the app-path value.
            string ret = (string)RegistryHelper.getValue(ROOT_KEY, REG_PATH, APP_NAME);
            if (ret == null)
            {
                ret = string.Empty;
            }
            else
            {
                try
                {
                    Path.Combine(ret, "");
                }
                catch
                {
                    ret = string.Empty;
                }
            }

            return ret;

        }


        /// <summary>
        /// Returns true when the destination already exists with the expected MD5, or when a
        /// matching source was moved; a source with a different MD5 is deleted. The comparison
        /// ignores case, so upper- and lower-case hex digests match.
        /// </summary>
        public static bool validateLocalResource(string oldResourcePath, string resourceRelativePath, string md5) {
            bool ret = false; // 资源迁移成功则返回true
            // 先查找是否在新的资源路径,在新路径则需要检查md5是否正确
            string srcFile = Path.Combine(oldResourcePath, resourceRelativePath);
            string dstFile = Path.Combine(ResourceHelper.getResourcePath(), resourceRelativePath);
            bool isDstFileExist = File.Exists(dstFile);
            // An existing destination decides the result on its own, and the source is left
            // untouched whatever the hash says.
            if (isDstFileExist) {
                string md5Exist = MD5Helper.GetMd5OfFile(dstFile);
                return 0 == string.Compare(md5Exist, md5, true);
            }

            // 然后查找doodle 当前目录可以删除
            try {
                if (File.Exists(srcFile)) {
                    string md5Exist = MD5Helper.GetMd5OfFile(srcFile);
                    if (string.Compare(md5Exist, md5, true) == 0) { // 相等，转移文件
                        ret = moveOneResource(srcFile, dstFile);
                    } else {
                        File.Delete(srcFile);
                    }
                }
            } catch { } // try
            // Any exception from hashing, deleting or moving is swallowed by the empty catch,
            // leaving ret false unless the move had already returned true.
            return ret;
        }

        /// <summary>
        /// Success means the form ended with DialogResult.OK; any other result gives false.
        /// </summary>
        public static bool moveOneResource(string srcFile, string dstFile) {
            MoveOneResourceForm form = new MoveOneResourceForm(srcFile, dstFile);
            form.startAndShowDialog();
            DialogResult result = form.DialogResult;
            form.Dispose();
            return result == DialogResult.OK;
        }

        /// <summary>
        /// Returns true when the resource and app folders under oldResourcePath total at most
        /// NOT_WARNING_THRESHOLD. Summing stops once the running total passes that limit, so large
        /// trees are not walked in full.
        /// </summary>
        public static bool testTaskEasy(string oldResourcePath) {
            bool ret = true;
            long size = 0;
            DirectoryInfo oldDir = new DirectoryInfo(oldResourcePath);
            DirectoryInfo[] oldDirs = oldDir.GetDirectories();
            string name = null;
            foreach (DirectoryInfo d in oldDirs) {
                name = Path.GetFileName(d.Name);
                // 迁移资源，自身路径参照系在当前目录下'current'
                if (isResourceDir(name) || isAppDir(name)) {
                    // The running total is carried across folders, so the limit applies to all of
                    // them combined: 60 MiB in driver plus 50 MiB in app gives 110 MiB and false.
                    size = getDirSize(size, d.FullName, NOT_WARNING_THRESHOLD_LONG);
                    if (size > NOT_WARNING_THRESHOLD) {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /**
         * 查询目录的大小，到停止条件为止
         */
        public static long getDirSize(long initSize, string fullPath, long stopThreshold) {
            // Returns initSize plus the bytes found, walking subfolders first and then files. Once
            // the total passes stopThreshold the loops end early, so the result is a partial sum:
            // for example, an initSize of 90 MiB plus one 20 MiB file returns 110 MiB.
            long ret = initSize;
            DirectoryInfo dir = new DirectoryInfo(fullPath);

            DirectoryInfo[] allDir = dir.GetDirectories();
            foreach (DirectoryInfo d in allDir) {
                ret = getDirSize(ret, d.FullName, stopThreshold);
                // Breaking ends only this loop; the file loop below still adds one more file, if
                // any, before its own check.
                if (ret > stopThreshold) {
                    break;
                }
            }

            FileInfo[] allFile = dir.GetFiles();
            foreach (FileInfo file in allFile) {
                ret += file.Length;
                if (ret > stopThreshold) {
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Only direct subfolders matched by isResourceDir or isAppDir are collected; other folders
        /// and loose files are ignored.
        /// </summary>
        public static ResourceMoveTask checkResourceAndAppRemain(string oldResourcePath)
        {
            ResourceMoveTask task = new ResourceMoveTask();

            DirectoryInfo oldDir = new DirectoryInfo(oldResourcePath);
            DirectoryInfo[] oldDirs = oldDir.GetDirectories();

            foreach (DirectoryInfo d in oldDirs)
            {
                // 迁移资源，自身路径参照系在当前目录下'doodle'
                if (isResourceDir(Path.GetFileName(d.Name)))
                {
                    // d.Name becomes the relative root, so the top folder name is kept:
                    // .\driver\a\x.sys maps to the resource path plus driver\a\x.sys.
                    appendResourceList(d.FullName, d.Name, task, sResourcePath);
                }
                else if (isAppDir(Path.GetFileName(d.Name))) {
                    appendResourceList(d.FullName, d.Name, task, sAppPath);
                }
            }

            return task;
        }

        private static void appendResourceList(string dir, string relativeDir, ResourceMoveTask task, string resourcePath) {
            DirectoryInfo root = new DirectoryInfo(dir);
            DirectoryInfo[] subDirs = root.GetDirectories();
            foreach (DirectoryInfo d in subDirs) {
                // Subfolders are recursed before this folder's files and its directory item are
                // added, so every directory item follows all items beneath it in the list.
                appendResourceList(d.FullName, Path.Combine(relativeDir, d.Name), task, resourcePath);
            }
            FileInfo[] files = root.GetFiles();
            string relativeDstPath;
            string fullDstPath;
            foreach (FileInfo f in files) {
                relativeDstPath = Path.Combine(relativeDir, f.Name);
                fullDstPath = Path.Combine(resourcePath, relativeDstPath);

                // Every file is listed even when its destination exists; only Size skips those.
                task.ResourceList.Add(
                    new ResourceMoveTaskFileItem(f.FullName, fullDstPath, f.Length));
                // 当文件存在不需要统计，否则计入任务总容量
                if (!File.Exists(fullDstPath)) {
                    task.Size += f.Length;
                }
            }
            task.ResourceList.Add(new ResourceMoveTaskDirItem(dir)); // 添加文件夹
        }

        private static bool isResourceDir(string name)
        {
            bool ret = false;
            // CompareTo returns 0 only for an exact match here, so names such as "Driver" or
            // "OSTOOL" with other casing are not matched.
            if (name.CompareTo(DRIVER_PATH) == 0
                || name.CompareTo(OSTOOL_PATH) == 0
                || name.CompareTo(UP_PACKAGE) == 0)
            {
                ret = true;
            }
            return ret;
        }

        // doodle/apps
        private static bool isAppDir(string name)
        {
            return 0 == name.CompareTo(APP_PATH);
        }

        /// <summary>
        /// Divides the byte count by the speed, truncates to whole seconds and shows seconds below
        /// 60, otherwise minutes rounded with Math.Round's default to-even rule. At 20 MiB/s, 3000
        /// MiB gives 150 s, or 2.5 minutes, shown as 2 minutes.
        /// </summary>
        public static string getPredictLeftTimeStr(long size, double predictMoveSpeed)
        {
            double timeS = size / predictMoveSpeed; // 移动的速度大约在15-30M/S
            int leftTime = (int)timeS;
            if (leftTime < 60)
            {
                return string.Format("{0}秒", leftTime);
            }
            else
            {
                return string.Format("{0}分钟", System.Math.Round((float)leftTime / 60));
            }
        }
    }



    /// <summary>
    /// Holds the file and directory items of one move, plus Size, the bytes of files whose
    /// destination did not exist when the task was built.
    /// </summary>
    public class ResourceMoveTask
    {
        private long size;
        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        private List<ResourceMoveTaskItem> resourceList = new List<ResourceMoveTaskItem>();
        public List<ResourceMoveTaskItem> ResourceList
        {
            get { return resourceList; }
        }

        /// <summary>
        /// True only when no item was added; Size can be zero while the list is not empty.
        /// </summary>
        public bool isEmpty {
            get {
                return resourceList.Count == 0;
            }
        }
    }

    /// <summary>
    /// Base of the file and directory items of a ResourceMoveTask.
    /// </summary>
    public class ResourceMoveTaskItem
    {
    }

    /// <summary>
    /// One file to move: its full source path, its full destination path and its length in bytes at
    /// scan time.
    /// </summary>
    public class ResourceMoveTaskFileItem : ResourceMoveTaskItem
    {
        public string SrcPath { get; set; }
        public string DstPath { get; set; }
        public long Size { get;  set; }

        public ResourceMoveTaskFileItem(string srcPath, string dstPath, long size) {
            this.SrcPath = srcPath;
            this.DstPath = dstPath;
            this.Size = size;
        }
        
    }

    /// <summary>
    /// A scanned source directory, added after all of its files and subfolders, holding its full
    /// path.
    /// </summary>
    public class ResourceMoveTaskDirItem : ResourceMoveTaskItem
    {
        public string RemainPath { get; set; }

        public ResourceMoveTaskDirItem(string remainPath) {
            this.RemainPath = remainPath;
        }
       
    }
}
