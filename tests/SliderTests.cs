/*
 * Tests SpaceSlider through a subclass that fixes device size 500, data size 100 and width 524,
 * feeds mouse events straight to the protected handlers, and samples colours from a DrawToBitmap
 * render. All pixel positions and drag coordinates in the tests assume that width, so changing it
 * changes every expected value.
 */
using System.Drawing;
using System.Windows.Forms;
using SliderControl;
using Xunit;

namespace Tests
{
    public class SliderTests
    {
        // Drives the control's own mouse handlers, as a user's drag does.
        class Slider : SpaceSlider
        {
            // Mono's font scaling changes the designer size, so the tests fix the width that their pixels assume.
            public Slider() : base(500, 100) { Width = 524; }
            /// <summary>
            /// The press, move and release all use row 38, and only the press and release carry a
            /// click count of 1.
            /// </summary>
            public void Drag(int from, int to)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, from, 38, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, to, 38, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, to, 38, 0));
            }
            /// <summary>
            /// Renders the whole control into a new bitmap on every call, so a reading reflects any
            /// property set just before it.
            /// </summary>
            public Color Pixel(int x, int y)
            {
                using (var bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    return bitmap.GetPixel(x, y);
                }
            }
        }

        [Fact]
        public void PaintsBackgroundDataAndSecureRegion()
        {
            var slider = new Slider();
            Assert.Equal(Color.FromArgb(220, 220, 220), slider.Pixel(300, 3));
            Assert.Equal(Color.FromArgb(230, 200, 40), slider.Pixel(50, 38));
            Assert.Equal(Color.FromArgb(150, 150, 150), slider.Pixel(300, 38));
            slider.SecureDeviceSize = 50;
            Assert.Equal(Color.FromArgb(200, 40, 40), slider.Pixel(40, 12));
        }

        [Fact]
        public void CutOverlaysTheRightEnd()
        {
            var slider = new Slider { Cut = true };
            Assert.Equal(Color.FromArgb(255, 255, 255), slider.Pixel(485, 3));
        }

        [Fact]
        public void DraggingTheHandleChangesSize()
        {
            var slider = new Slider();
            int changes = 0;
            slider.SpaceSliderChanged += () => changes++;
            // A press at x 400 is expected to miss the handle, so the size stays at its starting
            // 500. The next drag starts at 504, where the handle is expected to be.
            slider.Drag(400, 150);
            Assert.Equal(500, slider.SecureDeviceSize);
            slider.Drag(504, 257);
            Assert.Equal(250, slider.SecureDeviceSize);
            Assert.True(slider.Ok);
            Assert.True(changes > 0);
        }

        [Fact]
        public void ResizingMovesTheHandle()
        {
            // At width 1024 the press at 504 is expected to miss the handle. The same drop to size
            // 250 then needs x 507 rather than 257, which matches twice as many pixels per unit as
            // at width 524.
            var slider = new Slider { Width = 1024 };
            slider.Drag(504, 257);
            Assert.Equal(500, slider.SecureDeviceSize);
            slider.Drag(1004, 507);
            Assert.Equal(250, slider.SecureDeviceSize);
        }

        [Fact]
        public void SecureDeviceSizeRules()
        {
            var slider = new Slider();
            int changes = 0;
            slider.SpaceSliderChanged += () => changes++;
            slider.SecureDeviceSize = 600;
            // SecureDeviceSize is compared as a boxed long, so the expected literals must keep the
            // L suffix. A boxed int 500 doesn't equal a boxed long 500. Here 600 is expected to
            // clamp to the device size 500.
            Assert.Equal(new object[] { 500L, true }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.SecureDeviceSize = 50;
            Assert.Equal(new object[] { 50L, false }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.SecureDeviceSize = 0;
            // Zero is expected to become 1, and a size below the data size 100, like the 50 above,
            // to leave Ok false.
            Assert.Equal(new object[] { 1L, false }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.Minsize = 80;
            slider.SecureDeviceSize = 10;
            Assert.Equal(new object[] { 80L, false }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.MaxSize = 300;
            slider.SecureDeviceSize = 400;
            Assert.Equal(new object[] { 300L, true }, new object[] { slider.SecureDeviceSize, slider.Ok });
            // The expected count equals the five SecureDeviceSize assignments.
            Assert.Equal(5, changes);
        }

        [Fact]
        public void KeepingExistingDataStartsRegionAfterIt()
        {
            var slider = new Slider();
            slider.EncryptExistingData = true;
            Assert.Equal(500, slider.SecureDeviceSize);
            slider.EncryptExistingData = false;
            // Keeping existing data is expected to reserve the data size: 500 - 100 gives 400.
            Assert.Equal(400, slider.SecureDeviceSize);
            slider.SecureDeviceSize = 450;
            Assert.Equal(new object[] { 400L, true }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.SecureDeviceSize = 0;
            Assert.Equal(new object[] { 1L, true }, new object[] { slider.SecureDeviceSize, slider.Ok });
            slider.EncryptExistingData = true;
            // Turning EncryptExistingData back on is expected to add the data size to the kept
            // region: 1 + 100 gives 101.
            Assert.Equal(101, slider.SecureDeviceSize);
        }
    }
}
