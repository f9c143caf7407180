using System.Collections.Generic;
using System.IO;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI;

namespace Irrelevant.Assets.Scripts
{
    /// <summary>
    /// The file dialog: it lists the files of one or more sections (built-in, the user's own,
    /// workshop…) and hands the chosen name and its folder to the caller's delegate, or nulls on
    /// cancel; a listed name with a folder ("@Maps/ChinaPro", a resource) is handed on split in
    /// two. For a save the name may be a new one; the extension is added when missing. The
    /// FileBrowser component draws it.
    /// </summary>
    internal static class FileSelectionPanel
    {
        public delegate void FileSelectedDelegate(string fileName, string folderName);

        /// <summary>
        /// A titled set of files: either given names (resources, workshop items) or the files
        /// with an extension in a folder.
        /// </summary>
        public class FileSection
        {
            public readonly List<string> FileNames;
            public readonly string Folder;
            public readonly string Title;
            public readonly FileLocation Location;

            public FileSection(List<string> fileNames, string title, FileLocation location)
            {
                FileNames = fileNames ?? new List<string>();
                Title = title;
                Location = location;
            }

            public FileSection(string folder, string extension, string title, FileLocation location)
            {
                Folder = folder;
                Title = title;
                Location = location;
                FileNames = new List<string>();
                if (Directory.Exists(folder))
                {
                    foreach (string path in Directory.GetFiles(folder, "*." + extension))
                        FileNames.Add(Path.GetFileName(path));
                    FileNames.Sort();
                }
            }
        }

        private static FileSelectedDelegate callback;

        public static bool IsOpen { get; private set; }
        public static bool ForSave { get; private set; }
        public static string Extension { get; private set; }
        public static string DefaultName { get; private set; }
        public static List<FileSection> Sections { get; private set; }

        /// <summary>Where the last chosen file came from.</summary>
        public static FileLocation LastSelectedFileLocation { get; private set; }

        public static void OpenForLoad(string folder, string extension, FileSelectedDelegate onSelected)
        {
            Open(new List<FileSection> { new FileSection(folder, extension, string.Empty, FileLocation.Local) },
                extension, false, null, onSelected);
        }

        public static void OpenForLoadMultiSet(List<FileSection> sections, FileSelectedDelegate onSelected)
        {
            Open(sections, null, false, null, onSelected);
        }

        public static void OpenForSave(string folder, string extension, FileSelectedDelegate onSelected, string defaultName)
        {
            Open(new List<FileSection> { new FileSection(folder, extension, string.Empty, FileLocation.Local) },
                extension, true, defaultName, onSelected);
        }

        private static void Open(List<FileSection> sections, string extension, bool forSave, string defaultName, FileSelectedDelegate onSelected)
        {
            Sections = sections;
            Extension = extension;
            ForSave = forSave;
            DefaultName = defaultName;
            callback = onSelected;
            IsOpen = true;
        }

        /// <summary>
        /// Chooses a file of a section (for a save, any name) and closes the dialog.
        /// </summary>
        public static void Select(string fileName, int sectionIndex = 0)
        {
            if (!IsOpen || string.IsNullOrEmpty(fileName))
                return;
            FileSection section = Sections[sectionIndex];
            if (ForSave && !string.IsNullOrEmpty(Extension) && Path.GetExtension(fileName) != "." + Extension)
                fileName += "." + Extension;
            LastSelectedFileLocation = section.Location;
            if (section.Folder != null)
            {
                Close(fileName, section.Folder);
                return;
            }
            // A listed name such as "@Maps/ChinaPro" carries its own folder.
            int slash = fileName.LastIndexOf('/');
            Close(fileName.Substring(slash + 1), slash < 0 ? string.Empty : fileName.Substring(0, slash));
        }

        public static void Cancel()
        {
            if (IsOpen)
                Close(null, null);
        }

        private static void Close(string fileName, string folder)
        {
            IsOpen = false;
            FileSelectedDelegate cb = callback;
            callback = null;
            if (cb != null)
                cb(fileName, folder);
        }
    }
}
