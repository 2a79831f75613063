using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PelraLio
{
    // yaksa/manifest.json: the folders and files of the game, and the newest launcher.
    public class Manifest
    {
        public List<string> dirs;
        public List<FileEntry> files;
        public LauncherEntry launcher;

        // null when the text is not a manifest
        public static Manifest FromJson(string json)
        {
            // Any parse failure returns null instead of throwing. A manifest whose files list is
            // missing still comes back non-null, so callers also check files.
            try
            {
                return new JavaScriptSerializer().Deserialize<Manifest>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class FileEntry
    {
        public string path;
        public string url;      // จากฐาน URL หรือเต็ม
        public long size;
        public string sha256;
        /// <summary>
        /// Such a file is only checked for existence, never for size or hash.
        /// </summary>
        public bool once;       // มีไฟล์แล้วไม่ต้องตรวจ
    }

    public class LauncherEntry
    {
        public int version;
        public string url;
        public long size;
        public string sha256;
    }
}
