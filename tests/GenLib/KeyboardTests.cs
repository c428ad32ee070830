/*
 * Drives the on-screen keyboard dialog from a background task while the test thread sits inside
 * piKeyboard.Show. Press waits for a visible fWCEKeyboard, clicks its buttons by caption on the
 * form's own thread, and returns the window title. Press is started before Show because the test
 * thread only gets its result back from Show after OK or Cancel is clicked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GenLib.Forms;
using GenLib.PIForms;
using Xunit;

namespace Tests.GenLib
{
    public class KeyboardTests
    {
        /// <summary>
        /// Clicks the keyboard's buttons, by their text, once the dialog is up; gives its title.
        /// </summary>
        static Task<string> Press(params string[] keys)
        {
            return Task.Run(() =>
            {
                fWCEKeyboard form = null;
                // Wait.For polls until a visible keyboard form is open, and the assignment inside
                // the lambda captures that form for later use.
                Assert.True(Wait.For(() => (form = Application.OpenForms.OfType<fWCEKeyboard>().FirstOrDefault(f => f.Visible)) != null));
                // Invoke runs the clicks on the thread that owns the form, which Windows Forms
                // controls require.
                form.Invoke((Action)(() =>
                {
                    // Buttons are looked for one level down, among the children of the form's own
                    // controls. Single throws if a caption is missing or repeated.
                    var buttons = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().ToList();
                    foreach (var key in keys) buttons.Single(b => b.Text == key).PerformClick();
                }));
                return form.Text;
            });
        }

        [Fact]
        public void KeyboardEditsTheTextAndOkKeepsIt()
        {
            string text = "AB";
            // Starting from "AB": Back gives "A", C gives "AC", Space gives "AC " and 7 gives "AC
            // 7".
            var presses = Press("Back", "C", "Space", "7", "OK");
            Assert.True(piKeyboard.Show("Bin number", ref text, 10));
            Assert.Equal("Bin number", presses.Result);
            Assert.Equal("AC 7", text);
        }

        [Fact]
        public void KeyboardCancelLeavesTheTextBoxUnchanged()
        {
            var box = new TextBox { Text = "X1" };
            var presses = Press("Z", "Cancel");
            Assert.False(piKeyboard.Show(box));
            // Waiting on the task makes any assertion failure inside Press surface in this test.
            presses.Wait();
            Assert.Equal("X1", box.Text);

            presses = Press("Z", "OK");
            Assert.True(piKeyboard.Show(box));
            presses.Wait();
            Assert.Equal("X1Z", box.Text);
        }
    }
}
