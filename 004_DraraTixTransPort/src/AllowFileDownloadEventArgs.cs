/*
 * Carries one file offered for download to an event handler, and carries back what the handler
 * chooses to do with it. The constructor fixes the source and destination name, length and date,
 * and whether the destination exists. The handler may change the destination name and the Append,
 * Skip and CheckCrc flags. Calling either ReceiveTo overload sends the data to a caller-supplied
 * stream or byte array instead; the library reads that choice through the internal
 * TransferToStream and TransferStream properties.
 */
using System;
using System.IO;

namespace DraraTix.TransPort {
    public class AllowFileDownloadEventArgs : EventArgs {
        private int _SourceFileLength;
        private int _DestFileLength;
        private bool _DestFileExists;
        private bool _Append;
        private bool _Skip;
        private bool _CheckCrc;
        private bool _TransferToStream;
        private Stream _TransferStream;
        private string _SourceFilename = "";
        private string _DestFilename = "";
        private DateTime _SourceFileDate = DateTime.MinValue;
        private DateTime _DestFileDate = DateTime.MinValue;

        public AllowFileDownloadEventArgs(string sourceFilename, string destFilename, int sourceFileLength, int destFileLength, DateTime sourceFileDate, DateTime destFileDate, bool destFileExists, bool append, bool skip, bool checkCrc) {
            this._SourceFilename = sourceFilename;
            this._DestFilename = destFilename;
            this._SourceFileLength = sourceFileLength;
            this._DestFileLength = destFileLength;
            this._SourceFileDate = sourceFileDate;
            this._DestFileDate = destFileDate;
            this._DestFileExists = destFileExists;
            this._Append = append;
            this._Skip = skip;
            this._CheckCrc = checkCrc;
        }

        public string SourceFilename {
            get {
                return _SourceFilename;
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

        public int SourceFileLength {
            get {
                return _SourceFileLength;
            }
        }

        public int DestFileLength {
            get {
                return _DestFileLength;
            }
        }

        public DateTime SourceFileDate {
            get {
                return _SourceFileDate;
            }
        }

        public DateTime DestFileDate {
            get {
                return _DestFileDate;
            }
        }

        public bool DestFileExists {
            get {
                return _DestFileExists;
            }
        }

        public bool Append {
            get {
                return _Append;
            }
            set {
                _Append = value;
            }
        }

        /// <summary>
        /// Besides a direct set, Skip also becomes true when either ReceiveTo overload is given
        /// null, which overrides an earlier false set by the handler.
        /// </summary>
        public bool Skip {
            get {
                return _Skip;
            }
            set {
                _Skip = value;
            }
        }

        public bool CheckCrc {
            get {
                return _CheckCrc;
            }
            set {
                _CheckCrc = value;
            }
        }

        /// <summary>
        /// Starts false and becomes true only when a ReceiveTo overload gets a non-null
        /// destination; a later null call turns it back to false.
        /// </summary>
        internal bool TransferToStream {
            get {
                return _TransferToStream;
            }
        }

        internal Stream TransferStream {
            get {
                return _TransferStream;
            }
        }

        /// <summary>
        /// A non-null stream becomes the target and turns on stream transfer. Null sets Skip and
        /// clears the flag, so the file is declined, but TransferStream keeps whatever stream an
        /// earlier call stored.
        /// </summary>
        public void ReceiveTo(Stream destination) {
            if ((destination != null)) {
                _TransferToStream = true;
                _TransferStream = destination;
            }
            else {
                _Skip = true;
                _TransferToStream = false;
            }
        }

        public void ReceiveTo(byte[] destination) {
            if ((destination != null)) {
                // The writable MemoryStream spans the whole array and cannot grow, so the data
                // must fit in destination.Length bytes; writes past the end fail.
                MemoryStream transferStreams = new MemoryStream(destination, 0, destination.Length, true);
                _TransferToStream = true;
                _TransferStream = transferStreams;
            }
            else {
                _Skip = true;
                _TransferToStream = false;
            }
        }
    }
}
