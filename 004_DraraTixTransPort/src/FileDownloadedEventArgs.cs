/*
 * Read-only event data for a finished download: the stream the data went into, the file name, and
 * the length, all fixed at construction.
 */
using System;
using System.IO;

namespace DraraTix.TransPort {
    public class FileDownloadedEventArgs : EventArgs {
        private Stream _ReceiveStream;
        private int _ReceiveFileLength;
        private string _ReceiveFilename = "";

        public FileDownloadedEventArgs(Stream receiveStream, string receiveFilename, int receiveFileLength) {
            this._ReceiveStream = receiveStream;
            this._ReceiveFilename = receiveFilename;
            this._ReceiveFileLength = receiveFileLength;
        }

        /// <summary>
        /// Returns the same stream object given to the constructor, unchecked, so it can be null.
        /// </summary>
        public Stream ReceiveStream {
            get {
                return _ReceiveStream;
            }
        }

        public string ReceiveFilename {
            get {
                return _ReceiveFilename;
            }
        }

        public int ReceiveFileLength {
            get {
                return _ReceiveFileLength;
            }
        }
    }
}
