using System;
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
    /// The window's jobs, run under Xvfb against the charger stand-in. The buttons' handlers end
    /// in a message box that waits for a person, so the tests do the work under them the way the
    /// handlers do it.
    /// </summary>
    public class WindowTests
    {
        private class Window : frmSellaLia
        {
            public ListView List { get { return listView1; } }
            public ProgressBar Progress { get { return progressBar1; } }
            public string Chosen { get { return Controls.Find("txtChoosenDevice", true)[0].Text; } }
            public bool Enabled(string button) { return Controls.Find(button, true)[0].Enabled; }

            public void Call(string handler, params object[] args)
            {
                typeof(frmSellaLia).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, args);
            }

            public string[] Row(int i)
            {
                return List.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text.TrimEnd('\0')).ToArray();
            }
        }

        private static readonly Type program = typeof(frmSellaLia).Assembly.GetType("NorreVan.SellaLia.SellaLia");

        private static object Program(string field)
        {
            return program.GetField(field).GetValue(null);
        }

        private readonly string dir = Chargers.Folder();
        private BootloaderInfo v = Chargers.Info(1001, 2, 2, 1, 0);

        public WindowTests()
        {
            // The settings the program starts with: no firmware file chosen yet.
            program.GetField("mySettings").SetValue(null, new sSettings());
            Chargers.Use(dir);
        }

        [Fact]
        public void Window_ListsTheOnlyChargerAndChoosesIt()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                Assert.Equal(new[] { "1001", "ACSE Charger", "2.1.0" }, form.Row(0));
                Assert.Equal("Serialnummer: 1001", form.Chosen);
                Assert.True(form.Enabled("btnReadMemory"));
                Assert.False(form.Enabled("btnUpdateAusführen"));
            }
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
        public void ChoosingAChargerInTheList_SelectsIt()
        {
            Chargers.Add(dir, "a", v);
            Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));
            using (Window form = new Window())
            {
                Assert.Equal("No device selected!", form.Chosen);
                form.Show();
                form.List.Items[1].Selected = true;
                Assert.Equal("Serialnummer: 1002", form.Chosen);
                Assert.Equal("ATmega32", ((sCPU)Program("CPU")).Name);
                Assert.Equal(1, ((NorreVan.sSettings)Program("mySettings")).FTDIdevice);
            }
        }

        [Fact]
        public void Timer_RebuildsTheListWhenTheCountChanges_AndSkipsAChangeDuringTheScan()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                string broken = Path.Combine(dir, "b.charger");
                File.WriteAllBytes(broken, new byte[10]);
                form.Call("timer1_Tick", form, EventArgs.Empty);
                Assert.Equal(1, form.List.Items.Count);
                Assert.Equal("Serialnummer: 1001", form.Chosen);

                File.Delete(broken);
                Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));
                form.Call("timer1_Tick", form, EventArgs.Empty);
                Assert.Equal(new[] { "1002", "ACSE Charger", "3.0.1" }, form.Row(1));
                Assert.Equal("No device selected!", form.Chosen);
            }
        }

        /// <summary>
        /// Clicks "Search firmware file" and answers the file dialog with path; returns the types
        /// of the other windows that opened after it (a message box).
        /// </summary>
        private static string[] SearchFirmware(Window form, string path)
        {
            System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
            Timer answer = new Timer { Interval = 300 };
            answer.Tick += delegate
            {
                foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    Control[] all = AllControls(other).ToArray();
                    ComboBox fileName = (ComboBox)all.LastOrDefault(c => c.GetType() == typeof(ComboBox));
                    Button open = all.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Open");
                    if (fileName != null && open != null)
                    {
                        fileName.Text = path;
                        open.PerformClick();
                    }
                    else
                    {
                        seen.Add(other.GetType().Name);
                        other.Close();
                    }
                }
            };
            answer.Start();
            ((Button)form.Controls.Find("btnOpen", true)[0]).PerformClick();
            answer.Stop();
            return seen.ToArray();
        }

        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control grandchild in AllControls(child))
                    yield return grandchild;
            }
        }

        [Fact]
        public void SearchFirmwareFile_TakesABcfOnly()
        {
            Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                form.Show();
                System.IO.File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
                string[] seen = SearchFirmware(form, Path.Combine(dir, "notes.txt"));
                Assert.Contains("MessageBoxForm", seen);
                Assert.False(form.Enabled("btnUpdateAusführen"));

                System.IO.File.WriteAllText(Path.Combine(dir, "fw.bcf"), "x");
                Assert.Empty(SearchFirmware(form, Path.Combine(dir, "fw.bcf")));
                Assert.True(form.Enabled("btnUpdateAusführen"));
            }
        }

        [Fact]
        public void StartUpdate_ProgramsTheBcfsFirmware()
        {
            string charger = Chargers.Add(dir, "a", v);
            byte[] firmware = Chargers.Bytes(300, 5);
            sSettings settings = new sSettings { FileName = Chargers.Bcf(dir, firmware, 300, 0, 0), FileType = "bcf" };
            sCPU cpu;
            GetVersions.Get_CPU(v.MicroSignature, out cpu);
            using (Window form = new Window())
            {
                FTDICommunication comm = new FTDICommunication(0);
                ReadWriteFlash.Write(ref comm, ref settings, ref v, ref cpu, form, 0);
                comm.Dispose();
                form.Call("ActualiseListView", 0, ((sCentralDirectory)Program("CentralDirectory")).FirmwareVersion);

                Assert.Equal("3.2.1", form.Row(0)[2]);
                Assert.Equal(3, form.Progress.Maximum);
                Assert.False(form.Progress.Visible);
            }
            byte[] flash = Chargers.Read(charger, Chargers.FlashOffset, 384);
            Assert.Equal(firmware, flash.Take(300));
            Assert.All(flash.Skip(300), b => Assert.Equal(0xFF, b));
            Assert.All(Chargers.Read(charger, Chargers.FlashOffset + 0x6E80, 128), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void ReadMemory_SavesTheEepromUnderTheSerialNumber()
        {
            string charger = Chargers.Add(dir, "a", v);
            using (Window form = new Window())
            {
                // As btnReadMemory_Click names the file in the chosen folder.
                BootloaderInfo chosen = ((BootloaderInfo[])Program("V"))[0];
                MethodInfo name = program.GetMethod("GetFileName", BindingFlags.NonPublic | BindingFlags.Static);
                sSettings settings = new sSettings { FileName = dir + @"\SerialNr_" + chosen.SerialNumber + "_" + name.Invoke(null, new object[] { 'E', 0 }) };
                FTDICommunication comm = new FTDICommunication(0);
                ReadWriteEeprom.Read(ref comm, ref settings, ref chosen);
                comm.Dispose();
            }
            string file = Path.Combine(dir, "SerialNr_1001_SellaLiaVersion_2_1_0_E.bin");
            Assert.Equal(Chargers.Read(charger, Chargers.EepromOffset + 0x10, 0x50), File.ReadAllBytes(file));
        }

        [Fact]
        public void Close_ClosesTheWindow()
        {
            Window form = new Window();
            form.Show();
            ((Button)form.Controls.Find("btnClose", true)[0]).PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void Forms_FindTheirIconAndImages()
        {
            using (Window form = new Window())
            {
                Assert.Equal(16, form.Icon.Width);
            }
            using (frmSplash splash = new frmSplash())
            {
                Assert.Equal(646, splash.BackgroundImage.Width);
            }
            using (frmSplash_Midator splash = new frmSplash_Midator())
            {
                Assert.Equal(718, splash.BackgroundImage.Width);
            }
        }
    }
}
