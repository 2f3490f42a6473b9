/*
 * Runs SellaLia.exe in a child process against a folder of .charger files and checks only its
 * printed text. Each test makes its own folders, feeds answers to any prompts through standard
 * input and passes the command line the way Run joins it.
 */
using System.IO;
using Xunit;

namespace SellaLia.Tests
{
    /// <summary>SellaLia.exe's console commands, run as a user runs them.</summary>
    public class ConsoleTests
    {
        [Fact]
        public void Info_PrintsTheChargersDetails()
        {
            string dir = Chargers.Folder();
            Chargers.Add(dir, "a", Chargers.Info(1001, 2, 2, 1, 0));

            // With a single charger, no selection prompt needs an answer.
            string output = Chargers.Run(dir, "", "-i");

            Assert.Contains("Firmware-Update VAS 5903 / VAS 5905", output);
            Assert.Contains("Device Name: ACSE Charger", output);
            Assert.Contains("Serial Number: 1001", output);
            Assert.Contains("Hardware Version: 1.2.c", output);
            Assert.Contains("Firmware Version: 2.1.0", output);
        }

        [Fact]
        public void Info_WithTwoChargers_ListsThemByNameAndAsksWhich()
        {
            string dir = Chargers.Folder();
            Chargers.Add(dir, "a", Chargers.Info(1001, 2, 2, 1, 0));
            Chargers.Add(dir, "b", Chargers.Info(1002, 3, 3, 0, 1));

            // Two answers are queued, 0 and then 2, and the details that follow are those of the
            // second charger, serial 1002.
            string output = Chargers.Run(dir, "0\n2\n", "-i");

            Assert.Contains(" 1. ACSE Charger", output);
            Assert.Contains(" 2. ACSE Charger", output);
            // Names taken from zero-padded byte fields must print as text, showing neither the
            // array type name nor the padding.
            Assert.DoesNotContain("System.Byte[]", output);
            Assert.DoesNotContain("\0", output);
            Assert.Contains("please select a device", output);
            Assert.Contains("Serial Number: 1002", output);
            Assert.Contains("Bootloader Version: 3", output);
        }

        [Fact]
        public void Report_SavesTheDetailsBesideTheProgram()
        {
            string dir = Chargers.Folder();
            Chargers.Add(dir, "a", Chargers.Info(4242, 2, 2, 1, 0));
            // The report is named after the serial and written beside the program, not in the
            // working folder; deleting it first keeps an old report from passing the test.
            string report = Path.Combine(Path.GetDirectoryName(Chargers.Program), "4242.txt");
            File.Delete(report);

            string output = Chargers.Run(dir, "", "-r");

            Assert.Contains("Serial Number: 4242", output);
            Assert.Contains("Serial Number: 4242", File.ReadAllText(report));
            File.Delete(report);
        }

        [Fact]
        public void Help_ListsOnlyWhatThePrivilegesGrant()
        {
            // With no dongle there are no privileges, so the flash and EEPROM commands are left
            // out of the help, and -? prints the same text.
            string output = Chargers.Run(Chargers.Folder(), "", "-help");

            Assert.Contains("-i...display information about the selected device", output);
            Assert.DoesNotContain("-wf", output);
            Assert.DoesNotContain("-re", output);
            Assert.Equal(output, Chargers.Run(Chargers.Folder(), "", "-?"));
        }

        [Fact]
        public void FlashAndEepromCommands_AreRefusedWithoutTheDongle()
        {
            string dir = Chargers.Folder();
            Chargers.Add(dir, "a", Chargers.Info(1001, 2, 2, 1, 0));
            File.WriteAllText(Path.Combine(dir, "fw.hex"), ":00000001FF\n");

            // Run splits each string at its space, so "-wf fw.hex" arrives as a command followed
            // by a file.
            foreach (string command in new[] { "-wf fw.hex", "-rf", "-we fw.hex", "-re" })
            {
                string output = Chargers.Run(dir, "", command);
                Assert.Contains("Security protection check failed.", output);
                // Each command is refused before any device details are printed.
                Assert.DoesNotContain("Device Name", output);
            }
        }

        [Fact]
        public void OneFileArgument_MustBeAnExistingBcf()
        {
            string dir = Chargers.Folder();
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");

            // A lone argument that isn't an option is taken as a .bcf path; a wrong extension and
            // a missing file get different messages.
            Assert.Contains("The entered file isn't a *.bcf - file.", Chargers.Run(dir, "", "notes.txt"));
            Assert.Contains("The file doesn't exist or a wrong directory was selected!", Chargers.Run(dir, "", "missing.bcf"));
        }

        [Fact]
        public void WrongInput_AndChargersThatCantBeUsed_AreReported()
        {
            string dir = Chargers.Folder();
            Assert.Contains("Wrong command line arguments!", Chargers.Run(dir, "", "-x"));
            Assert.Contains("No Device found!", Chargers.Run(dir, "", "-i"));

            // A device whose description differs from the one Add writes by default isn't taken as
            // a charger.
            Chargers.Add(dir, "other", Chargers.Info(1001, 2, 2, 1, 0), 0, "Some other FTDI device");
            Assert.Contains("No device connected or missing hardware driver!", Chargers.Run(dir, "", "-i"));

            string silent = Chargers.Folder();
            // Answer 0xFF makes entering the bootloader fail, so even -i stops there.
            Chargers.Add(silent, "a", Chargers.Info(1001, 2, 2, 1, 0), 0xFF);
            Assert.Contains("Enter Bootloader failed.", Chargers.Run(silent, "", "-i"));
        }

        [Fact]
        public void KonfigRead_IsNotWired()
        {
            string dir = Chargers.Folder();
            Chargers.Add(dir, "a", Chargers.Info(1001, 2, 2, 1, 0));

            // -rf_k ends with the nothing-to-do message even with a charger present.
            Assert.Contains("invalid arguments. Nothing to do. => boring", Chargers.Run(dir, "", "-rf_k"));
        }
    }
}
