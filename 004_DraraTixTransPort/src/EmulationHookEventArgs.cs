/*
 * Passes one incoming character to a hook handler, which may mark it handled and supply
 * replacement characters. The character is fixed at construction; ReplacementChars starts null and
 * Handled starts false until a handler sets them.
 */
using System;

namespace DraraTix.TransPort {
    public class EmulationHookEventArgs : EventArgs {
        private char _inChar;
        private char[] _replacementChars;
        private bool _handled;

        public EmulationHookEventArgs(char inChar) {
            _inChar = inChar;
        }

        public char InChar {
            get {
                return _inChar;
            }
        }

        public char[] ReplacementChars {
            get {
                return _replacementChars;
            }
            set {
                _replacementChars = value;
            }
        }

        public bool Handled {
            get {
                return _handled;
            }
            set {
                _handled = value;
            }
        }
    }
}
