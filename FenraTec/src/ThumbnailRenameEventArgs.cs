/*
 * Packages a rename request as event data: an existing file path and a new name, set once in the
 * constructor and read-only afterwards.
 */
using System;

namespace FenraTec
{
    public class ThumbnailRenameEventArgs : EventArgs
    {
        private string oldPath;
        private string newName;

        public ThumbnailRenameEventArgs(string oldFilePath, string newNameWithoutExt)
        {
            oldPath = oldFilePath;
            newName = newNameWithoutExt;
        }

        public string OldPath { get { return oldPath; } }
        /// <summary>
        /// Returned unchanged; no extension is added or checked here.
        /// </summary>
        public string NewName { get { return newName; } }
    }
}
