/*
 * A list entry control holding a key and a displayed value, with an optional image left of the
 * text and with selected and highlighted states. Each setter stores its field and calls
 * UpdateVisualState, which lays the template parts out from those fields and leaves them alone
 * until ElementRoot exists; OnApplyTemplate resolves the parts and then reapplies the image. Size
 * changes redo the layout, and a mouse-down on an enabled item raises Clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Liquid
{
    public class ListItem : LiquidControl
    {
        #region Element Members
        /// <summary>
        /// OnApplyTemplate casts these parts, so the template must supply each one with the
        /// matching type.
        /// </summary>
        internal const string ElementBackgroundName = "ElementBackground";
        internal const string ElementImageName = "ElementImage";
        internal const string ElementTextName = "ElementText";

        internal Rectangle ElementBackground { get; set; }
        internal Image ElementImage { get; set; }
        internal TextBlock ElementText { get; set; }
        #endregion

        #region Events
        public event EventHandler Clicked;
        #endregion

        #region Member Variables
        private string _key = string.Empty;
        private string _value = string.Empty;
        private string _imageURL = string.Empty;
        private double _imageOffset = 2;
        private double _textOffset = 4;
        private double _strokeThickness = 0;
        private bool _highlighted = false;
        private bool _selected = false;
        #endregion

        #region Properties
        public string Key
        {
            get { return _key; }
            // Unlike the other setters, this one changes nothing on screen, since the key is not
            // shown.
            set { _key = value; }
        }

        // The text shown.
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                UpdateVisualState();
            }
        }

        // The image shown left of the text; none when empty.
        public string ImageURL
        {
            get { return _imageURL; }
            set
            {
                _imageURL = value;

                if (ElementRoot != null)
                {
                    // The image is loaded only once the parts exist; a URL set earlier is kept and
                    // applied by OnApplyTemplate. An empty or null URL clears the source.
                    ElementImage.Source = string.IsNullOrEmpty(_imageURL) ? null : new BitmapImage(new Uri(_imageURL, UriKind.RelativeOrAbsolute));
                }

                UpdateVisualState();
            }
        }

        public double ImageOffset
        {
            get { return _imageOffset; }
            set
            {
                _imageOffset = value;
                UpdateVisualState();
            }
        }

        public double TextOffset
        {
            get { return _textOffset; }
            set
            {
                _textOffset = value;
                UpdateVisualState();
            }
        }

        public double StrokeThickness
        {
            get { return _strokeThickness; }
            set
            {
                _strokeThickness = value;
                UpdateVisualState();
            }
        }

        public bool Highlighted
        {
            get { return _highlighted; }
            set
            {
                _highlighted = value;
                UpdateVisualState();
            }
        }
        #endregion

        #region Member Methods
        public ListItem()
        {
            EnableBaseEvents = true;
            // Height 20 is the default row height; Focusable false keeps keyboard focus off the
            // item.
            Focusable = false;
            Height = 20;
        }

        public ListItem(string key, string value) : this()
        {
            // Fields are set directly because no template exists yet to update.
            _key = key;
            _value = value;
        }

        /// <summary>
        /// Selection has no public getter; this is its only way in, and it outranks Highlighted
        /// when the fill is chosen.
        /// </summary>
        public void SetSelected(bool selected)
        {
            _selected = selected;
            UpdateVisualState();
        }
        #endregion

        #region Framework Overrides
        protected override void UpdateVisualState()
        {
            if (ElementRoot != null)
            {
                ElementBackground.Width = Width;
                ElementBackground.Height = Height;
                ElementBackground.StrokeThickness = _strokeThickness;
                // Fill precedence: selected, then highlighted, each a fixed colour with a new
                // brush per call, otherwise the control's Background.
                ElementBackground.Fill = _selected ? new SolidColorBrush(Color.FromRgb(0x99, 0xCC, 0xFF)) : _highlighted ? new SolidColorBrush(Color.FromRgb(0xDD, 0xEE, 0xFF)) : Background;

                ElementImage.Visibility = string.IsNullOrEmpty(_imageURL) ? Visibility.Collapsed : Visibility.Visible;
                ElementImage.SetValue(Canvas.LeftProperty, _imageOffset);
                ElementImage.SetValue(Canvas.TopProperty, (Height - ElementImage.Height) * 0.5);

                // The text stands right of the image, if there is one.
                ElementText.Text = _value;
                ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Example with offsets 2 and 4 and an image 16 wide: the text starts at max(4, 2 +
                // 16 + 4) = 22; without an image it starts at 4.
                ElementText.SetValue(Canvas.LeftProperty, string.IsNullOrEmpty(_imageURL) ? _textOffset : Math.Max(_textOffset, _imageOffset + ElementImage.Width + 4));
                ElementText.SetValue(Canvas.TopProperty, (Height - ElementText.DesiredSize.Height) * 0.5);
            }

            base.UpdateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ElementBackground = (Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementImage = (Image)GetTemplateChild(ElementImageName);
            ElementText = (TextBlock)GetTemplateChild(ElementTextName);

            // Assigning the field to its own property reruns the setter, which loads the image now
            // that ElementImage exists and refreshes the layout.
            ImageURL = _imageURL;
        }
        #endregion

        #region Events
        protected override void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redoes the layout on each size change, since the background size and the vertical
            // centring read Width and Height.
            UpdateVisualState();
        }

        protected override void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Raised on the press, not the release, with the item as sender; a disabled item
            // raises nothing.
            if (IsEnabled && Clicked != null)
            {
                Clicked(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
