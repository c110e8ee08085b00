/*
 * Appends one line per call to a daily log file in an axel folder under the roaming application
 * data folder, creating the folder when it is missing.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace BeltaVo
{
    class Log
    {
        public string FolderPath { get; set; }
        public string FileName { get; set; }
        public Log()
        {
            FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "axel"); /* Ścieżka do folderu z przeznaczonymi logami */
            FileName = "JPK"; /* Nazwa pliku do logowania */
        }

        public void UtworzLog(string JPKFile, string referenceNumber = null)
        {
            try
            {
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath); /* Utworzenie ścieżki do logów */
                }

                DateTime czas = DateTime.Now; /* Pobranie czasu systemowego */
                // One log file per day.
                string sciezka = Path.Combine(FolderPath, FileName + "_" + czas.ToString("dd.MM.yyyy") + ".log"); /* Ścieżka do konkretnego pliku */

                // Without a reference number the line records a failed send with fixed text;
                // otherwise the reference number follows the file name, after a timestamp in
                // current-culture format.
                if (referenceNumber is null)
                {
                    File.AppendAllText(sciezka, czas.ToString() + " " + JPKFile + " Błąd wysyłki" + "\n");
                }
                else
                {
                    File.AppendAllText(sciezka, czas.ToString() + " " + JPKFile + " " + referenceNumber + "\n");
                }
            }
            catch (Exception e)
            {
                // Errors are shown to the user and not rethrown, so a logging failure does not
                // reach the caller.
                MessageBox.Show(e.Message);
            }
        }
    }
}
