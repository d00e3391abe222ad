/*
 * Tests of the jobs of ResourceHelper, run under Mono with Xvfb. Each test works in its own temporary
 * folder, clears the cached paths and removes HKLM SOFTWARE\4SService before and after; dialogs that
 * wait for the user are answered by clickLater.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using ResourceHelperUtil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResourceHelperUtil.Tests
{
    /// <summary>
    /// Exercises ResourceHelper's static jobs against real folders, the registry and live WinForms
    /// dialogs. The constructor and Dispose bracket every test: a random temp folder is made, the
    /// stored registry subkey and both cached static path fields are cleared, and afterwards the
    /// working directory is restored and the folder deleted. Helpers build real or sized files,
    /// compute expected MD5 text and find or click buttons, so each test seeds the registry or
    /// cache, calls one job and asserts on files, stored values and results. The assembly attribute
    /// runs the tests one at a time because they share the key, the static fields and the current
    /// directory.
    /// </summary>
    public class ResourceHelperTests : IDisposable
    {
        private const string REG_PATH = "SOFTWARE\\4SService";
        private const long MB = 1024 * 1024L;
        /// <summary>
        /// Saved so Dispose can restore it, since some tests change the process-wide current
        /// directory.
        /// </summary>
        private readonly string oldCurrentDirectory = Environment.CurrentDirectory;
        private readonly string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ResourceHelperTests()
        {
            Directory.CreateDirectory(tempDir);
            // Clearing here as well as in Dispose keeps paths left by an aborted earlier run from
            // leaking into this test.
            clearStoredPaths();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldCurrentDirectory;
            clearStoredPaths();
            Directory.Delete(tempDir, true);
        }

        private static void clearStoredPaths()
        {
            // With throwOnMissingSubKey false the delete does nothing when the key is absent, so a
            // clean machine is fine.
            Registry.LocalMachine.DeleteSubKeyTree(REG_PATH, false);
            setCachedPaths(null, null);
        }

        private static void setCachedPaths(string resourcePath, string appPath)
        {
            // The names must match the private static fields exactly; otherwise GetField returns
            // null and this line throws a NullReferenceException.
            typeof(ResourceHelper).GetField("sResourcePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, resourcePath);
            typeof(ResourceHelper).GetField("sAppPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, appPath);
        }

        private static void storePaths(string resourcePath, string appPath)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG_PATH)) {
                key.SetValue("install-path", resourcePath);
                key.SetValue("app-path", appPath);
            }
        }

        private string makeFile(string relativePath, string text)
        {
            string path = Path.Combine(tempDir, relativePath);
            // Makes the parent folders first, so nested paths such as "src/driver/a/x.sys" can be
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private string makeSparseFile(string relativePath, long size)
        {
            string path = makeFile(relativePath, "");
            using (FileStream stream = File.OpenWrite(path)) {
                // SetLength grows the empty file to size bytes without writing them, so files of
                // tens of MB are cheap to make and still report that length.
                stream.SetLength(size);
            }
            return path;
        }

        private static string md5Of(string text)
        {
            using (MD5 md5 = MD5.Create()) {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        private static Button findButton(Control parent, string text)
        {
            foreach (Control control in parent.Controls) {
                // Recurses into containers such as ChooseDisk's FlowLayoutPanel; a result from
                // inside a container is kept only when its text matches.
                Button button = control as Button ?? findButton(control, text);
                if (button != null && button.Text == text) {
                    return button;
                }
            }
            return null;
        }

        /// <summary>
        /// Clicks the button with this text on the first open dialog that shows it, from a timer that
        /// ticks inside the dialog's own message loop.
        /// </summary>
        private static void clickLater(string text)
        {
            // A Forms timer ticks through the message loop of the thread that made it, and
            // ShowDialog runs a nested loop, so it fires while the dialog blocks the test.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) => {
                Button button = Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => findButton(f, text)).FirstOrDefault(b => b != null);
                if (button != null) {
                    // Disposed before clicking so it clicks only once and cannot later press a
                    // button with the same text on another dialog.
                    timer.Dispose();
                    button.PerformClick();
                }
            };
            timer.Start();
        }

        [Fact]
        public void prepareStoragePathsStoresChosenDiskOnOkAndNothingOnCancel()
        {
            Environment.CurrentDirectory = tempDir;

            // The click is queued before the blocking call so the dialog shown during it is
            // answered after about 200 ms.
            clickLater("取消");
            ResourceHelper.checkAndPrepareResourceFlow(tempDir);
            // Cancel must leave no stored subkey and an empty resource path.
            Assert.Null(Registry.LocalMachine.OpenSubKey(REG_PATH));
            Assert.Equal("", ResourceHelper.getResourcePath());

            clickLater("确定");
            ResourceHelper.checkAndPrepareResourceFlow(tempDir);
            // OK is expected to take the first disk with 10 GiB free, since ChooseDisk preselects
            // index 0.
            string root = DiskInfo.listDiskWithLeastSize(10 * 1024 * MB)[0].RootPath;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_PATH)) {
                Assert.Equal(Path.Combine(root, "4SResource"), key.GetValue("install-path"));
                Assert.Equal(Path.Combine(root, "4SApp"), key.GetValue("app-path"));
            }
            Assert.Equal(Path.Combine(root, "4SApp"), ResourceHelper.getAppPath());
        }

        [Fact]
        public void moveLeftoverFoldersMovesFilesKeepsExistingDestinationAndRemovesSourceFolders()
        {
            string src = Path.Combine(tempDir, "src");
            string resourcePath = Path.Combine(tempDir, "res");
            string appPath = Path.Combine(tempDir, "apps");
            // driver and app files exist only in the source; the osTool file exists on both sides
            // with different text to show the destination copy wins.
            makeFile("src/driver/a/x.sys", "x");
            makeFile("src/osTool/t.exe", "new");
            makeFile("res/osTool/t.exe", "old");
            makeFile("src/app/b/y.dll", "y");
            storePaths(resourcePath, appPath);
            Environment.CurrentDirectory = src;

            ResourceHelper.checkAndPrepareResourceFlow(src);

            Assert.Equal("x", File.ReadAllText(Path.Combine(resourcePath, "driver/a/x.sys")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(resourcePath, "osTool/t.exe")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(appPath, "app/b/y.dll")));
            // Every source entry must be gone, emptied folders included, which the directory items
            // remove.
            Assert.Empty(Directory.GetFileSystemEntries(src));
        }

        [Fact]
        public void moveLeftoverFoldersStopsWhenCancelled()
        {
            makeFile("driver/a/x.sys", "x");
            setCachedPaths(Path.Combine(tempDir, "res"), Path.Combine(tempDir, "apps"));
            ResourceMoveTask task = ResourceHelper.checkResourceAndAppRemain(tempDir);

            using (MoveResourceForm form = new MoveResourceForm(task, tempDir, "res", 1000)) {
                // Shown is raised inside OnShown before the worker starts, so cancelled is already
                // true at the worker's first check and no item moves; the next tick sees
                // movedCount 0 below the count and sets Cancel.
                form.Shown += (sender, e) => findButton(form, "取消").PerformClick();
                form.startAndShowDialog();
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
            Assert.True(File.Exists(Path.Combine(tempDir, "driver/a/x.sys")));
            // Nothing moved, so the destination folder was never created.
            Assert.False(Directory.Exists(Path.Combine(tempDir, "res")));
        }

        [Fact]
        public void checkOneResourceByMd5MovesMatchDeletesMismatchAndTrustsExistingDestination()
        {
            string old = Path.Combine(tempDir, "old");
            string resourcePath = Path.Combine(tempDir, "res");
            storePaths(resourcePath, Path.Combine(tempDir, "apps"));
            makeFile("old/r/f.bin", "hello");
            makeFile("old/g.bin", "bye");

            // Matching hash: the file lands under the resource path and its source is gone.
            Assert.True(ResourceHelper.validateLocalResource(old, "r/f.bin", md5Of("hello").ToUpper()));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(resourcePath, "r/f.bin")));
            Assert.False(File.Exists(Path.Combine(old, "r/f.bin")));

            // Mismatching hash returns false and the source file is deleted.
            Assert.False(ResourceHelper.validateLocalResource(old, "g.bin", md5Of("hello")));
            Assert.False(File.Exists(Path.Combine(old, "g.bin")));

            makeFile("old/r/f.bin", "other");
            // With the destination already present, the result depends only on the expected hash
            // given; the source is left in place either way.
            Assert.True(ResourceHelper.validateLocalResource(old, "r/f.bin", md5Of("hello")));
            Assert.False(ResourceHelper.validateLocalResource(old, "r/f.bin", md5Of("other")));
            Assert.Equal("other", File.ReadAllText(Path.Combine(old, "r/f.bin")));
        }

        [Fact]
        public void moveOneResourceFailsWhenDestinationFolderCannotBeMade()
        {
            string srcFile = makeFile("f.bin", "hello");
            // A file sits where the destination folder should be, so CreateDirectory in moveItem
            // throws and the move reports failure while the source stays.
            makeFile("blocked", "a file where the folder should be");

            Assert.False(ResourceHelper.moveOneResource(srcFile, Path.Combine(tempDir, "blocked/f.bin")));
            Assert.True(File.Exists(srcFile));
        }

        [Fact]
        public void readStoredPathsComesFromCacheElseRegistryElseEmpty()
        {
            // With no cache and no registry key both paths come back empty.
            Assert.Equal("", ResourceHelper.getResourcePath());
            Assert.Equal("", ResourceHelper.getAppPath());

            storePaths("/r", "/a");
            Assert.Equal("/r", ResourceHelper.getResourcePath());
            Assert.Equal("/a", ResourceHelper.getAppPath());

            // Cached values win over the registry.
            setCachedPaths("/cr", "/ca");
            Assert.Equal("/cr", ResourceHelper.getResourcePath());
            Assert.Equal("/ca", ResourceHelper.getAppPath());
        }

        [Theory]
        [InlineData(59, "59秒")]
        [InlineData(150, "2分钟")]
        public void predictLeftTimeShowsSecondsBelowAMinuteElseRoundedMinutes(long seconds, string expected)
        {
            // The size is built as seconds times 20 MB, so 59 s stays in seconds and 150 s (2.5
            // minutes) shows as 2 minutes.
            Assert.Equal(expected, ResourceHelper.getPredictLeftTimeStr(seconds * 20 * MB, ResourceHelper.PREDICT_MOVE_SPEED));
        }

        [Fact]
        public void dirSizeAddsToInitSizeAndStopsOncePastThreshold()
        {
            makeSparseFile("d/sub/1", 30 * MB);
            makeSparseFile("d/sub/2", 30 * MB);
            makeSparseFile("d/3", 30 * MB);

            // Three 30 MB files under a 200 MB threshold: 5 + 90 = 95 MB.
            Assert.Equal(95 * MB, ResourceHelper.getDirSize(5 * MB, Path.Combine(tempDir, "d"), 200 * MB));
            // With a 10 MB threshold only 60 of the 90 MB are counted, showing the walk stops
            // partway once past it.
            Assert.Equal(60 * MB, ResourceHelper.getDirSize(0, Path.Combine(tempDir, "d"), 10 * MB));
        }

        [Fact]
        public void taskEasyCountsResourceAndAppFoldersTogetherOnly()
        {
            makeSparseFile("driver/1", 60 * MB);
            makeSparseFile("other/2", 200 * MB);
            // The 60 MB driver folder counts; the 200 MB "other" folder does not, so the task
            // stays easy.
            Assert.True(ResourceHelper.testTaskEasy(tempDir));

            makeSparseFile("app/3", 50 * MB);
            // Adding 50 MB of app files brings the counted total to 110 MB, which is no longer
            // easy.
            Assert.False(ResourceHelper.testTaskEasy(tempDir));
        }

        [Fact]
        public void scanKeepsTopFolderNameListsFoldersAfterContentAndSizesOnlyMissingFiles()
        {
            string resourcePath = Path.Combine(tempDir, "res");
            string appPath = Path.Combine(tempDir, "apps");
            makeFile("old/upPackage/a/x", "12");
            makeFile("old/app/y", "345");
            makeFile("old/Driver/z", "6789");
            makeFile("res/upPackage/a/x", "12");
            setCachedPaths(resourcePath, appPath);

            // upPackage/a/x already exists at the destination yet is still listed; "Driver" in
            // this case is not picked up.
            ResourceMoveTask task = ResourceHelper.checkResourceAndAppRemain(Path.Combine(tempDir, "old"));

            string[] listed = task.ResourceList.Select(item => item is ResourceMoveTaskFileItem
                ? ((ResourceMoveTaskFileItem)item).DstPath : "dir " + ((ResourceMoveTaskDirItem)item).RemainPath).ToArray();
            string[] expected = new string[] {
                Path.Combine(resourcePath, "upPackage/a/x"), "dir " + Path.Combine(tempDir, "old/upPackage/a"), "dir " + Path.Combine(tempDir, "old/upPackage"),
                Path.Combine(appPath, "app/y"), "dir " + Path.Combine(tempDir, "old/app") };
            // Both sides are sorted because only relative order matters, which the next line
            // checks for a folder and its subfolder.
            Assert.Equal(expected.OrderBy(s => s), listed.OrderBy(s => s));
            Assert.True(Array.IndexOf(listed, "dir " + Path.Combine(tempDir, "old/upPackage")) > Array.IndexOf(listed, "dir " + Path.Combine(tempDir, "old/upPackage/a")));
            // Size 3 is y's three bytes alone; x's two bytes are left out because its destination
            // exists.
            Assert.Equal(3, task.Size);
        }
    }
}
