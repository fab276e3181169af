/*
 * Represents one node in a tree of scan results whose state drives data-bound display values: an
 * icon, a text colour, a title suffix, cursors and link underlining. Update and Reset run the
 * handlers attached to OnUpdate and OnReset. With no handler, they fall back to default logic that
 * walks Children recursively, summing threats on update and clearing them on reset. Setting
 * CurrentState raises change notices for the display properties that depend on it, so callers need
 * not raise them.
 */
using IPProtector.Commands;
using IPProtector.Properties;
using IPProtector.Scanner.DPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using IPProtector.JsonProtocol;

namespace IPProtector.Scanner.Objects
{
    [Obfuscation(Exclude = true)]
    class ScannerObject : BaseObject
    {
        private String baseTitle;
        private String postTitle;
        private int threatsCount;

        internal enum ScannState { NOT_SCANNED = -2, SCANNING = -1, OK = 0, NOT_AVAILABLE = 1, PROBLEM = 2 };
        private ScannState currentState;

        /// <summary>
        /// Public field behind SelectableIPWith; writing it directly skips the change notice that
        /// the property raises.
        /// </summary>
        public int selectableIPWith;

        /// <summary>
        /// Backing delegates for the custom OnUpdate and OnReset events. While one is null, Update
        /// or Reset uses the default behaviour.
        /// </summary>
        private ScanPropertyEventHandler OnUpdateEvent;
        private ScanPropertyEventHandler OnResetEvent;

        private int _order;
        internal int Order { get => _order; set => _order = value; }

        public String BaseTitle
        {
            get { return baseTitle; }
            internal set
            {
                baseTitle = value;
                OnPropertyChanged("BaseTitle");
            }
        }
        public String PostTitle
        {
            // NOT_SCANNED shows nothing and SCANNING shows a fixed progress text whatever is
            // stored. The stored value shows again once the state changes.
            get
            {
                if (CurrentState == ScannState.NOT_SCANNED)
                {
                    return "";
                }
                else if (CurrentState == ScannState.SCANNING)
                {
                    return "scanning...";
                }
                return postTitle;
            }
            internal set
            {
                postTitle = value;
                OnPropertyChanged("PostTitle");
            }
        }
        public int ThreatsCount { get => threatsCount; internal set => threatsCount = value; }
        /// <summary>
        /// Raises notices for the four properties computed from the state. Cursor depends on
        /// Children instead and is not raised.
        /// </summary>
        internal ScannState CurrentState
        {
            get
            {
                return currentState;
            }
            set
            {
                currentState = value;
                OnPropertyChanged("ImageSource");
                OnPropertyChanged("Fcolor");
                OnPropertyChanged("BaseTitle");
                OnPropertyChanged("PostTitle");
            }
        }
        public BitmapImage ImageSource
        {
            get
            {
                // OK and SCANNING keep the default image; each other state picks its own resource.
                System.Drawing.Bitmap img = Resources.pp_1;
                if (CurrentState == ScannState.PROBLEM)
                {
                    img = Resources.pp_2;
                }
                else if (CurrentState == ScannState.NOT_SCANNED)
                {
                    img = Resources.pp_3;
                }
                else if (CurrentState == ScannState.NOT_AVAILABLE)
                {
                    img = Resources.pp_4;
                }
                // The bitmap is encoded as PNG and its bytes are copied into a second stream,
                // which the BitmapImage keeps as its source. Closing the first stream afterwards
                // leaves the image readable. A new BitmapImage is built on every read.
                MemoryStream ms = new MemoryStream();
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(ms.ToArray());
                bitmap.CreateOptions = BitmapCreateOptions.None;
                bitmap.CacheOption = BitmapCacheOption.Default;
                bitmap.EndInit();
                ms.Close();
                return bitmap;
            }
        }
        public String Fcolor
        {
            get
            {
                // Black is used for NOT_SCANNED and SCANNING, red for PROBLEM, a green for OK and
                // grey for NOT_AVAILABLE.
                String fc = "#000000";
                if (CurrentState == ScannState.PROBLEM)
                {
                    fc = "#FF0000";
                }
                else if (CurrentState == ScannState.OK)
                {
                    fc = "#2DA658";
                }
                else if (CurrentState == ScannState.NOT_AVAILABLE)
                {
                    fc = "#999999";
                }
                return fc;
            }
        }
        public String Cursor
        {
            get
            {
                // Nodes with children show a hand cursor and leaves show the arrow.
                if (Children.Count > 0)
                {
                    return "Hand";
                }
                return "Arrow";
            }
        }
        private List<ScannerObject> children;
        public List<ScannerObject> Children { get => children; set => children = value; }


        /// <summary>
        /// Fields are set directly, so no change notices fire for them during construction. A new
        /// node defaults to state OK with an empty child list.
        /// </summary>
        internal ScannerObject(int order = 0, String basetitle = null, ScannState currentState = ScannState.OK)
        {
            this.Order = order;
            this.baseTitle = basetitle;
            this.postTitle = string.Empty;
            this.currentState = currentState;
            this.Children = new List<ScannerObject>();
            this.SelectableIPWith = 0;
        }

        internal event ScanPropertyEventHandler OnUpdate
        {
            add
            {
                // Lock-free subscribe: the combined delegate is stored only if the field still
                // holds the value it was built from. Otherwise the loop retries with the newer
                // value, so concurrent adds are not lost.
                ScanPropertyEventHandler handler = OnUpdateEvent;
                ScanPropertyEventHandler expected;
                do
                {
                    expected = handler;
                    ScanPropertyEventHandler changed = (ScanPropertyEventHandler)Delegate.Combine(expected, value);
                    handler = System.Threading.Interlocked.CompareExchange<ScanPropertyEventHandler>(ref OnUpdateEvent, changed, expected);
                }
                while (handler != expected);
            }
            remove
            {
                // Same retry loop as add, but removing the handler.
                ScanPropertyEventHandler handler = OnUpdateEvent;
                ScanPropertyEventHandler expected;
                do
                {
                    expected = handler;
                    ScanPropertyEventHandler changed = (ScanPropertyEventHandler)Delegate.Remove(expected, value);
                    handler = System.Threading.Interlocked.CompareExchange<ScanPropertyEventHandler>(ref OnUpdateEvent, changed, expected);
                }
                while (handler != expected);
            }
        }
        internal void Update(params object[] args)
        {
            // SCANNING is set first, so PostTitle shows the progress text until a handler or the
            // default logic sets a final state. An attached handler replaces the default entirely,
            // so children are updated only if the handler does it.
            CurrentState = ScannState.SCANNING;
            if (OnUpdateEvent != null)
            {
                OnUpdateEvent(this, args);
            }
            else
            {
                DefaultUpdate(args);
            }
        }
        private void DefaultUpdate(params object[] args)
        {

            // A node with no children and no handler stays in SCANNING. For a parent, each child's
            // count is added to this node's current total, which only Defaultreset sets back to
            // zero. For example, after a reset, two children with 1 and 2 threats give 3,
            // "Problems: 3" and state PROBLEM.
            if (Children.Count > 0)
            {
                foreach (ScannerObject child in Children)
                {
                    child.Update(args);
                    ThreatsCount += child.ThreatsCount;
                }
                PostTitle = "Problems: " + threatsCount.ToString();
                if (ThreatsCount > 0)
                {
                    CurrentState = ScannState.PROBLEM;
                }
                else
                {
                    CurrentState = ScannState.OK;
                }
            }
        }

        internal event ScanPropertyEventHandler OnReset
        {
            // Same compare-and-swap subscription as OnUpdate, applied to the reset handlers.
            add
            {
                ScanPropertyEventHandler handler = OnResetEvent;
                ScanPropertyEventHandler expected;
                do
                {
                    expected = handler;
                    ScanPropertyEventHandler changed = (ScanPropertyEventHandler)Delegate.Combine(expected, value);
                    handler = System.Threading.Interlocked.CompareExchange<ScanPropertyEventHandler>(ref OnResetEvent, changed, expected);
                }
                while (handler != expected);
            }
            remove
            {
                ScanPropertyEventHandler handler = OnResetEvent;
                ScanPropertyEventHandler expected;
                do
                {
                    expected = handler;
                    ScanPropertyEventHandler changed = (ScanPropertyEventHandler)Delegate.Remove(expected, value);
                    handler = System.Threading.Interlocked.CompareExchange<ScanPropertyEventHandler>(ref OnResetEvent, changed, expected);
                }
                while (handler != expected);
            }
        }
        internal void Reset(object args = null)
        {
            if (OnResetEvent != null)
            {
                // Handlers receive the argument wrapped in a one-element array, the same shape as
                // the args array that Update passes.
                OnResetEvent(this, new object[] { args});
            }
            else
            {
                Defaultreset(args);
            }
        }
        /// <summary>
        /// Clears the count, marks the node unscanned and drops its command, which also refreshes
        /// CursorLink and Textdecoration. It then resets each child through Reset, so any handlers
        /// the children have still apply.
        /// </summary>
        internal void Defaultreset(object args = null)
        {
            ThreatsCount = 0;
            CurrentState = ScannState.NOT_SCANNED;
            this.executeCommand = null;

            if (Children.Count > 0)
            {
                foreach (ScannerObject child in Children)
                {
                    child.Reset(args);
                }
            }
        }

        /// <summary>
        /// Write-only; the command is read back through ExecuteCommand as an ICommand. Setting it
        /// raises notices for the properties that depend on whether a command exists.
        /// </summary>
        internal DelegateCommand executeCommand
        {
            set
            {
                _executeCommand = value;
                OnPropertyChanged("ExecuteCommand");
                OnPropertyChanged("CursorLink");
                OnPropertyChanged("Textdecoration");
            }
        }
        public ICommand ExecuteCommand
        {
            get { return _executeCommand; }
        }
        public String CursorLink
        {
            get
            {
                // A node with a command gets a hand cursor here and underlined text from
                // Textdecoration, so it shows as a link.
                if (_executeCommand != null) { return "Hand"; }
                return "Arrow";
            }
        }
        public String Textdecoration
        {
            get
            {
                if (_executeCommand != null) { return "Underline"; }
                return "None";
            }
        }
        private DelegateCommand _executeCommand;
        public int SelectableIPWith
        {
            get { return selectableIPWith; }
            internal set { selectableIPWith = value; OnPropertyChanged("SelectableIPWith"); }
        }
    }
}
