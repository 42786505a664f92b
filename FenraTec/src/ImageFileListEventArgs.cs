/*
 * Event arguments that carry file paths. One class wraps one or many image paths in an array, and
 * its constructors turn null input, or an empty single path, into an empty array so FilePaths is
 * not null. The other holds an old and new path pair for a rename, unchecked.
 */
using System;

namespace FenraTec {
    /// <summary>
    /// changedæ¶çEventArgs
    /// </summary>
    public class ImageFileListEventArgs : EventArgs {
        /// <summary>
        /// ä¸ä¼ è·¯å¾
        /// </summary>
        string[] filePaths;

        /// <summary>
        /// A null array becomes empty; a non-null array is kept by reference, so later changes by
        /// the caller show through FilePaths.
        /// </summary>
        public ImageFileListEventArgs(string[] paths) {
            if(paths == null) {
                filePaths = new string[0];
                return;
            }
            filePaths = paths;
        }

        public ImageFileListEventArgs(string path) {
            // Null and "" both yield an empty array rather than one blank entry.
            if(String.IsNullOrEmpty(path)) {
                filePaths = new string[0];
                return;
            }

            filePaths = new[] { path };
        }

        /// <summary>
        /// ä¸ä¼ è¿»ä¼çä»¶æ°é
        /// </summary>
        public string[] FilePaths { get { return filePaths; } }

        /// <summary>
        /// ä¸ä¼ è¿»ä¼çä»¶
        /// </summary>
        public string FilePath {
            get {
                // Gives only the first path, e.g. {"a.png","b.png"} returns "a.png"; an empty
                // array returns "".
                if(filePaths != null && filePaths.Length > 0) {
                    return filePaths[0];
                }
                return "";
            }
        }
    }

    public class ImageFileRenameEventArgs : EventArgs {
        string oldPath;
        string newPath;

        /// <summary>
        /// Either path may be null.
        /// </summary>
        public ImageFileRenameEventArgs(string oldFilePath, string newFilePath) {
            this.oldPath = oldFilePath;
            this.newPath = newFilePath;
        }

        public string OldPath { get { return oldPath; } }

        public string NewPath { get { return newPath; } }

    }


}
