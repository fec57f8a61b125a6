/*
 * Parses a mode word, an optional "10bit" word and NAME=VALUE pairs into a Settings object. Each
 * pair is stored under the mode's number. It then builds a PropertyPage in two stages. First it
 * plays the driver: Initialize, plus every video and audio config ID except the sentinel members.
 * Then it plays the host: SetObject, and a Form with OK and Cancel buttons. After the window
 * closes it prints every stored value. It returns 1 on any bad argument and 0 otherwise.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Obnovex.Dordavo;
using Sony.MediaSoftware;
using Sony.MediaSoftware.ExternalVideoDevice;

namespace Obnovex.Dordavo.Host
{
    //
    // Stands in for the device driver and the host video editor: sets the
    // page up as the driver does, hands it the device's settings, shows it,
    // and prints the settings once the window has closed.
    //
    public static class Program
    {
        private const string Usage
            = "usage: DordavoHost.exe preview|capture|recorder [10bit] [NAME=VALUE ...]";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for its UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            DeviceMode mode;
            // With no arguments the empty string falls to the default case, which prints the usage
            // line and returns 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "preview":
                    mode = DeviceMode.Preview;
                    break;
                case "capture":
                    mode = DeviceMode.Capture;
                    break;
                case "recorder":
                    mode = DeviceMode.Recorder;
                    break;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }

            //
            // The device settings the host already holds.
            //
            Settings settings = new Settings();
            bool has10Bit = false;
            // Starts at 1 because args[0] is the mode word.
            for (int i = 1; i < args.Length; i++)
            {
                // A count of 2 keeps any later '=' in the value: "A=B=C" gives "A" and "B=C",
                // which fails both parses and ends with the usage line.
                string[] pair = args[i].Split(new char[] { '=' }, 2);
                bool flag;
                int number;
                // The order of the checks decides the stored type. "PreviewBias=7" is not a bool,
                // so it becomes SetInt32("PreviewBias", 1, 7) in preview mode. A bare word other
                // than "10bit" splits into one part and ends with the usage line.
                if (args[i] == "10bit")
                {
                    has10Bit = true;
                }
                else if (pair.Length == 2 && bool.TryParse(pair[1], out flag))
                {
                    // The instance ID is the mode's enum value (1, 2 or 4), so one name given
                    // under two modes is kept as two values.
                    settings.SetBool(pair[0], (uint)mode, flag);
                }
                else if (pair.Length == 2 && int.TryParse(pair[1], out number))
                {
                    settings.SetInt32(pair[0], (uint)mode, number);
                }
                else
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
            }

            //
            // The driver's part.
            //
            PropertyPage page = new PropertyPage();
            IDordavoPropertyPage driverView = page;
            // The 10-bit flag goes to the page as 1 or 0, with the LCID of the current UI culture.
            driverView.Initialize(CultureInfo.CurrentUICulture.LCID, mode, has10Bit ? 1 : 0);
            foreach (SDIVideoConfigID id in Enum.GetValues(typeof(SDIVideoConfigID)))
            {
                // Adds each video config ID in the order Enum.GetValues returns them, leaving out
                // only First, Hidden and Last.
                if (id != SDIVideoConfigID.First && id != SDIVideoConfigID.Hidden
                    && id != SDIVideoConfigID.Last)
                {
                    driverView.AddVideoConfigID(id);
                }
            }
            foreach (SDIAudioConfigID id in Enum.GetValues(typeof(SDIAudioConfigID)))
            {
                if (id != SDIAudioConfigID.Last)
                {
                    driverView.AddAudioConfigID(id);
                }
            }

            //
            // The host's part.
            //
            page.SetObject(settings);
            Form form = new Form();
            // args[0] is known here to be one of the three mode words.
            form.Text = "Dordavo " + args[0];
            form.ClientSize = new Size(420, 300);
            Button ok = new Button();
            ok.Text = "OK";
            ok.Location = new Point(250, 265);
            // OK applies only when the page reports a change, so an untouched page writes nothing;
            // it closes the form either way, as Cancel does without applying.
            ok.Click += delegate
            {
                if (page.IsPageDirty)
                {
                    page.Apply();
                }
                form.Close();
            };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(335, 265);
            cancel.Click += delegate { form.Close(); };
            // The page fills the top 255 pixels of the 300-pixel client area, leaving room for the
            // buttons at y = 265.
            page.Size = new Size(420, 255);
            form.Controls.Add(page);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            // Blocks until the form closes.
            Application.Run(form);

            // Prints whatever the settings hold, including values given on the command line,
            // whether or not Apply ran.
            Console.Write(settings);
            return 0;
        }
    }
}
