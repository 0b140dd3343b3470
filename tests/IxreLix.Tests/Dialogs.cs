using System;
using System.Linq;
using System.Windows.Forms;

namespace IxreLix.Tests
{
    /// <summary>
    /// Answers the next modal form of type T that the code under test opens, as a user would.
    /// </summary>
    static class Dialogs
    {
        public static IDisposable Answer<T>(Action<T> answer) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
            return timer;
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
