/*
 * Asks a handler for the name of a file to download. The handler may replace Filename, or set Skip
 * (false by default) to decline the file.
 */
using System;

namespace DraraTix.TransPort {
    public class GetFilenameToDownloadEventArgs : EventArgs {
        private bool _Skip;
        private string _Filename = "";

        public GetFilenameToDownloadEventArgs(string filename) {
            this._Filename = filename;
        }

        public string Filename {
            get {
                return _Filename;
            }
            set {
                _Filename = value;
            }
        }

        public bool Skip {
            get {
                return _Skip;
            }
            set {
                _Skip = value;
            }
        }
    }
}
