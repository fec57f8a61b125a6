/*
 * Builds and runs a WinForms property page for an SDI video device in one of three modes: preview,
 * recorder or capture. The host calls Initialize with a culture, the mode and a 10-bit hardware
 * flag, then AddVideoConfigID and AddAudioConfigID to fill the format lists. After that, OnLoad
 * lays out only the controls for that mode, one row at a time. SetObject binds a Settings object
 * and copies its values into the controls, and Apply copies them back. Settings change
 * notifications re-read every value unless WriteSettings is holding myIgnoreSettingsMsgs, and
 * every control edit marks the page dirty.
 */
using System;
using System.Text;
using Sony.MediaSoftware;
using Sony.MediaSoftware.ExternalVideoDevice;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Obnovex.Dordavo
{
    /// <summary>
    /// COM-visible interface the host uses to set the page up before it is shown; Initialize should
    /// come before the Add calls, because each added item resolves its display text from the
    /// culture at that moment.
    /// </summary>
    [Guid("5ab7fb5d-a4e7-4a33-b888-1fa66d92fc64")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDordavoPropertyPage
    {
        void Initialize([In] Int32 lcid, [In] DeviceMode mode, [In] Int32 has10BitHardware);
        void AddVideoConfigID([In] SDIVideoConfigID id);
        void AddAudioConfigID([In] SDIAudioConfigID id);
    }

    public enum TimecodeSource
    {
        VITC,
        HANC,
        RS422
    }

    /// <summary>
    /// Each member name is also the resource key for its combo text, through ToString and LRZ. Its
    /// number is what WriteSettings stores, so renaming a member changes its label and renumbering
    /// one changes what already-saved settings mean.
    /// </summary>
    public enum SDIVideoConfigID
    {
        First = 0,

        SD_5994i = 1,
        SD_5000i = 2,

        HD_720_6000p = 3,
        HD_720_5994p = 4,
        HD_720_5000p = 5,
        HD_720_3000p = 6,
        HD_720_2997p = 7,
        HD_720_2500p = 8,
        HD_720_2400p = 9,
        HD_720_2397p = 10,

        HD_1080_6000i = 11,
        HD_1080_5994i = 12,
        HD_1080_5000i = 13,

        HD_1080_3000p = 14,
        HD_1080_2997p = 15,
        HD_1080_2500p = 16,
        HD_1080_2400p = 17,
        HD_1080_2397p = 18,

        Hidden = 19,

        SD_WS_5994i = 20,
        SD_WS_5000i = 21,
        DV_5994i = 22,
        DV_5000i = 23,
        DV_WS_5994i = 24,
        DV_WS_5000i = 25,

        IMX_5994i = 26,
        IMX_WS_5994i = 27,

        Last
    }

    /// <summary>
    /// The names serve as resource keys and the values as stored setting values, as with
    /// SDIVideoConfigID.
    /// </summary>
    public enum SDIAudioConfigID
    {
        Hz4800_16_2 = 0,
        Hz4800_16_4,
        Hz4800_16_6,
        Hz4800_16_8,
        Hz4800_16_10,
        Hz4800_16_12,
        Hz4800_16_16,
        Last
    }

    /// <summary>
    /// One page class serves all three device modes; which controls exist and which settings are
    /// read or written depends only on myDeviceMode.
    /// </summary>
    public class PropertyPage : ManagedPropertyPage, IDordavoPropertyPage, IMessageRecipient
    {
        /// <summary>
        /// Shared by all instances; LRZ looks strings up in the "ValmeVio" resources of this
        /// assembly.
        /// </summary>
        private static ResourceManager RC = new ResourceManager("ValmeVio", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Static, so whichever page last ran Initialize sets the language for every LRZ call.
        /// </summary>
        protected static CultureInfo theCultureInfo = CultureInfo.CurrentUICulture;
        /// <summary>
        /// Width in pixels of the label that shows a slider's current value; PlaceSliderControls
        /// also uses it to find where the slider ends.
        /// </summary>
        private static int SliderValueDisplayWidth = 32;

        //
        // Private members.
        //
        private Settings mySettings;
        /// <summary>
        /// Holds -1 until Initialize stores the host's mode; OnLoad, ReadSettings, WriteSettings
        /// and the slider handlers all branch on this field.
        /// </summary>
        private DeviceMode myDeviceMode = (DeviceMode)(-1);
        private bool myHas10BitHardware;

        // Use these combo boxes for both preview and capture.
        private ComboBox myVideoFormatCombo = new ComboBox();
        /// <summary>
        /// The latency label, bar and box are shared: recorder mode uses them for record engage
        /// delay, capture mode for capture latency.
        /// </summary>
        private ComboBox myAudioFormatCombo = new ComboBox();

        // Capture/recorder controls.
        private Label myLatencyLabel = new Label();
        private Label myLatencyBox = new Label();
        private TrackBar myLatencyBar = new TrackBar();

        // Preview-only controls.
        private RadioButton myPreviewFormatUnlockButton = new RadioButton();
        private RadioButton myPreviewFormatLockButton = new RadioButton();
        private RadioButton myUse8BitButton = new RadioButton();
        private RadioButton myUse10BitButton = new RadioButton();
        private Label myBiasLabel = new Label();
        private Label myBiasBox = new Label();
        private TrackBar myBiasBar = new TrackBar();

        /// <summary>
        /// WriteSettings holds this lock while it writes, and ReceiveMessage checks it to skip
        /// notifications caused by the page's own writes.
        /// </summary>
        protected HandlerLock myIgnoreSettingsMsgs = new HandlerLock();

        //
        // Construction and initialization.
        //
        public PropertyPage()
            : base()
        {
            BackColor = Color.White;
        }

        public void Initialize(
            [In] Int32 lcid,
            [In] DeviceMode mode,
            [In] Int32 has10BitHardware)
        {
            // Must run before any AddVideoConfigID or AddAudioConfigID call, since those items
            // resolve their text once, when they are built.
            theCultureInfo = new CultureInfo(lcid);
            myDeviceMode = mode;
            // The bias range of 0 to 15 keeps the uint cast in WriteSettings non-negative.
            myBiasBar.Minimum = 0;
            myBiasBar.Maximum = 15;
            // Default range for the shared latency bar; OnLoadPrint narrows it to 0..30 for
            // recorder mode, and OnLoadCapture sets it to -30..30 again.
            myLatencyBar.Minimum = -30;
            myLatencyBar.Maximum = 30;
            // The COM side passes an int, so any nonzero value counts as true.
            myHas10BitHardware = has10BitHardware != 0;
        }

        public void AddVideoConfigID(SDIVideoConfigID id)
        {
            // The item keeps the enum ID for WriteSettings and a localized string for display.
            VideoFormatItem item = new VideoFormatItem(id);
            myVideoFormatCombo.Items.Add(item);
        }

        public void AddAudioConfigID(SDIAudioConfigID id)
        {
            AudioFormatItem item = new AudioFormatItem(id);
            myAudioFormatCombo.Items.Add(item);
        }

        //
        // Display loading functions.
        //
        protected override void OnLoad(EventArgs args)
        {
            // Builds no controls when the mode matches none of the three branches.
            base.OnLoad(args);
            if (myDeviceMode == DeviceMode.Preview)
            {
                OnLoadPreview();
            }
            else if (myDeviceMode == DeviceMode.Recorder)
            {
                OnLoadPrint();
            }
            else if (myDeviceMode == DeviceMode.Capture)
            {
                OnLoadCapture();
            }
        }

        private void OnLoadPreview()
        {
            string formatText = LRZ("lblDefaultPreviewFormat");
            string biasText = LRZ("lblPreviewBias");
            int linePos = 0;

            //
            // Preview format selection
            //
            linePos = AddLabel(linePos, formatText);
            // A null label makes InitFormatCombo skip the side label and give the combo the full
            // row width.
            linePos = LoadVideoFormatCombo(linePos, null);
            linePos = LoadButton(myPreviewFormatUnlockButton,
                LRZ("btnPreviewFormatUnlock"), 12, linePos);
            // Moving back 10 pixels pulls the next radio button up so that it overlaps the 4-pixel
            // gap LoadButton added.
            linePos -= 10;// heh, these buttons need VERY close spacing
            linePos = LoadButton(myPreviewFormatLockButton,
                LRZ("btnPreviewFormatLock"), 12, linePos);

            //
            // Bias slider
            //
            linePos -= 10;// heh, these buttons need VERY close spacing
            // MeasureString truncates to whole pixels, and the extra 4 keeps the label text from
            // being clipped.
            int labelWidth = MeasureString(biasText, myBiasLabel).Width + 4;
            linePos = PlaceSliderControls(linePos, labelWidth, myBiasLabel, myBiasBar,
                myBiasBox);
            myBiasLabel.Text = biasText;
            myBiasBar.LargeChange = 1;
            myBiasBar.SmallChange = 1;
            myBiasBar.TickFrequency = 1;
            // Scroll fires on user drags and key presses; ReadSettings calls the same handler
            // directly to refresh the value box.
            myBiasBar.Scroll += HandlePreviewBiasChanged;

            //
            // 10-bit preview
            //
            linePos -= 10;// heh, these buttons need VERY close spacing
            // WinForms makes radio buttons exclusive within their parent container. Giving the
            // 8/10-bit pair its own panel keeps a choice there from unchecking the lock/unlock
            // pair on the page.
            Panel panel = new Panel();
            panel.Parent = this;
            panel.Location = new Point(0, linePos);
            panel.Size = new Size(ClientSize.Width - 4, 200);
            // The returned line position is ignored, because the button is moved into the panel
            // and its Top is reset to a panel-relative value.
            LoadButton(myUse8BitButton, "Use 8-bit encoding", 12, linePos);
            myUse8BitButton.Parent = panel;
            myUse8BitButton.Top = 0;
            LoadButton(myUse10BitButton,
                "Use 10-bit encoding", 12, linePos);
            myUse10BitButton.Parent = panel;
            myUse10BitButton.Top = myUse8BitButton.Height;
            // Without 10-bit hardware the user cannot pick 10-bit, and ReadSettings also forces
            // the 8-bit button on.
            if (!myHas10BitHardware)
            {
                myUse10BitButton.Enabled = false;
            }
        }

        private void OnLoadCapture()
        {
            string formatText = LRZ("lblCaptureFormat");
            int linePos = 0;

            linePos = AddLabel(linePos, formatText);
            linePos = LoadVideoFormatCombo(linePos, LRZ("lblVideo"));
            // Capture mode gets two labeled combos, video and then audio, each 64 pixels of label
            // plus the combo.
            linePos = LoadAudioFormatCombo(linePos, LRZ("lblAudio"));

            //
            // Capture latency slider (-30 to 30)
            //
            string latencyText = "Capture Latency (frames):";
            int labelWidth = MeasureString(latencyText, myLatencyLabel).Width + 4;
            myLatencyLabel.Text = latencyText;
            myLatencyBar.Minimum = -30;
            myLatencyBar.Maximum = 30;
            myLatencyBar.LargeChange = 5;
            myLatencyBar.SmallChange = 1;
            myLatencyBar.TickFrequency = 5;
            // The labelWidth measured above sets where the bar starts, so the label text has to be
            // decided before PlaceSliderControls runs.
            myLatencyBar.Scroll += HandleCaptureLatencyChanged;
            linePos = PlaceSliderControls(linePos, labelWidth, myLatencyLabel,
                myLatencyBar, myLatencyBox);

            //
            // 10-bit capture
            //
            Panel panel = new Panel();
            panel.Parent = this;
            panel.Location = new Point(0, linePos);
            panel.Size = new Size(ClientSize.Width - 4, 200);
            LoadButton(myUse8BitButton, "Use 8-bit encoding", 12, linePos);
            myUse8BitButton.Parent = panel;
            myUse8BitButton.Top = 0;
            LoadButton(myUse10BitButton,
                "Use 10-bit encoding", 12, linePos);
            myUse10BitButton.Parent = panel;
            myUse10BitButton.Top = myUse8BitButton.Height;
            if (!myHas10BitHardware)
            {
                myUse10BitButton.Enabled = false;
            }
        }

        private void OnLoadPrint()
        {
            //
            // Recording engage delay slider (0 to 30)
            //
            string recEngageText = LRZ("lblRecEngageDelay");
            int labelWidth = MeasureString(recEngageText, myLatencyLabel).Width + 4;
            myLatencyLabel.Text = recEngageText;
            // Recorder delay is never negative, so the range Initialize set is narrowed; this is
            // also what keeps the uint cast in WriteSettings non-negative.
            myLatencyBar.Minimum = 0;
            myLatencyBar.Maximum = 30;
            myLatencyBar.LargeChange = 5;
            myLatencyBar.SmallChange = 1;
            myLatencyBar.TickFrequency = 5;
            myLatencyBar.Scroll += HandleRecEngageDelayChanged;
            int linePos = 0;
            // Recorder mode shows only this one slider row, starting at the top of the page.
            linePos = PlaceSliderControls(linePos, labelWidth, myLatencyLabel,
                myLatencyBar, myLatencyBox);
        }

        //
        // Layout functions.
        //

        //
        // Add a big static label at the top of the page.
        //
        private int AddLabel(int top, string labelText)
        {
            // The label spans the client width minus 4 pixels on each side and keeps its default
            // height, because AutoSize is off.
            int padding = 4;
            Size size = ClientSize;
            Label label = new Label();
            label.AutoSize = false;
            label.Text = labelText;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Location = new Point(padding, top + padding);
            label.Size = new Size(size.Width - 2 * padding, label.Height);
            Controls.Add(label);
            // Returning Bottom lets the next row start right under the label, with no extra gap.
            return label.Bottom;
        }

        //
        // Returns new line position.
        //
        private int LoadButton(RadioButton btn, string text, int left, int top)
        {
            btn.FlatStyle = FlatStyle.System;
            btn.Text = text;
            btn.Location = new Point(left, top);
            // The button stretches to 4 pixels short of the right edge, whatever its left offset.
            btn.Size = new Size(ClientSize.Width - left - 4, btn.Height);
            // Any click on a radio button marks the page dirty, even re-clicking the button that
            // is already selected.
            btn.Click += HandlePageDirty;
            Controls.Add(btn);
            // Adds a 4-pixel gap under the button; OnLoadPreview subtracts 10 to pack the buttons
            // more tightly.
            return btn.Bottom + 4;
        }

        /// <summary>
        /// Lays out an optional fixed-width label and a combo on one row. For a 300-pixel-wide
        /// page, the combo is 300-32=268 wide without a label, or 300-64-32=204 with one, and
        /// starts at x=8 or x=76.
        /// </summary>
        private int InitFormatCombo(int top, string labelText, ComboBox combo)
        {
            Size size = ClientSize;
            int labelWidth = 0;
            if (labelText != null)
            {
                // Report "labelText:" inside a label so it won't stretch, and
                // I can position it myself. Also center it in the row.
                labelWidth = 64;
                Label label = new Label();
                label.Text = labelText;
                label.AutoSize = false;
                label.Size = new Size(labelWidth, combo.Height - 4);
                label.Location = new Point(8, top + 4);
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                Controls.Add(label);
            }
            // DropDownList stops free typing, so SelectedItem is always one of the added items or
            // null.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(8 + labelWidth + 4, top + 4);
            combo.Size = new Size(size.Width - labelWidth - 32, combo.Height);
            combo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Changing the selection in code also raises this event, which is why SetObject wraps
            // ReadSettings in a lock.
            combo.SelectedValueChanged += HandlePageDirty;
            Controls.Add(combo);
            return combo.Bottom;
        }

        //
        // Returns new line position.
        //
        private int LoadVideoFormatCombo(int top, string labelText)
        {
            return InitFormatCombo(top, labelText, myVideoFormatCombo);
        }

        private int LoadAudioFormatCombo(int top, string labelText)
        {
            return InitFormatCombo(top, labelText, myAudioFormatCombo);
        }

        /// <summary>
        /// Same layout as InitFormatCombo but with a wider, 140-pixel label starting at x=4. For a
        /// 300-pixel page the combo starts at x=148 and is 300-140-28=132 wide.
        /// </summary>
        private int LoadTimecodeSourceCombo(int top, string labelText, ComboBox combo)
        {
            Size size = ClientSize;
            int labelWidth = 0;
            if (labelText != null)
            {
                // Report "labelText:" inside a label so it won't stretch, and
                // I can position it myself. Also center it in the row.
                labelWidth = 140;
                Label label = new Label();
                label.Text = labelText;
                label.AutoSize = false;
                label.Size = new Size(labelWidth, combo.Height - 4);
                label.Location = new Point(4, top + 4);
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                Controls.Add(label);
            }
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(4 + labelWidth + 4, top + 4);
            combo.Size = new Size(size.Width - labelWidth - 28, combo.Height);
            combo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            combo.SelectedValueChanged += HandlePageDirty;
            Controls.Add(combo);
            return combo.Bottom;
        }

        //
        // Configures and places the various slider controls within the page.
        // These pages are filled by one control per line. Returns the new
        // line position.
        //
        private int PlaceSliderControls(int top, int labelWidth, Label label,
            TrackBar bar, Label box)
        {
            // Worked example: with a client width of 300, labelWidth 100, top 50 and a label
            // height of 23, sliderRight is 300-32-16=252, sliderLeft is 4+100+4=108, and
            // sliderWidth is 252-108-8=136. The row height is raised to 38, so the method returns
            // 50+4+38=92.
            Size clientSize = ClientSize;

            //
            // Label and text anchored top, left.
            //
            label.AutoSize = false;
            label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            label.TextAlign = ContentAlignment.MiddleLeft;

            //
            // Trackbar anchored top and horizontally stretchy.
            //
            bar.AutoSize = false;
            // TickFrequency has no visible effect while ticks are hidden; it still sets the tick
            // spacing if TickStyle changes.
            bar.TickStyle = TickStyle.None;
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            //
            // Current value display anchored top and right, with its text
            // centered.
            //
            box.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            box.TextAlign = ContentAlignment.MiddleCenter;

            //
            // Calculate positions.
            //
            int barHeight = label.Height;
            int boxHeight = box.Height;
            int groupHeight = barHeight;
            // The row is at least 38 pixels tall so that it holds the fixed 38-pixel slider set
            // below, and taller if the value box needs it.
            if (groupHeight < 38)
            {
                groupHeight = 38;
            }
            if (groupHeight < boxHeight)
            {
                groupHeight = boxHeight;
            }
            int labelTop = top + 4;
            // The slider sits 2 pixels lower than the label and the box.
            int sliderTop = top + 4 + 2;
            int boxTop = top + 4;

            //
            // Position everything.
            //
            int padding = 4;
            int sliderRight = clientSize.Width - SliderValueDisplayWidth - 16;
            int sliderLeft = padding + labelWidth + 4;
            int sliderWidth = sliderRight - sliderLeft - 8;
            label.Location = new Point(padding, labelTop);
            label.Size = new Size(labelWidth, barHeight);

            box.Location = new Point(sliderRight, boxTop);
            box.Size = new Size(SliderValueDisplayWidth, boxHeight);

            //
            // This 38 is arbitrary - the height of a slider in a bunch of
            // services and drivers dialogs.
            //
            bar.Location = new Point(sliderLeft, sliderTop);
            bar.Size = new Size(sliderWidth, 38);

            Controls.Add(label);
            Controls.Add(bar);
            Controls.Add(box);

            return top + 4 + groupHeight;
        }

        private Size MeasureString(string s, Control c)
        {
            // CreateGraphics gives a Graphics object for the control, and the using block disposes
            // it once the size is measured.
            using (Graphics g = c.CreateGraphics())
            {
                SizeF sf = g.MeasureString(s, c.Font);
                // SizeF.ToSize truncates, so a width of 97.8 becomes 97.
                return sf.ToSize();
            }
        }

        //
        // Rez strings.
        //
        public static string LRZ(string rezName)
        {
            // If no culture-specific string is found, the ResourceManager falls back to its
            // neutral resources; a key that is absent everywhere yields null.
            string s = RC.GetString(rezName, theCultureInfo);
            if (s == null)
            {
                // A missing resource shows its key instead, so an untranslated entry appears as,
                // for example, "lblVideo" rather than as empty text.
                return rezName;
            }
            return s;
        }

        private static string VideoConfigIDToString(SDIVideoConfigID id)
        {
            return LRZ(id.ToString());
        }

        private static string AudioConfigIDToString(SDIAudioConfigID id)
        {
            return LRZ(id.ToString());
        }

        //
        // This utility class is used with the combo box to display user-friendly
        // text based on an ID. Labels internally store the ID emum and display
        // value separately.
        //
        private class VideoFormatItem
        {
            public readonly SDIVideoConfigID ConfigID;
            public readonly string Display;

            public VideoFormatItem(SDIVideoConfigID id)
            {
                ConfigID = id;
                Display = VideoConfigIDToString(id);
            }

            /// <summary>
            /// ComboBox shows an item's ToString, so each entry displays the localized text while
            /// still keeping its enum ID.
            /// </summary>
            public override string ToString()
            {
                return Display;
            }
        }// class VideoFormatItem

        //
        // This utility class is used with the combo box to display user-friendly
        // text based on an ID. Labels internally store the ID emum and display
        // value separately.
        //
        private class AudioFormatItem
        {
            public readonly SDIAudioConfigID ConfigID;
            public readonly string Display;

            public AudioFormatItem(SDIAudioConfigID id)
            {
                ConfigID = id;
                Display = AudioConfigIDToString(id);
            }

            public override string ToString()
            {
                return Display;
            }
        }// class AudioFormatItem

        // Manage syncing between controls and the settings object.
        private void UpdateVideoFormatSelection()
        {
            int i = 0;
            if (myDeviceMode == DeviceMode.Preview)
            {
                // Each mode reads its own setting name and instance ID; these must match the names
                // and IDs that WriteSettings uses.
                mySettings.GetInt32("PreviewVideoFormatID",
                    1u, out i);
            }
            else if (myDeviceMode == DeviceMode.Capture)
            {
                mySettings.GetInt32("CaptureVideoFormatID",
                    4u, out i);
            }
            else
            {
                return;
            }
            SDIVideoConfigID id = (SDIVideoConfigID)i;
            // Picks the first item whose ID matches the stored value; if no item matches, the
            // current selection is left as it is.
            foreach (VideoFormatItem item in myVideoFormatCombo.Items)
            {
                if (item.ConfigID == id)
                {
                    myVideoFormatCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void UpdateAudioFormatSelection()
        {
            int i = 0;
            // Only capture mode has an audio format combo.
            if (myDeviceMode != DeviceMode.Capture)
            {
                return;
            }
            mySettings.GetInt32("CaptureAudioFormatID",
                4u, out i);
            SDIAudioConfigID id = (SDIAudioConfigID)i;
            foreach (AudioFormatItem item in myAudioFormatCombo.Items)
            {
                if (item.ConfigID == id)
                {
                    myAudioFormatCombo.SelectedItem = item;
                    break;
                }
            }
        }

        //
        // Implement IPropertyPage
        //
        public override void SetObject(object pUnk)
        {
            // Stops notifications from the previous settings object before switching, so a stale
            // object cannot trigger re-reads.
            if (mySettings != null)
            {
                mySettings.EndNotifications(this);
            }
            // An object that is not a Settings becomes null, which leaves the page unbound; Apply
            // will then throw.
            mySettings = pUnk as Settings;
            if (mySettings != null)
            {
                mySettings.BeginNotifications(this);

                // Ignore the page dirty messages made in ReadSettings.
                using (myIgnorePageDirty.Lock())
                {
                    // Besides the combo and button events, ReadSettings calls the slider handlers
                    // directly, and those call OnPageDirty themselves.
                    ReadSettings(mySettings);
                }
            }
        }

        //
        // Apply can throw exceptions if unable to apply changes.
        //
        public override void Apply()
        {
            if (mySettings == null)
            {
                throw new System.ApplicationException(
                    "Apply called when mySettings is null");
            }
            // Values are written before base.Apply runs; an exception from WriteSettings stops
            // base.Apply from being reached.
            WriteSettings(mySettings);
            base.Apply();
        }

        //
        // Implement IMessageRecipient: events requested in SetObject go here.
        //
        public void ReceiveMessage(IMessage msg)
        {
            if (mySettings == null)
            {
                return;
            }
            // If a notification arrives while WriteSettings is writing, re-reading would reset
            // controls to stored values that have not been written yet.
            if (myIgnoreSettingsMsgs.Locked)
            {
                return;
            }
            // Every notification re-reads all of the mode's settings into the controls, whatever
            // the message says.
            ReadSettings(mySettings);
        }

        //
        // Handle the common case of making the property page "dirty".
        //
        private void HandlePageDirty(Object sender, System.EventArgs args)
        {
            OnPageDirty();
        }

        //
        // Event handlers.
        //
        private void HandlePreviewBiasChanged(Object sender, System.EventArgs args)
        {
            // The guard matters because recorder and capture share myLatencyBar; it also covers
            // ReadSettings calling this with null arguments.
            if (myDeviceMode != DeviceMode.Preview)
            {
                return;
            }
            // Shows the slider's value as text; for example, a bias of 7 shows "7" in the box at
            // the right of the row.
            myBiasBox.Text = myBiasBar.Value.ToString();
            OnPageDirty();
        }

        private void HandleRecEngageDelayChanged(Object sender, System.EventArgs args)
        {
            if (myDeviceMode != DeviceMode.Recorder)
            {
                return;
            }
            // Runs both for user scrolls and for the direct call from ReadSettings, so the box
            // always matches the bar.
            myLatencyBox.Text = myLatencyBar.Value.ToString();
            OnPageDirty();
        }

        private void HandleCaptureLatencyChanged(Object sender, System.EventArgs args)
        {
            if (myDeviceMode != DeviceMode.Capture)
            {
                return;
            }
            myLatencyBox.Text = myLatencyBar.Value.ToString();
            OnPageDirty();
        }

        //
        // Utility conversion functions.
        //
        private int ToPercentage(double val)
        {
            // Adding 0.5 before truncating rounds to the nearest percent for non-negative values:
            // 0.256 gives 26.1, which becomes 26.
            return (int)(val * 100 + 0.5);
        }

        private double FromPercentage(int val)
        {
            // Inverse of ToPercentage: 26 gives 0.26.
            return (double)val / 100;
        }

        //
        // Copy settings to controls.
        //
        protected void ReadSettings(ISettingsEx settings)
        {
            // Instance IDs are 1 for preview, 2 for recorder and 4 for capture; WriteSettings and
            // UpdateVideoFormatSelection use the same numbers.
            uint instanceID;
            if (myDeviceMode == DeviceMode.Preview)
            {
                instanceID = 1u;
                UpdateVideoFormatSelection();
                bool isLocked = false;
                settings.GetBool("PreviewFormatLock", instanceID, out isLocked);
                myPreviewFormatLockButton.Checked = isLocked;
                myPreviewFormatUnlockButton.Checked = !isLocked;
                uint uBias = 0;
                settings.GetUInt32("PreviewBias", instanceID, out uBias);
                // TrackBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
                // the stored bias must be in 0..15.
                myBiasBar.Value = (int)uBias;
                // Refreshes the bias value box; this also marks the page dirty, inside the
                // SetObject lock when called from there.
                HandlePreviewBiasChanged(null, null);

                bool use10Bit = false;
                // Without 10-bit hardware the stored flag is not read, and the page shows 8-bit.
                if (myHas10BitHardware)
                {
                    settings.GetBool("Preview10Bit", instanceID, out use10Bit);
                }
                myUse10BitButton.Checked = use10Bit;
                myUse8BitButton.Checked = !use10Bit;
            }
            else if (myDeviceMode == DeviceMode.Recorder)
            {
                instanceID = 2u;
                uint delay = 0;
                settings.GetUInt32("RecEngageDelay", instanceID, out delay);
                // The delay must fall within the bar's current range: 0..30 after OnLoadPrint, or
                // -30..30 if OnLoad has not run yet.
                myLatencyBar.Value = (int)delay;
                HandleRecEngageDelayChanged(null, null);
            }
            else if (myDeviceMode == DeviceMode.Capture)
            {
                instanceID = 4u;
                UpdateVideoFormatSelection();
                UpdateAudioFormatSelection();
                int latency = 0;
                // Capture latency is stored as a signed Int32, because its range runs from -30 to
                // 30.
                settings.GetInt32("CapLatency", instanceID, out latency);
                myLatencyBar.Value = latency;
                HandleCaptureLatencyChanged(null, null);

                bool use10Bit = false;
                if (myHas10BitHardware)
                {
                    settings.GetBool("Capture10Bit", instanceID,
                        out use10Bit);
                }
                myUse10BitButton.Checked = use10Bit;
                myUse8BitButton.Checked = !use10Bit;
            }
        }

        //
        // Copies the control values to the settings object.
        //
        protected void WriteSettings(ISettingsEx settings)
        {
            uint instanceID;
            // The lock covers every Set call, so ReceiveMessage ignores the notifications those
            // calls produce.
            using (myIgnoreSettingsMsgs.Lock())
            {
                if (myDeviceMode == DeviceMode.Preview)
                {
                    instanceID = 1u;
                    VideoFormatItem videoFormat
                        = myVideoFormatCombo.SelectedItem as VideoFormatItem;
                    // With nothing selected, the stored video format is left as it was.
                    if (videoFormat != null)
                    {
                        settings.SetInt32("PreviewVideoFormatID",
                            instanceID, (int)videoFormat.ConfigID);
                    }
                    settings.SetBool("PreviewFormatLock",
                        instanceID, myPreviewFormatLockButton.Checked);
                    // Safe to cast to uint here, since the bias range is 0..15.
                    settings.SetUInt32("PreviewBias",
                        instanceID, (uint)myBiasBar.Value);
                    // Without 10-bit hardware the button is disabled and ReadSettings leaves it
                    // unchecked, so false is written.
                    settings.SetBool("Preview10Bit",
                        instanceID, myUse10BitButton.Checked);
                }
                else if (myDeviceMode == DeviceMode.Recorder)
                {
                    instanceID = 2u;
                    // With the 0..30 range from OnLoadPrint, the value cast to uint is never
                    // negative.
                    settings.SetUInt32("RecEngageDelay",
                        instanceID, (uint)myLatencyBar.Value);
                }
                else if (myDeviceMode == DeviceMode.Capture)
                {
                    instanceID = 4u;
                    VideoFormatItem videoFormat
                        = myVideoFormatCombo.SelectedItem as VideoFormatItem;
                    if (videoFormat != null)
                    {
                        settings.SetInt32("CaptureVideoFormatID",
                            instanceID, (int)videoFormat.ConfigID);
                    }
                    AudioFormatItem audioFormat
                        = myAudioFormatCombo.SelectedItem as AudioFormatItem;
                    // With nothing selected, the stored audio format is left as it was.
                    if (audioFormat != null)
                    {
                        settings.SetInt32("CaptureAudioFormatID",
                            instanceID, (int)audioFormat.ConfigID);
                    }
                    // Written as a signed value to match the -30..30 range and the GetInt32 read
                    // in ReadSettings.
                    settings.SetInt32("CapLatency", instanceID,
                        myLatencyBar.Value);
                    settings.SetBool("Capture10Bit", instanceID,
                        myUse10BitButton.Checked);
                }
            }
        }
    }// class PropertyPage
}// namespace Obnovex.Dordavo
