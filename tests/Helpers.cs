using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Settings.Default and the dialogs are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeltaVo.Tests
{
    static class Helpers
    {
        /// <summary>
        /// stubs/keys, made by stubs/certs: gateway.crt, gateway.p12 (password beltavo).
        /// </summary>
        public static readonly string Keys = Path.Combine(Root(), "stubs", "keys");

        private static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "beltavo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteJpk(string folder, string name, string attributes = "kodSystemowy=\"JPK_VAT (3)\" wersjaSchemy=\"1-1\"")
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<JPK xmlns=\"http://jpk.mf.gov.pl/wzor/2017/11/13/1113/\">" +
                "<Naglowek><KodFormularza " + attributes + ">JPK_VAT</KodFormularza></Naglowek><Opis>" + name + "</Opis></JPK>");
            return path;
        }

        /// <summary>
        /// Runs the action and answers each window it shows, as a user would: the default button
        /// (or Cancel, when accept is false), else closing it. Returns the windows' titles.
        /// </summary>
        public static List<string> AnswerWindows(Action action, bool accept = true)
        {
            var titles = new List<string>();
            var seen = new HashSet<Form>();
            EventHandler idle = (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                {
                    titles.Add(form.Text);
                    IButtonControl button = accept ? form.AcceptButton : form.CancelButton;
                    if (button != null)
                        button.PerformClick();
                    else
                        form.Close();
                }
            };
            Application.Idle += idle;
            try
            {
                action();
            }
            finally
            {
                Application.Idle -= idle;
            }
            return titles;
        }
    }
}
