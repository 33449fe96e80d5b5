/*
 * Wraps the Win32 open and save file dialogs. Each dialog returns the chosen path, or null when
 * the user cancels. Filters are built as "description|pattern" pairs.
 */
using Welnodex.V16.Core.Interfaces.Common;
using Microsoft.Win32;

namespace Welnodex.V16.Windows.FileSystemHandler.Services
{
    public class FileSystemService : IFileSystemService
    {

        public string OpenFileDialog(string filterExtension1 = "", string filterExtension2 = "")
        {
            string path = null;
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = GetFilterExtension(filterExtension1, filterExtension2)
            };
            // ShowDialog returns bool?, so the comparison with true treats both false and null as
            // a cancel.
            if (openFileDialog.ShowDialog() == true)
            {
                path = openFileDialog.FileName;
            }
            return path;
        }

        /// <summary>
        /// With ("csv", "") the result is "csv files (*.csv)|*.csv", and with ("csv", "xml") it
        /// holds two pairs. If the first extension is empty, the second is ignored and the
        /// all-files filter is used.
        /// </summary>
        private string GetFilterExtension(string filterExtension1, string filterExtension2)
        {
           string filter = "All files(*.*) | *.*";
           if (!string.IsNullOrEmpty(filterExtension1))
           {
               if (!string.IsNullOrEmpty(filterExtension2))
               {
                   filter = filterExtension1 + " files (*." + filterExtension1 + ")|*." + 
                       filterExtension1 + "|" + filterExtension2 + " files (*."
                       + filterExtension2 + ")|*." + filterExtension2;
               }
               else
               {
                   filter = filterExtension1 + " files (*." + filterExtension1 + ")|*." + 
                       filterExtension1;
               }
           }
           return filter;
        }

        /// <summary>
        /// The extension is passed without a dot. A dot is added for DefaultExt, and the filter
        /// offers only that extension.
        /// </summary>
        public string SaveFileDialog(string defaultName, string fileExtension)
        {
            string path = null;
            var saveFileDialog = new SaveFileDialog()
            {
                FileName = defaultName,
                DefaultExt = "."+fileExtension,
                Filter = fileExtension + " files (*." + fileExtension + ")|*." + 
                         fileExtension 
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                path = saveFileDialog.FileName;
            }
            return path;
        }
    }
}
