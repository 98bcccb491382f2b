using System.Windows.Media.Imaging;

namespace BraneRen
{
    /// <summary>
    /// A file or folder shown in the Locations, Targets and Results lists
    /// </summary>
    public class FileSystemObject
    {
        public string FullPath { get; private set; }
        public BitmapSource Icon { get; set; }

        /// <summary>
        /// Group of duplicates the file belongs to; -1 until the scan puts it in one.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Greys the row in the list, alternating from one group to the next.
        /// </summary>
        public bool RowColor { get; set; }

        public FileSystemObject(string fullPath, BitmapSource icon)
        {
            FullPath = fullPath;
            Icon = icon;
            Id = -1;
        }
    }
}
