// Test driver for VelriFen's windows: `WindowDriver.exe [step ...] -- <VelriFen arguments>` runs
// VelriFen's own Main on this thread and, from a timer on the same thread, takes the steps in
// order: "Text" clicks (PerformClick) a visible, enabled button with that text as soon as one is on
// an open form, "wait:Text" only waits for a visible control with that text, "close" closes the
// form, and "call:Handler:N" calls the form's own background-worker completion handler with the
// result N (for installer exit codes above 255, which Linux cuts to 8 bits). Exits with Main's result, or 98 when a step never came within two
// minutes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        int split = Array.IndexOf(args, "--");
        Queue<string> clicks = new Queue<string>(args.Take(split));
        DateTime limit = DateTime.Now.AddMinutes(2);
        Timer timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            if (clicks.Count == 0) { timer.Stop(); return; }
            if (DateTime.Now > limit) Environment.Exit(98);
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                string[] step = clicks.Peek().Split(':');
                if (step[0] == "call")
                {
                    clicks.Dequeue();
                    form.GetType().GetMethod(step[1], BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(form, new object[] { null, new System.ComponentModel.RunWorkerCompletedEventArgs(int.Parse(step[2]), null, false) });
                    return;
                }
                if (step[0] == "close")
                {
                    clicks.Dequeue();
                    form.Close();
                    return;
                }
                Control control = Find(form, step[step.Length - 1], step[0] == "wait");
                if (control != null)
                {
                    clicks.Dequeue();
                    if (step[0] != "wait") ((Button)control).PerformClick();
                    return;
                }
            }
        };
        timer.Start();
        MethodInfo main = Assembly.Load("VelriFen").GetType("VelriFen.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { args.Skip(split + 1).ToArray() });
    }

    private static Control Find(Control parent, string text, bool anyControl)
    {
        foreach (Control control in parent.Controls)
        {
            if ((anyControl || control is Button) && control.Text == text && control.Visible && control.Enabled) return control;
            Control inner = Find(control, text, anyControl);
            if (inner != null) return inner;
        }
        return null;
    }
}
