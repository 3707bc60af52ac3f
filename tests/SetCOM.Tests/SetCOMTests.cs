/*
 * Tests drive the frmSendToCOM form and CReg.UtilRegistry against a registry held in a temp file
 * that the COREDLL_REGISTRY environment variable names. The tests store ComPort under the touch
 * key, open the form, and then check either the port its combo box shows or the value its Set
 * button writes back. Message boxes are answered by a WinForms timer that clicks their buttons by
 * caption, in queue order. All tests share one file, so each one sets the values it reads first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SendToCOM;
using Xunit;

namespace SetCOM.Tests
{
    public class SetCOMTests
    {
        const string Touch = @"HARDWARE\DEVICEMAP\TOUCH";
        // The CoreDLL.DLL stand-in reads this file at its first call and flushes into it.
        static readonly string RegistryFile = Path.Combine(Path.GetTempPath(), "SetCOM.Tests.reg");

        static SetCOMTests()
        {
            // Runs before any test builds an instance, so the file is gone and the variable set
            // before the first CReg call reads it.
            File.Delete(RegistryFile);
            Environment.SetEnvironmentVariable("COREDLL_REGISTRY", RegistryFile);
        }

        [Fact]
        public void StartPreselectsStoredPortElseFour()
        {
            // Expected preselection: a stored COM2: shows "2", while COM5:, COM10: and a missing
            // key all show "4".
            CReg.UtilRegistry.SetValue(Touch, "ComPort", "COM2:");
            Assert.Equal("2", ShownPort());
            CReg.UtilRegistry.SetValue(Touch, "ComPort", "COM5:");
            Assert.Equal("4", ShownPort());
            CReg.UtilRegistry.SetValue(Touch, "ComPort", "COM10:");
            Assert.Equal("4", ShownPort());

            CReg.UtilRegistry.DeleteKey(Touch);
            Assert.Equal("4", ShownPort());
        }

        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        public void SetWritesPortAndFlushesOnlyOnYes(string answer, bool flushed)
        {
            CReg.UtilRegistry.SetValue(Touch, "ComPort", "COM1:");
            // Flushes COM1: first, so the file holds COM3: only if the Yes answer flushed it.
            CReg.UtilRegistry.RegSave();

            using (var form = new frmSendToCOM())
            using (var timer = new Timer { Interval = 100 })
            {
                form.Show();
                ((ComboBox)form.Controls.Find("cmbPort", true)[0]).SelectedItem = "3";
                // Two boxes are expected: one answered OK, then the Yes/No question; PerformClick
                // blocks in each modal box while the timer ticks.
                var answers = new Queue<string>(new[] { "OK", answer });
                timer.Tick += (sender, e) => Answer(answers);
                timer.Start();
                ((Button)form.Controls.Find("btSetCOM", true)[0]).PerformClick();
                // An empty queue proves both boxes appeared and were answered.
                Assert.Empty(answers);
            }

            string port = "";
            Assert.True(CReg.UtilRegistry.GetValue(Touch, "ComPort", ref port));
            Assert.Equal("COM3:", port);
            Assert.Equal(flushed, File.ReadAllText(RegistryFile).Contains("COM3:"));
        }

        [Fact]
        public void SetLeavesPortWhenTextIsNoNumber()
        {
            CReg.UtilRegistry.SetValue(Touch, "ComPort", "COM1:");

            using (var form = new frmSendToCOM())
            {
                form.Show();
                // With "x", the test sets up no timer because no box is expected, and the stored
                // port must stay COM1:.
                form.Controls.Find("cmbPort", true)[0].Text = "x";
                ((Button)form.Controls.Find("btSetCOM", true)[0]).PerformClick();
            }

            string port = "";
            Assert.True(CReg.UtilRegistry.GetValue(Touch, "ComPort", ref port));
            Assert.Equal("COM1:", port);
        }

        [Fact]
        public void UtilRegistryRoundTripsAndReportsWhatIsMissing()
        {
            const string key = @"SOFTWARE\SetCOM.Tests";
            int count = 0;
            bool flag = false;
            string text = "kept";

            Assert.True(CReg.UtilRegistry.SetValue(key, "Count", 5));
            Assert.True(CReg.UtilRegistry.GetValue(key, "Count", ref count));
            Assert.Equal(5, count);
            Assert.True(CReg.UtilRegistry.SetValue(key, "Flag", true));
            Assert.True(CReg.UtilRegistry.GetValue(key, "Flag", ref flag));
            Assert.True(flag);

            // A failed read leaves the ref argument unchanged.
            Assert.False(CReg.UtilRegistry.GetValue(key, "Missing", ref text));
            Assert.Equal("kept", text);

            Assert.True(CReg.UtilRegistry.DeleteKey(key));
            // The key is already gone, so a second delete reports false.
            Assert.False(CReg.UtilRegistry.DeleteKey(key));
        }

        static string ShownPort()
        {
            using (var form = new frmSendToCOM())
            {
                form.Show();
                return form.Controls.Find("cmbPort", true)[0].Text;
            }
        }

        // Clicks, in the open message box, the button that gives the next answer.
        static void Answer(Queue<string> answers)
        {
            // ToList copies OpenForms first, because a clicked box closing would change the
            // collection during the loop.
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList().Where(f => !(f is frmSendToCOM)))
            {
                // The count check keeps Peek from throwing once every answer is used.
                Button button = box.Controls.OfType<Button>().FirstOrDefault(b => answers.Count > 0 && b.Text == answers.Peek());
                if (button != null)
                {
                    answers.Dequeue();
                    button.PerformClick();
                }
            }
        }
    }
}
