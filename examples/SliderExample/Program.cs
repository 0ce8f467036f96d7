/*
 * Opens a window that hosts a SpaceSlider sized from two optional integer arguments, the device
 * size and the data size (500 and 100 when absent, and int.Parse throws on a non-numeric one). The
 * label is filled only by SpaceSliderChanged, so it stays empty until the first change, and the
 * two check boxes write EncryptExistingData and Cut straight into the slider.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SliderControl;

namespace SliderExample
{
    // Hosts a SpaceSlider: SliderExample.exe <deviceSize> <dataSize>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int deviceSize = args.Length > 0 ? int.Parse(args[0]) : 500;
            int dataSize = args.Length > 1 ? int.Parse(args[1]) : 100;
            var slider = new SpaceSlider(deviceSize, dataSize) { Location = new Point(10, 10) };
            var label = new Label { Location = new Point(10, 95), AutoSize = true };
            var encryptExisting = new CheckBox { Text = "EncryptExistingData", Checked = true, Location = new Point(10, 120), AutoSize = true };
            var cut = new CheckBox { Text = "Cut", Location = new Point(200, 120), AutoSize = true };
            slider.SpaceSliderChanged += () => label.Text = "SecureDeviceSize " + slider.SecureDeviceSize + ", Ok " + slider.Ok;
            encryptExisting.CheckedChanged += (s, e) => slider.EncryptExistingData = encryptExisting.Checked;
            cut.CheckedChanged += (s, e) => { slider.Cut = cut.Checked; slider.Refresh(); };
            var form = new Form { Text = "SpaceSlider", ClientSize = new Size(550, 150) };
            form.Controls.AddRange(new Control[] { slider, label, encryptExisting, cut });
            Application.Run(form);
        }
    }
}
