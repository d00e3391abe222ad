/*
 * Progress dialog that moves one file: a MoveResourceForm over a task that holds that file alone,
 * closing with DialogResult.OK when the file was moved.
 */
using System.IO;

namespace ResourceHelperUtil
{
    public class MoveOneResourceForm : MoveResourceForm
    {
        public MoveOneResourceForm(string srcFile, string dstFile)
            : base(oneFileTask(srcFile, dstFile), srcFile, dstFile, 1000)
        {
        }

        private static ResourceMoveTask oneFileTask(string srcFile, string dstFile)
        {
            ResourceMoveTask task = new ResourceMoveTask();
            task.ResourceList.Add(new ResourceMoveTaskFileItem(srcFile, dstFile, new FileInfo(srcFile).Length));
            return task;
        }
    }
}
