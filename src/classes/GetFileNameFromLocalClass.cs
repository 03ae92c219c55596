/*
 * Reads the clipboard and, if it holds a dropped-file list whose first path
 * GetImageTypeClass.GetImageType recognises (non-null result), returns that file's name without
 * its directory; otherwise returns null.
 */
using System;
using System.IO;
using System.Windows;

namespace quadeZa.classes
{
    static class GetFileNameFromLocalClass
    {
        public static string GetFileNameFromLocal
        {
            get
            {
                string fileLocal = null;
                try
                {
                    var dataObject = Clipboard.GetDataObject();

                    if (dataObject != null && dataObject.GetDataPresent(DataFormats.FileDrop))
                    {
                        var fileList = (string[])dataObject.GetData(DataFormats.FileDrop);
                        // Only the first file is checked. An empty list throws here, and the catch
                        // turns that into null.
                        var filepath = fileList[0];
                        var checkIsImage = GetImageTypeClass.GetImageType(filepath);
                        if (checkIsImage != null)
                        {
                            fileLocal = Path.GetFileName(filepath);
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Any exception yields null.
                return fileLocal;
            }
        }
    }
}
