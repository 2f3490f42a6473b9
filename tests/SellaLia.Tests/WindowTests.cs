/*
 * Drives the frmSellaLia window through a subclass that exposes its inner controls, and uses
 * reflection to reach the program's static fields mySettings and CPU and the window's private
 * timer1_Tick handler. Each test builds charger files in its own folder. It then creates the
 * window, which is expected to scan those chargers as it is built, and checks the rows, the
 * chosen-device text and which buttons are enabled. Answering runs an action while a timer answers
 * every form opened meanwhile, so that modal dialogs and message boxes return and their texts can
 * be asserted. mySettings is static, so the constructor resets it before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NorreVan;
using NorreVan.SellaLia;
using Xunit;

namespace SellaLia.Tests
{
    /// <summary>
    /// The window's jobs, run under Xvfb against the charger stand-in. The dialogs and message
    /// boxes that the window opens are answered as a person would answer them.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Controls.Find is called with true, so it also searches nested containers, and the
        /// helpers take the first match. A name that matches no control throws
        /// IndexOutOfRangeException.
        /// </summary>
        private class Window : frmSellaLia
        {
            public ListView List { get { return listView1; } }
            public ProgressBar Progress { get { return progressBar1; } }
            public string Chosen { get { return Controls.Find("txtChoosenDevice", true)[0].Text; } }
            public bool IsEnabled(string button) { return Controls.Find(button, true)[0].Enabled; }

            public string[] Row(int i)
            {
                // Returns the texts of every column of row i. Trailing NUL characters are trimmed
                // so that cells compare equal to plain strings such as "2.1.0".
                return List.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.TrimEnd('\0')).ToArray();
            }

            /// <summary>
            /// PerformClick only raises Click when the button can be selected, which means it is
            /// visible and enabled, so the tests show the window before pressing buttons.
            /// </summary>
            public void PressButton(string button)
            {
                ((Button)Controls.Find(button, true)[0]).PerformClick();
            }

            public void Tick()
            {
                // Runs the rescan synchronously at a point the test chooses, instead of waiting
                // for the window's own timer. If the handler is renamed, GetMethod returns null
                // and this line throws.
                typeof(frmSellaLia).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { this, EventArgs.Empty });
            }
        }

        /// <summary>
        /// The program class is looked up by its full name in the window's assembly. All its fields
        /// used here are static, which is why Program passes null as the instance.
        /// </summary>
        private static readonly Type program = typeof(frmSellaLia).Assembly.GetType("NorreVan.SellaLia.SellaLia");

        private static object Program(string field)
        {
            return program.GetField(field).GetValue(null);
        }

        /// <summary>
        /// Depth-first walk that yields a parent before its children, so that dialog controls
        /// nested inside panels are found.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control grandchild in AllControls(child))
                    yield return grandchild;
            }
        }

        /// <summary>
        /// Runs action while answering each window it opens: a file dialog gets fileName and
        /// "Open", a folder dialog "OK", a message box is closed. Returns the message boxes' texts.
        /// </summary>
        private static List<string> Answering(Action action, string fileName = null)
        {
            List<string> messageBoxes = new List<string>();
            // Forms already open before the action, including the test window, are remembered so
            // that only forms opened by the action are answered.
            List<Form> known = Application.OpenForms.Cast<Form>().ToList();
            // A WinForms timer ticks on the UI thread's message loop, and a modal dialog or
            // message box keeps pumping that loop. This handler therefore runs while the action is
            // blocked inside the dialog.
            Timer answer = new Timer { Interval = 300 };
            answer.Tick += delegate
            {
                // The list is copied with ToArray because closing or confirming a dialog changes
                // Application.OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !known.Contains(f)).ToArray())
                {
                    Control[] all = AllControls(dialog).ToArray();
                    // The last control whose type is exactly ComboBox is taken as the file-name
                    // box of a file dialog.
                    ComboBox name = (ComboBox)all.LastOrDefault(c => c.GetType() == typeof(ComboBox));
                    Button button = all.OfType<Button>().FirstOrDefault(b => b.Text == "Open" || b.Text == "OK");
                    // Message boxes are checked first, so their text is recorded and the form is
                    // closed rather than having its button pressed.
                    if (dialog.GetType().Name == "MessageBoxForm")
                    {
                        messageBoxes.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                        dialog.Close();
                    }
                    else if (button != null)
                    {
                        if (name != null)
                            name.Text = fileName;
                        // A new form that is neither a message box nor has an Open or OK button is
                        // left alone on this tick and is tried again on the next one.
                        button.PerformClick();
                    }
                }
            };
            answer.Start();
            try
            {
                action();
            }
            finally
            {
                // The timer is stopped even if the action throws, so it cannot answer forms opened
                // later in the same test.
                answer.Stop();
            }
            // The texts are listed in the order the message boxes were closed.
            return messageBoxes;
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string dir = Chargers.Folder();
        /// <summary>
        /// This is the charger most tests add. The window lists it as serial 1001 with version
        /// 2.1.0.
        /// </summary>
        private BootloaderInfo v = Chargers.Info(1001, 2, 2, 1, 0);

        public WindowTests()
        {
            // The settings the program starts with: no firmware file given.
            program.GetField("mySettings").SetValue(null, new sSettings());
            // This must run before any Window is constructed, because construction already scans.
            Chargers.Use(dir);
        }

        [Fact]
        public void Window_ListsTheOnlyChargerAndChoosesIt()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                // With a single charger, that charger is chosen automatically. Read memory is
                // enabled, but update is not, because the settings name no firmware file.
                Assert.Equal(new[] { "1001", "ACSE Charger", "2.1.0" }, form.Row(0));
                Assert.Equal("Serialnummer: 1001", form.Chosen);
                Assert.True(form.IsEnabled("btnReadMemory"));
                Assert.False(form.IsEnabled("btnUpdateAusführen"));
            }
        }

        [Fact]
        public void Window_WarnsAboutAnUnreadableCharger_AndListsTheOthers()
        {
            Chargers.Add(dir, "a", v);
            // The extra argument 2 makes this charger the one expected to raise exactly one
            // warning and to be left out of the list.
            Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1), 2);
            Window form = null;
            // The warning appears during construction, so the constructor itself must run inside
            // Answering. With two chargers present, none is chosen.
            Assert.Single(Answering(() => form = new Window()));
            Assert.Single(form.List.Items.Cast<ListViewItem>());
            Assert.Equal("No device selected!", form.Chosen);
            form.Dispose();
        }

        [Fact]
        public void Window_WithoutChargers_SaysSo()
        {
            using (Window form = new Window())
            {
                Assert.Equal(0, form.List.Items.Count);
                Assert.Equal("No device connected or missing hardware driver!", form.Chosen);
            }
        }

        [Fact]
        public void Window_StartedWithABcf_IsReadyToUpdate()
        {
            Chargers.Add(dir, "a", v);
            // The settings are set before construction, so the window starts as if a bcf file had
            // been given on start.
            program.GetField("mySettings").SetValue(null, new sSettings { FileName = "update.bcf", FileType = "bcf" });
            using (Window form = new Window())
            {
                Assert.True(form.IsEnabled("btnUpdateAusführen"));
            }
        }

        [Fact]
        public void Window_WithOnlyAnUnreadableCharger_WarnsOnceAndOffersNothing()
        {
            program.GetField("mySettings").SetValue(null, new sSettings { FileName = "update.bcf", FileType = "bcf" });
            using (Window form = new Window())
            {
                // The charger is added after construction, so only the first tick finds it.
                Chargers.Add(dir, "a", v, 2);
                Assert.Single(Answering(form.Tick));
                // The second tick sees the same charger count and does not warn again. Both
                // buttons stay disabled even though a bcf file is set.
                Assert.Empty(Answering(form.Tick));
                Assert.False(form.IsEnabled("btnReadMemory"));
                Assert.False(form.IsEnabled("btnUpdateAusführen"));
            }
        }

        [Fact]
        public void ChoosingAChargerInTheList_SelectsIt()
        {
            Chargers.Add(dir, "a", v);
            Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));
            using (Window form = new Window())
            {
                Assert.Equal("No device selected!", form.Chosen);
                form.Show();
                // Selecting row 1 is expected to set the chosen text, the program's CPU name, and
                // mySettings.FTDIdevice to that row's index 1.
                form.List.Items[1].Selected = true;
                Assert.Equal("Serialnummer: 1002", form.Chosen);
                Assert.Equal("ATmega32", ((sCPU)Program("CPU")).Name);
                Assert.Equal(1, ((sSettings)Program("mySettings")).FTDIdevice);
            }
        }

        [Fact]
        public void Timer_RebuildsTheListWhenTheCountChanges_AndSkipsAChangeDuringTheScan()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                string broken = Path.Combine(dir, "b.charger");
                // A file of ten zero bytes appears. After the tick, the list and the selection are
                // expected to be unchanged.
                File.WriteAllBytes(broken, new byte[10]);
                form.Tick();
                Assert.Equal(1, form.List.Items.Count);
                Assert.Equal("Serialnummer: 1001", form.Chosen);

                File.Delete(broken);
                // A readable second charger replaces it, which changes the count, so the list is
                // rebuilt with two rows and no charger is chosen.
                Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));
                form.Tick();
                Assert.Equal(new[] { "1002", "ACSE Charger", "3.0.1" }, form.Row(1));
                Assert.Equal("No device selected!", form.Chosen);
            }
        }

        [Fact]
        public void SearchFirmwareFile_TakesABcfOnly()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                form.Show();
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
                // A text file is refused with a message and the update button stays disabled.
                Assert.Equal(new[] { "The selected file isn't a valid firmware!" }, Answering(() => form.PressButton("btnOpen"), Path.Combine(dir, "notes.txt")));
                Assert.False(form.IsEnabled("btnUpdateAusführen"));

                File.WriteAllText(Path.Combine(dir, "fw.bcf"), "x");
                // A .bcf file is accepted without any message, even though its content is a single
                // letter.
                Assert.Empty(Answering(() => form.PressButton("btnOpen"), Path.Combine(dir, "fw.bcf")));
                Assert.True(form.IsEnabled("btnUpdateAusführen"));
            }
        }

        [Fact]
        public void StartUpdate_ProgramsTheBcfGivenAtStart()
        {
            string charger = Chargers.Add(dir, "a", v);
            byte[] firmware = Chargers.Bytes(300, 5);
            string bcf = Chargers.Bcf(dir, firmware, 300, 0, 0);
            program.GetField("mySettings").SetValue(null, new sSettings { FileName = bcf, FileType = "bcf" });
            using (Window form = new Window())
            {
                form.Show();
                Assert.Equal(new[] { "Update successfully completed!" }, Answering(() => form.PressButton("btnUpdateAusführen")));

                // After a successful update, the row shows the new version, the progress bar has a
                // Maximum of 3, and the bar is hidden again.
                Assert.Equal("3.2.1", form.Row(0)[2]);
                Assert.Equal(3, form.Progress.Maximum);
                Assert.False(form.Progress.Visible);

                // Read memory replaces the file given at start with its dump, so choosing the
                // charger again doesn't offer to program that.
                Answering(() => form.PressButton("btnReadMemory"));
                // The dump written by read memory is deleted so the test leaves no file behind.
                File.Delete(((sSettings)Program("mySettings")).FileName);
                form.List.Items[0].Selected = true;
                Assert.False(form.IsEnabled("btnUpdateAusführen"));
                // Nor does a rescan that finds it alone again.
                string other = Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));
                form.Tick();
                File.Delete(other);
                form.Tick();
                Assert.False(form.IsEnabled("btnUpdateAusführen"));
            }
            // The first 300 bytes of flash hold the firmware and the rest of the 384 bytes read as
            // erased (0xFF). A second 128-byte region must also be erased.
            byte[] flash = Chargers.Read(charger, Chargers.FlashOffset, 384);
            Assert.Equal(firmware, flash.Take(300));
            Assert.All(flash.Skip(300), b => Assert.Equal(0xFF, b));
            Assert.All(Chargers.Read(charger, Chargers.FlashOffset + 0x6E80, 128), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void StartUpdate_WithABadBcf_FailsAndRescans_AndLeavesTheFlash()
        {
            string charger = Chargers.Add(dir, "a", v);
            string bcf = Chargers.Bcf(dir, Chargers.Bytes(300, 5), 300, 0, 0);
            byte[] file = File.ReadAllBytes(bcf);
            // Flipping the lowest bit of byte 70 corrupts the bcf file, so the update must fail.
            file[70] ^= 1;
            File.WriteAllBytes(bcf, file);
            using (Window form = new Window())
            {
                form.Show();
                Answering(() => form.PressButton("btnOpen"), bcf);
                ListViewItem before = form.List.Items[0];
                List<string> messages = Answering(() => form.PressButton("btnUpdateAusführen"));

                Assert.Contains("Failure during the update writting process!", Assert.Single(messages));
                // A new row object shows that the list was rebuilt after the failure, still
                // showing the old version.
                Assert.NotSame(before, form.List.Items[0]);
                Assert.Equal("2.1.0", form.Row(0)[2]);
            }
            // The flash is expected to keep its earlier pattern, where byte i holds i modulo 256,
            // over all 384 bytes.
            Assert.Equal(Enumerable.Range(0, 384).Select(i => (byte)i), Chargers.Read(charger, Chargers.FlashOffset, 384));
        }

        [Fact]
        public void Rows_KeepTheirCharger_WhenAnUnreadableOneComesBefore()
        {
            Chargers.Add(dir, "a", v);
            // The middle charger, given 0xFF, is not listed. Row 1 must therefore still map to
            // charger c and not to b.
            Chargers.Add(dir, "b", Chargers.Info(1003, 2, 2, 1, 0), 0xFF);
            string charger = Chargers.Add(dir, "c", Chargers.Info(1002, 3, 3, 0, 1));
            byte[] firmware = Chargers.Bytes(300, 5);
            string bcf = Chargers.Bcf(dir, firmware, 300, 0, 0);
            Window form = null;
            // Only the warning for the unlisted charger is answered here, and its text is not
            // checked.
            Answering(() => form = new Window());
            using (form)
            {
                form.Show();
                form.List.Items[1].Selected = true;
                Assert.Equal("Serialnummer: 1002", form.Chosen);
                Answering(() => form.PressButton("btnOpen"), bcf);
                Assert.Equal(new[] { "Update successfully completed!" }, Answering(() => form.PressButton("btnUpdateAusführen")));
                Assert.Equal(new[] { "1002", "ACSE Charger", "3.2.1" }, form.Row(1));
            }
            Assert.Equal(firmware, Chargers.Read(charger, Chargers.FlashOffset, 300));
        }

        [Fact]
        public void ReadMemory_SavesTheEepromUnderTheSerialNumber()
        {
            string charger = Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                form.Show();
                Assert.Equal(new[] { "Read memory successfully completed!" }, Answering(() => form.PressButton("btnReadMemory")));
            }
            string file = ((sSettings)Program("mySettings")).FileName;
            // The file name carries the serial number and version. The file holds the 0x50 EEPROM
            // bytes that start at offset 0x10, meaning bytes 0x10 through 0x5F.
            Assert.EndsWith("SerialNr_1001_SellaLiaVersion_2_1_0_E.bin", file);
            Assert.Equal(Chargers.Read(charger, Chargers.EepromOffset + 0x10, 0x50), File.ReadAllBytes(file));
            File.Delete(file);
        }

        [Fact]
        public void Close_ClosesTheWindow()
        {
            Window form = new Window();
            form.Show();
            // Closing a form shown with Show disposes it, which IsDisposed confirms.
            form.PressButton("btnClose");
            Assert.True(form.IsDisposed);
        }
    }
}
