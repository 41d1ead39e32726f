/*
 * Read-only event data that reports a cursor position as a row and a column, both fixed when the
 * arguments are created.
 */
using System;

namespace DraraTix.TransPort {

    public class CursorMovedEventArgs : EventArgs {

        private int _Row;
        private int _Column;

        public CursorMovedEventArgs(int row, int column) {
            _Row = row;
            _Column = column;
        }

        public int Row {
            get {
                return _Row;
            }
        }

        public int Column {
            get {
                return _Column;
            }
        }
    }
}
