/*
 * Holds either a .NET Stream or a Windows Runtime random-access stream, whichever the chosen
 * constructor sets.
 */
using System.IO;
using Windows.Storage.Streams;

namespace DraleRel.shared.Models.Storage
{
    internal class ZentezaStreamHandle
    {
        internal Stream DesktopStream { get; private set; }

        internal IRandomAccessStream UwpStream { get; private set; }

        /// <summary>
        /// Reads UwpStream, so it needs the IRandomAccessStream constructor.
        /// </summary>
        public ulong Size
        {
            get
            {
                return UwpStream.Size;
            }
        }

        public ZentezaStreamHandle(Stream stream)
        {
            DesktopStream = stream;
        }

        public ZentezaStreamHandle(IRandomAccessStream stream)
        {
            UwpStream = stream;
        }
    }
}
