/*
 * Lets a handler name the next file to send, or report that no files remain. DestFilename starts
 * equal to the source name and can then be changed on its own. With TransmitFrom the handler can
 * supply the data as a stream or byte array instead of a file; the library reads that choice
 * through the internal TransferStream and TransferFromStream properties.
 */
using System;
using System.IO;

namespace DraraTix.TransPort {
    public class TransmitNextFileEventArgs : EventArgs {
        private string _SourceFilename = "";
        private string _DestFilename = "";
        private bool _NoMoreFiles;
        private Stream _TransferStream;
        private bool _TransferFromStream;

        public TransmitNextFileEventArgs(string sourceFilename, bool noMoreFiles) {
            _SourceFilename = sourceFilename;
            _DestFilename = sourceFilename;
            _NoMoreFiles = noMoreFiles;
        }

        public string SourceFilename {
            get {
                return _SourceFilename;
            }
            set {
                _SourceFilename = value;
            }
        }

        public string DestFilename {
            get {
                return _DestFilename;
            }
            set {
                _DestFilename = value;
            }
        }

        public bool NoMoreFiles {
            get {
                return _NoMoreFiles;
            }
            set {
                _NoMoreFiles = value;
            }
        }

        internal Stream TransferStream {
            get {
                return _TransferStream;
            }
        }

        internal bool TransferFromStream {
            get {
                return _TransferFromStream;
            }
        }

        /// <summary>
        /// A non-null stream becomes the data source. Null clears the stream flag and sets
        /// NoMoreFiles, which signals that no file follows, while TransferStream keeps any stream
        /// stored earlier.
        /// </summary>
        public void TransmitFrom(Stream source) {
            if ((source != null)) {
                _TransferFromStream = true;
                _TransferStream = source;
            }
            else {
                _TransferFromStream = false;
                _NoMoreFiles = true;
            }
        }

        public void TransmitFrom(byte[] source) {
            if ((source != null)) {
                // Wraps the whole array in a fixed-size MemoryStream positioned at the start, so
                // reading it yields exactly source.Length bytes.
                _TransferStream = new MemoryStream(source, 0, source.Length, true);
                _TransferFromStream = true;
            }
            else {
                this.NoMoreFiles = true;
                _TransferFromStream = false;
            }
        }
    }
}
