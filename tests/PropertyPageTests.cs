/*
 * Tests PropertyPage in xUnit. Each test seeds a Settings object under a mode's instance ID and
 * opens a page through Open, which acts as the driver and then as the host. The test then finds
 * controls by walking the page's control tree and changes them as a user would. Finally it calls
 * Apply and reads the values back through the same names and instance IDs. Assertions compare
 * against the English text of a page initialized with LCID 1033.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Obnovex.Dordavo;
using Sony.MediaSoftware;
using Sony.MediaSoftware.ExternalVideoDevice;
using Xunit;

// Windows Forms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obnovex.Dordavo.Tests
{
    //
    // Drives the page as the device driver (IDordavoPropertyPage) and the
    // host (SetObject, a shown Form, Apply) do, and changes its controls as a
    // user would.
    //
    public class PropertyPageTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own form and settings;
        /// Dispose frees the form.
        /// </summary>
        private Form myForm = new Form();
        private Settings mySettings = new Settings();

        public void Dispose()
        {
            myForm.Dispose();
        }

        private PropertyPage Open(DeviceMode mode, int has10BitHardware)
        {
            PropertyPage page = new PropertyPage();
            IDordavoPropertyPage driverView = page;
            // 1033 is the English (United States) locale ID, which the text assertions below
            // depend on.
            driverView.Initialize(1033, mode, has10BitHardware);
            driverView.AddVideoConfigID(SDIVideoConfigID.HD_720_5994p);
            driverView.AddVideoConfigID(SDIVideoConfigID.HD_1080_2997p);
            driverView.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_2);
            driverView.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_8);
            page.SetObject(mySettings);
            page.Size = new Size(420, 260);
            myForm.Controls.Add(page);
            // Showing the form and pumping pending messages lets the controls create their handles
            // before the test reads or changes them.
            myForm.Show();
            Application.DoEvents();
            return page;
        }

        /// <summary>
        /// Searches depth-first in Controls order. If a child is not a T or fails the predicate,
        /// its own children are searched. The first hit is returned, or null if nothing matches.
        /// The predicate runs only on candidates of type T, one at a time in search order.
        /// </summary>
        private static T Find<T>(Control parent, Predicate<T> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child as T;
                if (found == null || !match(found))
                {
                    found = Find<T>(child, match);
                }
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static RadioButton Button(Control page, string text)
        {
            return Find<RadioButton>(page, b => b.Text == text);
        }

        private static ComboBox Combo(Control page, int index)
        {
            int seen = 0;
            // The captured counter goes up once per ComboBox the search meets, so index 0 finds
            // the first combo and index 1 the second.
            return Find<ComboBox>(page, c => seen++ == index);
        }

        private static TrackBar Slider(Control page)
        {
            // Takes the first TrackBar; each page tested here has one slider.
            return Find<TrackBar>(page, b => true);
        }

        // The label beside the slider that shows its value.
        private static string SliderText(Control page)
        {
            // Relies on the slider being a direct child of the page and its value label being the
            // next control in the page's Controls collection.
            return page.Controls[page.Controls.IndexOf(Slider(page)) + 1].Text;
        }

        // A user's drag: the value moves and the slider raises Scroll.
        private static void Slide(Control page, int value)
        {
            TrackBar bar = Slider(page);
            bar.Value = value;
            // Setting Value raises only ValueChanged; TrackBar raises Scroll on user movement, so
            // the protected OnScroll is called through reflection to imitate a drag.
            typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(bar, new object[] { EventArgs.Empty });
        }

        private int GetInt32(string name, DeviceMode mode)
        {
            int value;
            // Reads under the mode's number as instance ID, the same key the page uses for that
            // mode.
            mySettings.GetInt32(name, (uint)mode, out value);
            return value;
        }

        private bool GetBool(string name, DeviceMode mode)
        {
            bool value;
            mySettings.GetBool(name, (uint)mode, out value);
            return value;
        }

        [Fact]
        public void PreviewPageShowsItsSettingsAndApplyWritesThemBack()
        {
            mySettings.SetInt32("PreviewVideoFormatID", 1u, (int)SDIVideoConfigID.HD_720_5994p);
            mySettings.SetBool("PreviewFormatLock", 1u, true);
            mySettings.SetUInt32("PreviewBias", 1u, 7u);
            mySettings.SetBool("Preview10Bit", 1u, true);
            PropertyPage page = Open(DeviceMode.Preview, 1);

            Assert.Equal("HD 720p 59.94", Combo(page, 0).Text);
            Assert.True(Button(page, "Always use the default preview format").Checked);
            // The preview bias slider runs from 0 to 15 and starts at the stored 7.
            Assert.Equal(new int[] { 0, 7, 15 },
                new int[] { Slider(page).Minimum, Slider(page).Value, Slider(page).Maximum });
            Assert.Equal("7", SliderText(page));
            Assert.True(Button(page, "Use 10-bit encoding").Checked);

            Combo(page, 0).SelectedIndex = 1;
            Button(page, "Follow the project's video format").PerformClick();
            Slide(page, 12);
            Button(page, "Use 8-bit encoding").PerformClick();
            page.Apply();

            Assert.Equal("12", SliderText(page));
            Assert.Equal((int)SDIVideoConfigID.HD_1080_2997p, GetInt32("PreviewVideoFormatID", DeviceMode.Preview));
            Assert.False(GetBool("PreviewFormatLock", DeviceMode.Preview));
            Assert.Equal(12, GetInt32("PreviewBias", DeviceMode.Preview));
            Assert.False(GetBool("Preview10Bit", DeviceMode.Preview));
        }

        [Fact]
        public void CapturePageShowsItsSettingsAndApplyWritesThemBack()
        {
            mySettings.SetInt32("CaptureVideoFormatID", 4u, (int)SDIVideoConfigID.HD_1080_2997p);
            mySettings.SetInt32("CaptureAudioFormatID", 4u, (int)SDIAudioConfigID.Hz4800_16_8);
            mySettings.SetInt32("CapLatency", 4u, -5);
            PropertyPage page = Open(DeviceMode.Capture, 1);

            Assert.Equal("HD 1080p 29.97", Combo(page, 0).Text);
            Assert.Equal("48 kHz, 16-bit, 8 channels", Combo(page, 1).Text);
            // Capture latency runs from -30 to 30, so the stored -5 is shown as is.
            Assert.Equal(new int[] { -30, -5, 30 },
                new int[] { Slider(page).Minimum, Slider(page).Value, Slider(page).Maximum });
            Assert.Equal("-5", SliderText(page));
            Assert.True(Button(page, "Use 8-bit encoding").Checked);

            Combo(page, 0).SelectedIndex = 0;
            Combo(page, 1).SelectedIndex = 0;
            Slide(page, 20);
            Button(page, "Use 10-bit encoding").PerformClick();
            page.Apply();

            Assert.Equal("20", SliderText(page));
            Assert.Equal((int)SDIVideoConfigID.HD_720_5994p, GetInt32("CaptureVideoFormatID", DeviceMode.Capture));
            Assert.Equal((int)SDIAudioConfigID.Hz4800_16_2, GetInt32("CaptureAudioFormatID", DeviceMode.Capture));
            Assert.Equal(20, GetInt32("CapLatency", DeviceMode.Capture));
            Assert.True(GetBool("Capture10Bit", DeviceMode.Capture));
        }

        [Fact]
        public void RecorderPageShowsItsDelayAndApplyWritesItBack()
        {
            // Recorder values use instance ID 2; this page has no 10-bit hardware, and only its
            // slider is checked.
            mySettings.SetUInt32("RecEngageDelay", 2u, 12u);
            PropertyPage page = Open(DeviceMode.Recorder, 0);

            // The recorder delay slider runs from 0 to 30.
            Assert.Equal(new int[] { 0, 12, 30 },
                new int[] { Slider(page).Minimum, Slider(page).Value, Slider(page).Maximum });
            Assert.Equal("12", SliderText(page));

            Slide(page, 25);
            page.Apply();

            Assert.Equal("25", SliderText(page));
            Assert.Equal(25, GetInt32("RecEngageDelay", DeviceMode.Recorder));
        }

        [Theory]
        [InlineData(DeviceMode.Preview, "Preview10Bit")]
        [InlineData(DeviceMode.Capture, "Capture10Bit")]
        public void WithoutTenBitHardwareTheStoredTenBitSettingIsNotRead(DeviceMode mode, string name)
        {
            // The stored true is ignored without 10-bit hardware. The 10-bit choice is disabled
            // and 8-bit is checked. Apply then writes false, although the user changed nothing.
            mySettings.SetBool(name, (uint)mode, true);
            PropertyPage page = Open(mode, 0);

            Assert.False(Button(page, "Use 10-bit encoding").Enabled);
            Assert.True(Button(page, "Use 8-bit encoding").Checked);
            page.Apply();
            Assert.False(GetBool(name, mode));
        }

        [Fact]
        public void OutsideChangesRefreshTheOpenPageButNotItsOwnApply()
        {
            // Opens with empty settings and writes from outside while the page is open; Settings
            // tells each registered recipient of every write, and the assertions show the page
            // picks the new values up.
            PropertyPage page = Open(DeviceMode.Capture, 0);

            mySettings.SetInt32("CaptureVideoFormatID", 4u, (int)SDIVideoConfigID.HD_1080_2997p);
            mySettings.SetInt32("CapLatency", 4u, 9);
            Assert.Equal("HD 1080p 29.97", Combo(page, 0).Text);
            Assert.Equal("9", SliderText(page));

            // Apply writes the video format before the latency: a re-read in
            // between would put 9 back.
            Combo(page, 0).SelectedIndex = 0;
            Slide(page, -3);
            page.Apply();
            Assert.Equal((int)SDIVideoConfigID.HD_720_5994p, GetInt32("CaptureVideoFormatID", DeviceMode.Capture));
            Assert.Equal(-3, GetInt32("CapLatency", DeviceMode.Capture));
        }

        [Fact]
        public void UserChangesMakeThePageDirtyAndLoadingOrApplyDoNot()
        {
            mySettings.SetUInt32("PreviewBias", 1u, 7u);
            PropertyPage page = Open(DeviceMode.Preview, 1);
            // Loading the stored 7 into the slider does not count as a change.
            Assert.False(page.IsPageDirty);

            Combo(page, 0).SelectedIndex = 1;
            Assert.True(page.IsPageDirty);
            page.Apply();
            // Apply clears the dirty flag, so the next change must set it again.
            Assert.False(page.IsPageDirty);

            Slide(page, 3);
            Assert.True(page.IsPageDirty);
            page.Apply();

            // This page has 10-bit hardware, so the button is enabled and clicking it also counts
            // as a change.
            Button(page, "Use 10-bit encoding").PerformClick();
            Assert.True(page.IsPageDirty);
        }

        [Fact]
        public void DisplayTextComesFromTheStringTableOrShowsTheNameItself()
        {
            PropertyPage page = Open(DeviceMode.Capture, 0);

            Assert.NotNull(Find<Label>(page, l => l.Text == "Capture format:"));
            Assert.NotNull(Find<Label>(page, l => l.Text == "Audio:"));
            Assert.Equal("48 kHz, 16-bit, 2 channels", Combo(page, 1).Items[0].ToString());
            // A name with no string-table entry comes back unchanged.
            Assert.Equal("NoSuchName", PropertyPage.LRZ("NoSuchName"));
        }

        [Fact]
        public void ApplyWithoutSettingsThrows()
        {
            // SetObject is never called, so Apply has no settings to write to and throws with this
            // exact message.
            PropertyPage page = new PropertyPage();
            ((IDordavoPropertyPage)page).Initialize(1033, DeviceMode.Preview, 0);

            ApplicationException error = Assert.Throws<ApplicationException>(() => page.Apply());
            Assert.Equal("Apply called when mySettings is null", error.Message);
        }
    }
}
