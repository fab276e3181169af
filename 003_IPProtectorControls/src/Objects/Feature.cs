/*
 * Models one feature's display state for WPF binding: a title split into base and post parts, a
 * sort order and a state that drives the icon and text colour. State and title changes raise
 * property-change notifications so bound views re-read the derived values. Update and Reset hand
 * the work to any subscribed event handler, otherwise they fall back to empty defaults.
 */
using IPProtectorControls.Properties;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace IPProtectorControls.Objects
{
    public class Feature : UserControlObjectBase
    {
        public enum FeatureState
        {
            OK,
            NOT_AVAILABLE,
            PROBLEM,
        }

        private string baseTitle, postTitle;
        private FeatureState currentState;

        internal int Order { get; set; }

        public string BaseTitle
        {
            get => baseTitle;
            internal set
            {
                baseTitle = value;
                OnPropertyChanged("BaseTitle");
            }
        }

        public string PostTitle
        {
            get => postTitle;
            internal set
            {
                postTitle = value;
                OnPropertyChanged("PostTitle");
            }
        }

        internal FeatureState CurrentState
        {
            get => currentState;
            set
            {
                currentState = value;

                // A state change alters the derived ImageSource and Fcolor, so they are announced
                // along with both titles and every bound value refreshes.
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
                // PROBLEM keeps the inactive image; only OK and NOT_AVAILABLE switch to their own
                // bitmaps.
                Bitmap img = Resources.feature_inactive;
                if (CurrentState == FeatureState.OK)
                    img = Resources.feature_active;
                else if (CurrentState == FeatureState.NOT_AVAILABLE)
                    img = Resources.feature_unavailable;

                // The resource bitmap is encoded to PNG in memory and copied into a new stream for
                // WPF, so each read builds a fresh BitmapImage.
                MemoryStream ms = new MemoryStream();
                img.Save(ms, ImageFormat.Png);
                BitmapImage ret = new BitmapImage();
                ret.BeginInit();
                ret.StreamSource = new MemoryStream(ms.ToArray());
                ret.CreateOptions = BitmapCreateOptions.None;
                ret.CacheOption = BitmapCacheOption.Default;
                ret.EndInit();
                ms.Close();
                return ret;
            }
        }

        public string Fcolor
        {
            get
            {
                // OK and PROBLEM both give black; only NOT_AVAILABLE gives grey.
                string ret = "#000000";
                if (CurrentState == FeatureState.PROBLEM)
                    ret = "#000000";
                else if (CurrentState == FeatureState.NOT_AVAILABLE)
                    ret = "#797979";

                return ret;
            }
        }

        /// <summary>
        /// The constructor sets the backing fields directly, so no notifications fire. With no
        /// arguments a feature has order 0, a null title and PROBLEM state.
        /// </summary>
        public Feature(int order = 0, string basetitle = null, FeatureState currentState = FeatureState.PROBLEM)
        {
            Order = order;
            baseTitle = basetitle;
            postTitle = string.Empty;
            this.currentState = currentState;
        }

        public event FeaturePropertyEventHandler OnUpdate;

        internal void Update()
        {
            // A subscribed handler replaces the default entirely; without one, DefaultUpdate runs
            // and does nothing.
            if (OnUpdate != null)
                OnUpdate(this);
            else
                DefaultUpdate();
        }

        private void DefaultUpdate()
        {
        }

        public event FeaturePropertyEventHandler OnReset;

        internal void Reset()
        {
            // Follows the same rule as Update: a subscriber overrides, otherwise the empty
            // Defaultreset runs.
            if (OnReset != null)
                OnReset(this);
            else
                Defaultreset();
        }

        internal void Defaultreset()
        {
        }
    }
}
