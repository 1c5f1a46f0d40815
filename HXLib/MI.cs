/*
 * Reads fields of a media file through MediaInfo's native library. Each MI makes its native handle
 * when it is built, and every call uses that handle. Open loads a file into it, the Get overloads
 * read fields from it by name or by position, and Close ends the file. Enum values go to the
 * library as plain ints, so their order matters.
 */
using System;
using System.Runtime.InteropServices;

namespace HXLib
{
    /// <summary>
    /// Cast to int for the library, so the order must stay General 0, Video 1, Audio 2, the numbers
    /// MediaInfo gives these stream kinds.
    /// </summary>
    public enum StreamKind { General, Video, Audio }

    /// <summary>
    /// Name is 0 and Text 1, as in MediaInfo's info kinds; the by-name Get also passes Name as its
    /// search kind.
    /// </summary>
    public enum InfoKind { Name, Text }

    /// <summary>
    /// The by-Enum Get sends a member's name through ToString, so Video_Format asks for the field
    /// "Video_Format"; renaming a member changes the query.
    /// </summary>
    public enum GeneralKind { Duration, Video_Format, Audio_Format }

    public enum VideoKind { Duration }

    public enum AudioKind { Duration }

    /// <summary>
    /// Reads a media file's fields through MediaInfo's library, by its UTF-8 entry points
    /// (HXLib.dll.config maps MediaInfo.dll to libmediainfo on Linux).
    /// </summary>
    public class MI
    {
        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_New();
        [DllImport("MediaInfo.dll")]
        private static extern UIntPtr MediaInfoA_Open(IntPtr handle, string file);
        [DllImport("MediaInfo.dll")]
        private static extern void MediaInfoA_Close(IntPtr handle);
        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_Get(IntPtr handle, int streamKind, UIntPtr streamNumber, string parameter, int infoKind, int searchKind);
        [DllImport("MediaInfo.dll")]
        private static extern IntPtr MediaInfoA_GetI(IntPtr handle, int streamKind, UIntPtr streamNumber, UIntPtr parameter, int infoKind);

        private IntPtr Handle = MediaInfoA_New();

        /// <summary>
        /// Gives the library's result as an int, 0 when it could not open the file.
        /// </summary>
        public int Open(string sFile)
        {
            return (int) MediaInfoA_Open(this.Handle, sFile);
        }

        public void Close()
        {
            MediaInfoA_Close(this.Handle);
        }

        /// <summary>A field by its name, such as "Duration" or "Count".</summary>
        public string Get(StreamKind sKind, int iStream, string sParameter)
        {
            // Asks for the Text of the field whose Name equals sParameter.
            return Marshal.PtrToStringAnsi(MediaInfoA_Get(this.Handle, (int) sKind, (UIntPtr) iStream, sParameter, (int) InfoKind.Text, (int) InfoKind.Name));
        }

        public string Get(StreamKind sKind, int iStream, Enum eParameter)
        {
            return this.Get(sKind, iStream, eParameter.ToString());
        }

        /// <summary>The field at a position: its value, or its name with InfoKind.Name.</summary>
        public string Get(StreamKind sKind, int iStream, uint iParameter, InfoKind eInfo)
        {
            return Marshal.PtrToStringAnsi(MediaInfoA_GetI(this.Handle, (int) sKind, (UIntPtr) iStream, (UIntPtr) iParameter, (int) eInfo));
        }

        public string Get(StreamKind sKind, int iStream, uint iParameter)
        {
            return this.Get(sKind, iStream, iParameter, InfoKind.Text);
        }
    }
}
