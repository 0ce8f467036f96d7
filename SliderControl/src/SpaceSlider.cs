/*
 * Draws a horizontal capacity bar and lets the user drag the right edge of a secure-region bar to
 * resize it. Sizes are held in abstract units and turned into pixels by sizeToInt and intToSize,
 * scaled by DeviceSize against the control width minus 30 pixels. The SecureDeviceSize setter is
 * the main path for changes: drags, the EncryptExistingData switch and one paint branch assign
 * through it. It clamps the value, sets the ok flag that picks grey or red icons, raises
 * SpaceSliderChanged and repaints. OnPaint draws the background, then the secure bar, then the
 * existing-data bar, so the data bar ends up on top.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using SliderControl.Properties;

namespace SliderControl
{
    public class SpaceSlider : UserControl
    {
        #region constructor
        public SpaceSlider()
        {
            InitializeComponent();
            // Double buffering keeps the frequent Refresh calls made while dragging from
            // flickering.
            this.DoubleBuffered = true;
            
            // Each instance loads its own copy of every icon, and Dispose releases all sixteen of
            // them.
            grey_left2 = Properties.Resources.grey_left2;
            grey_right2 = Properties.Resources.grey_right2;
            grey_middle2 = Properties.Resources.grey_middle2;

            grey_left = Properties.Resources.grey_left;
            grey_right = Properties.Resources.grey_right;
            grey_middle = Properties.Resources.grey_middle;  


            yellow_left = Properties.Resources.yellow_left;
            yellow_middle = Properties.Resources.yellow_middle;
            yellow_right = Properties.Resources.yellow_right;
            
            back_left = Properties.Resources.back_left;
            back_middle = Properties.Resources.back_middle;
            back_right = Properties.Resources.back_right;

            red_middle = Properties.Resources.red_middle;
            red_left = Properties.Resources.red_left;
            red_right = Properties.Resources.red_right;

            back_cut = Properties.Resources.back_cut;
        }
        public SpaceSlider(int deviceSize, int dataSize)
            : this()
        {
            this.deviceSize = deviceSize;
            this.dataSize = dataSize;
            // Starts with the whole device selected, written to the field so no clamping runs and
            // no event is raised.
            secureDeviceSize = deviceSize;
            maxSize = 0;
        }
        #endregion

        #region properties
        #region dataSize
        private long dataSize = 0;
        /// <summary>
        /// Size of the existing data.
        /// </summary>
        public long DataSize
        {
            get { return dataSize; }
            set { dataSize = value; }
        }
        #endregion
        
        #region securedevice
        /// <summary>
        /// Secure region size in the same units as DeviceSize and DataSize.
        /// </summary>
        long secureDeviceSize = 10000;

        /// <summary>
        /// Actual device size.
        /// </summary>
        public long SecureDeviceSize
        {
            get {return secureDeviceSize;}
            set {
                secureDeviceSize = value;


                #region check ok
                if (secureDeviceSize < dataSize - start) { ok = false; }
                if (secureDeviceSize > deviceSize&& encryptExistingData == true) { secureDeviceSize = deviceSize; ok = false; }

                // A positive maximum caps the value and counts as valid.
                if (secureDeviceSize > maxSize&& maxSize > 0) { secureDeviceSize = maxSize; ok = true; }
                
                // When the region is placed after the data, it may not run past the end of the
                // device.
                if (secureDeviceSize > deviceSize - start && encryptExistingData == false) { secureDeviceSize = deviceSize - start; ok = false; }

                if (secureDeviceSize > dataSize) { ok = true; }

                // Values of 1 or less become 1; this is invalid only when existing data is to be
                // encrypted.
                if (secureDeviceSize <= 1 && encryptExistingData == true) { secureDeviceSize = 1; ok = false; }
                if (secureDeviceSize <= 1 && encryptExistingData == false) { secureDeviceSize = 1; ok = true; }

                // A positive minimum raises the value to it; validity again depends on the mode.
                if (secureDeviceSize < Minsize && minSize > 0 && encryptExistingData == false) { secureDeviceSize = minSize; ok = true; }

                if (secureDeviceSize < Minsize && minSize > 0 && encryptExistingData == true) { secureDeviceSize = minSize; ok = false; }
                #endregion
                
                // Raised on every assignment, including clamping assignments made from painting
                // and mouse code, not only on direct user changes.
                if (!this.DesignMode && SpaceSliderChanged != null)
                {
                    SpaceSliderChanged();
                }
                // Refresh repaints at once, so the bar follows the new value during a drag.
                this.Refresh();
            }
        }
        #endregion

        #region deviceSize
        /// <summary>
        /// The full drive size; also the scale factor for every size-to-pixel conversion.
        /// </summary>
        long deviceSize = 500;

        /// <summary>
        /// Drive size.
        /// </summary>
        public long DeviceSize
        {
            get { return deviceSize; }
            set {
                // No clamping or repaint happens here, so callers should set this before assigning
                // SecureDeviceSize.
                deviceSize = value;
            }
        }
        #endregion

        #region maxSize
        /// <summary>
        /// 0 disables the upper limit in every check that reads it.
        /// </summary>
        long maxSize = 0;

        /// <summary>
        /// Maximum secure device size; 0 means no limit.
        /// </summary>
        public long MaxSize
        {
            get { return maxSize; }
            set { maxSize = value; }
        }
        #endregion

        #region encryptExisting
        bool encryptExistingData = true;

        /// <summary>
        /// Controls how the device will be created.
        /// </summary>
        public bool EncryptExistingData
        {
            get { return encryptExistingData; }
            set {
                // Returning early on an unchanged value keeps DataSize from being added or
                // subtracted twice.
                if (encryptExistingData == value)
                {
                    return;
                }
                encryptExistingData = value;
                if (encryptExistingData)
                {
                    // The region then starts at the left edge and grows by DataSize so it covers
                    // the data. Example: dataSize 100 and secure 200 gives 300.
                    start = 0;
                    secureDeviceSize += dataSize;
                }
                else
                {
                    // The region is moved to just after the data and shrinks by DataSize, so
                    // switching back and forth restores the same size.
                    start = dataSize;
                    secureDeviceSize -= dataSize;
                    
                    if (secureDeviceSize == 0)
                    {
                        // Keeps the size from being zero after the subtraction.
                        secureDeviceSize = 1;
                    }
                }

                if (!this.DesignMode && SpaceSliderChanged != null)
                {
                    SpaceSliderChanged();
                }
                
                // Each assignment goes through the property setter, which rechecks the value and
                // raises SpaceSliderChanged again.
                if (SecureDeviceSize < Minsize) { SecureDeviceSize = Minsize; }
                if (SecureDeviceSize <= 1) { SecureDeviceSize = 2; }
                if (MaxSize > 0 && SecureDeviceSize > MaxSize) { SecureDeviceSize = MaxSize; }
            
                this.Refresh();
            }
        }


        #endregion
        
        #region ok
        /// <summary>
        /// Chooses grey icons when true and red icons when false; the setter and the drag code both
        /// overwrite it.
        /// </summary>
        bool ok = true;

        /// <summary>
        /// Controls validity.
        /// </summary>
        public bool Ok
        {
            get { return ok; }
            set { ok = value; }
        }
        #endregion

        #region minSize
        /// <summary>
        /// 0 means no minimum, because the setter checks only positive values.
        /// </summary>
        long minSize = 0;

        /// <summary>
        /// Gets or sets the minsize.
        /// </summary>
        /// <value>The minsize.</value>
        public long Minsize
        {
            get { return minSize; }
            set { minSize = value; }
        }
        #endregion

        #region cut
        /// <summary>
        /// Changing this takes effect at the next repaint.
        /// </summary>
        bool cut = false;

        /// <summary>
        /// Controls the cut icon
        /// </summary>
        public bool Cut
        {
            get { return cut; }
            set { cut = value; }
        }
        #endregion
        #endregion

        #region events
        /// <summary>
        /// Delegate for SpaceSliderChanged.
        /// </summary>
        public delegate void SpaceSliderDelegate();

        /// <summary>
        /// Rised when user changes SecureDeviceSize or start position.
        /// </summary>
        public event SpaceSliderDelegate SpaceSliderChanged;
        #endregion

        #region fields
        Rectangle drawRegion;
        Point origin;
        Point point;
        

        /// <summary>
        /// Offset, in size units, where the secure bar begins: 0 when encrypting existing data,
        /// otherwise DataSize.
        /// </summary>
        long start = 0;


        /// <summary>
        /// True between MouseDown and MouseUp; slide is set only when the drag grabbed the bar's
        /// right edge.
        /// </summary>
        bool mousedown = false;
        bool slide = false;

        /// <summary>
        /// Size captured at MouseDown; each move adds the pixel offset from that press point to
        /// this value, not to the current size.
        /// </summary>
        long tmpSecureDeviceSize;
        /// <summary>
        /// Half-width, in pixels, of the grab zone around the bar's right edge.
        /// </summary>
        const int HORIZONTAL = 5;
        const int VERTICAL = 5;


        Icon grey_left2;
        Icon grey_right2;
        Icon grey_middle2;

        Icon grey_left;
        Icon grey_right;
        Icon grey_middle;


        Icon yellow_left;
        Icon yellow_middle;
        Icon yellow_right;

        Icon back_left;
        Icon back_middle;
        Icon back_right;

        Icon red_middle;
        Icon red_left;
        Icon red_right;

        Icon back_cut;
        #endregion

        #region drawing
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            drawBackground(g);

            drawSecureDevice(g);

            drawExistingData(g);
        }
        /// <summary>
        /// Yellow bar starting at pixel 12, drawn 15 pixels inside the top and bottom edges. Its
        /// width is DataSize in pixels minus 8, or 1 when that comes out negative.
        /// </summary>
        protected void drawExistingData(Graphics g)
        {
            if (DataSize == 0)
            {
                return;
            }

            int yellowPos = (sizeToInt(DataSize) - 1 - 7);
            if (yellowPos < 0)
            {
                yellowPos = 1;
            }
            g.DrawIcon(yellow_left, new Rectangle(0 + 10 + 2, 15, 1, this.Height - 30));

            g.DrawIcon(yellow_middle, new Rectangle(0 + 10 + 3, 15, yellowPos - 1, this.Height - 30));

            g.DrawIcon(yellow_right, new Rectangle(0 + 12 + yellowPos, 15, 1, this.Height - 30));
        }
        /// <summary>
        /// The bar's right edge sits at sizeToInt(start) + 10 + sizeToInt(SecureDeviceSize), where
        /// the mouse code tests for a grab. The grey2 icons mark an active drag; red marks an
        /// invalid size in either state.
        /// </summary>
        protected void drawSecureDevice(Graphics g)
        {
            if (!slide)
            {
                if (ok == true)
                {
                    g.DrawIcon(grey_left, new Rectangle(sizeToInt(start) + 0 + 10, 10, 3, this.Height - 20));
    
                    g.DrawIcon(grey_middle, new Rectangle(sizeToInt(start) + 3 + 10, 10, sizeToInt(SecureDeviceSize) - 3, this.Height - 20));
    
                    g.DrawIcon(grey_right, new Rectangle(sizeToInt(start) + 10 + sizeToInt(SecureDeviceSize), 10, 3, this.Height - 20));
                    return;
                }
                else
                {
                    g.DrawIcon(red_left, new Rectangle(sizeToInt(start) + 0 + 10, 10, 3, this.Height - 20));

                    g.DrawIcon(red_middle, new Rectangle(sizeToInt(start) + 3 + 10, 10, sizeToInt(SecureDeviceSize) - 3, this.Height - 20));

                    g.DrawIcon(red_right, new Rectangle(sizeToInt(start) + 10 + sizeToInt(SecureDeviceSize), 10, 3, this.Height - 20));
                    return;
                }
            }
            else
            {


                if (ok == true)
                {
                    // Assigning here runs the full setter during painting, so the event fires and
                    // another Refresh is requested.
                    if (SecureDeviceSize < Minsize)
                    {
                        SecureDeviceSize = Minsize;
                    }
                    g.DrawIcon(grey_left2, new Rectangle(sizeToInt(start) + 0 + 10, 10, 3, this.Height - 20));

                    g.DrawIcon(grey_middle2, new Rectangle(sizeToInt(start) + 3 + 10, 10, sizeToInt(SecureDeviceSize) - 3, this.Height - 20));

                    g.DrawIcon(grey_right2, new Rectangle(sizeToInt(start) + 10 + sizeToInt(SecureDeviceSize), 10, 3, this.Height - 20));

                    return;
                }
                else
                {
                    g.DrawIcon(red_left, new Rectangle(sizeToInt(start) + 0 + 10, 10, 3, this.Height - 20));

                    g.DrawIcon(red_middle, new Rectangle(sizeToInt(start) + 3 + 10, 10, sizeToInt(SecureDeviceSize) - 3, this.Height - 20));

                    g.DrawIcon(red_right, new Rectangle(sizeToInt(start) + 10 + sizeToInt(SecureDeviceSize), 10, 3, this.Height - 20));
                    return;
                }
            }
            
        }
        /// <summary>
        /// The background spans sizeToInt(DeviceSize) + 24 pixels: two 9-pixel caps plus a middle
        /// of device pixels + 6.
        /// </summary>
        protected void drawBackground(Graphics g)
        {
            g.DrawIcon(back_left, new Rectangle(0, 0, 9, this.Height));
            g.DrawIcon(back_middle, new Rectangle(9, 0, sizeToInt(DeviceSize) - 9 + 15, this.Height));
            g.DrawIcon(back_right, new Rectangle(sizeToInt(DeviceSize) + 15, 0, 9, this.Height));
            if (cut)
            {
                // The cut icon is 19 pixels wide, placed 15 pixels left of where the right cap
                // starts.
                g.DrawIcon(back_cut, new Rectangle(sizeToInt(DeviceSize) +15- 30, 0, 19, this.Height));
            }
        }
        /// <summary>
        /// Computes a rectangle inset 2 pixels on each side and its centre point, then repaints. It
        /// runs on load and on every resize, because pixel positions depend on Width.
        /// </summary>
        private void setDrawRegion()
        {
            drawRegion = new Rectangle(0, 0, Width, Height);

            drawRegion.X += 2;
            drawRegion.Y += 2;
            drawRegion.Width -= 4;
            drawRegion.Height -= 4;

            int padding = 2;
            origin = new Point(drawRegion.Width / 2 + padding, drawRegion.Height / 2 + padding);

            Refresh();
        }
        #endregion

        #region mouse locks ,Button up
        private void SpaceSlider_MouseDown(object sender, MouseEventArgs e)
        {
            point = new Point(e.X, e.Y);
            mousedown = true;

            // Both branches read the same value: the getter returns the field.
            if (encryptExistingData)
            {
                tmpSecureDeviceSize = SecureDeviceSize;
            }
            else
            {
                tmpSecureDeviceSize = secureDeviceSize;
            }
            // Writes the field directly, so the cap is applied without validation, event or
            // repaint.
            if (maxSize > 0 && secureDeviceSize > maxSize)
            {
                secureDeviceSize = maxSize;
            }
            int sp = sizeToInt(SecureDeviceSize);
            
            // The test excludes both ends of the range. Example with start 0 and a bar 247 pixels
            // wide: it accepts x from 253 to 261.
            if (e.X < sp + 10 + HORIZONTAL + sizeToInt(start) && e.X > sp + 10 - HORIZONTAL + sizeToInt(start))
            {
                //slide
                slide = true;
                Refresh();
            }
        }

        /// <summary>
        /// Changes SecureDeviceSize by ratio relative to moved mouse.
        /// The mouse should move pixels, not fractions of pixels. 
        /// Small movements do not result in a change.
        /// </summary>
        private void SpaceSlider_MouseMove(object sender, MouseEventArgs e)
        {
            int sp = sizeToInt(SecureDeviceSize);

            
            if (mousedown == true)
            {
                // Once a slide has begun, the drag continues even after the pointer leaves the
                // grab zone.
                if (slide == true || (e.X < sp + 10 + HORIZONTAL + sizeToInt(start) && e.X > sp + 10 - HORIZONTAL +
                        sizeToInt(start)))
                {
                    int delta = e.X - point.X;
                    slide = true;

                    // Valid while the dragged size still covers the data lying beyond start; the
                    // setter may overwrite this.
                    ok = tmpSecureDeviceSize + intToSize(delta) >= (DataSize - start);
                    
                    // Moves that would push the region past the device end are ignored, but the
                    // control still repaints.
                    if (SecureDeviceSize >= 1 && SecureDeviceSize <= DeviceSize && tmpSecureDeviceSize + intToSize(delta) <= DeviceSize - start)
                    {
                        long newSecureDeviceSize = tmpSecureDeviceSize + intToSize(delta);
                        
                        if (MaxSize > 0 && newSecureDeviceSize > MaxSize) { newSecureDeviceSize = MaxSize; }
                        SecureDeviceSize = newSecureDeviceSize;

                        // Uses the same follow-up clamps as the EncryptExistingData setter, so a
                        // dragged size never ends below 2.
                        if (SecureDeviceSize < Minsize) { SecureDeviceSize = Minsize; }
                        if (SecureDeviceSize <= 1) { SecureDeviceSize = 2; }
                        if (MaxSize > 0 && SecureDeviceSize > MaxSize) { SecureDeviceSize = MaxSize; }
                    }
                    
                    
                    Refresh();
                    return;
                }
            }

            // Without a drag, this only switches the cursor to a split arrow while it is over the
            // grab zone.
            if (e.X < sp + 10 + HORIZONTAL + sizeToInt(start) && e.X > sp + 10 - HORIZONTAL + sizeToInt(start))
            {
                this.Cursor = Cursors.VSplit;
            }
            else
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Clearing slide makes the next paint use the normal icons instead of the drag icons.
        /// </summary>
        private void SpaceSlider_MouseUp(object sender, MouseEventArgs e)
        {
            mousedown = false;
            slide = false;
            Refresh();
        }
        #endregion

        #region load, resize

        private void SpaceSlider_Load(object sender, EventArgs e)
        {
            setDrawRegion();
        }

        private void SpaceSlider_SizeChanged(object sender, EventArgs e)
        {
            setDrawRegion();
        }

        #endregion

        #region translate
        /// <summary>
        /// Scales size units to pixels over Width minus 30. Example: Width 524 and deviceSize 500
        /// map 250 to 247. A zero deviceSize returns 0 to avoid dividing by zero.
        /// </summary>
        protected int sizeToInt(long size)
        {

            int width = Width - 30;

            if (deviceSize == 0)
            {
                return 0;
            }
            else
            {
                return (int)((double)size / deviceSize * width);
            }

        }

        /// <summary>
        /// Inverse of sizeToInt, used for mouse deltas. Example: Width 524, deviceSize 500 and a
        /// 10-pixel move give 10 units; a -20 move gives -20, since the cast truncates toward zero.
        /// </summary>
        protected int intToSize(int x)
        {
            int width = Width - 30;

            if (width == 0)
            {
                return 0;
            }
            else
            {
                return (int)((double)deviceSize * x / width);
            }

        }
        #endregion

        #region component designer
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // Releases each icon loaded in the constructor.
                foreach (Icon icon in new[] { grey_left2, grey_right2, grey_middle2, grey_left, grey_right, grey_middle, yellow_left, yellow_middle, yellow_right, back_left, back_middle, back_right, red_middle, red_left, red_right, back_cut })
                {
                    icon.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the default 524 by 76 size and attaches the load, mouse and resize handlers used
        /// above.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "SpaceSlider";
            this.Size = new System.Drawing.Size(524, 76);
            this.Load += new System.EventHandler(this.SpaceSlider_Load);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SpaceSlider_MouseMove);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SpaceSlider_MouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SpaceSlider_MouseUp);
            this.SizeChanged += new System.EventHandler(this.SpaceSlider_SizeChanged);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
