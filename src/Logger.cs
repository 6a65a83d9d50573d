/*
 * Appends timestamped lines to daily log files under a Logs subfolder of AppConfig.LogsPath, so
 * AppConfig.Read must have set that path first. Info and Error only add a level tag and the time,
 * then pass the line to Write. Error lines go both to a separate error file and to the common
 * file. Failures while logging are printed to the console and set Program.error instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Text;

namespace ProgramUpdater
{
    public class Logger
    {
        /// <summary>
        /// Информационные логи
        /// </summary>
        /// <param name="LogText">Информация для  вывода</param>
        public static void Info(string LogText)
        {
            // Produces a prefix such as "[INFO] 14:05:09 - ". Only the time goes in the line,
            // because the date is already in the file name.
            string logLevel = "[INFO]" + DateTime.Now.ToString(" HH:mm:ss - ");
            Write(logLevel + LogText, "Info");
        }

        /// <summary>
        /// Логи ошибок
        /// </summary>
        /// <param name="LogText">Текст ошибки для вывода</param>
        public static void Error(string LogText)
        {
            string logLevel = "[Error]" + DateTime.Now.ToString(" HH:mm:ss - ");
            Write(logLevel + LogText, "Error");
        }

        /// <summary>
        /// Запись в файл лога
        /// </summary>
        /// <param name="LogText">Информация для записи</param>
        /// <param name="logType"> типа лога info or error</param>
        private static void Write(string LogText, string logType)
        {

            // The dd-MM-yyyy date in the file name starts a new file each day. The folder is
            // created below if it does not exist yet.
            string LogsPathInfo = AppConfig.LogsPath + @"\Logs\Updater-Log_" + DateTime.Today.ToString("dd-MM-yyyy") + ".log";

            try
            {
                if (!Directory.Exists(AppConfig.LogsPath + @"\Logs"))
                {
                    Directory.CreateDirectory(AppConfig.LogsPath + @"\Logs");
                }

                // Error lines are written to the error file first and then also reach the common
                // file below, so the common file holds every line of both levels.
                if (logType == "Error")
                {
                    string LogsPathError = AppConfig.LogsPath + @"\Logs\Updater-Erorr-Log_" + DateTime.Today.ToString("dd-MM-yyyy") + ".log";
                    // Append mode (true) keeps earlier lines. Each call opens and closes the file
                    // through using, so nothing stays buffered between calls.
                    using (StreamWriter writer = new StreamWriter(LogsPathError, true, Encoding.Default))
                    {
                        writer.WriteLine(LogText);
                    }
                }

                using (StreamWriter writer = new StreamWriter(LogsPathInfo, true, Encoding.Default))
                {
                    writer.WriteLine(LogText);
                }
            }
            catch (Exception E)
            {
                string textException = "Ошибка в логировании \n" + E.Message + " \n" + E.StackTrace + " \n" + E.Source;
                // Same access-denied check as in AppConfig: a matching message replaces the stack
                // trace with a hint to run as administrator.
                if (textException.Contains("Отказано в доступе по пути")) { textException = "Ошибка в логировании\n " + E.Message + "\n \n!!! Настройте запуск приложения от имени администратора !!!"; }
                Console.WriteLine(textException);
                // A failed log write stops the rest of the update run, just as a failed update
                // stage does.
                Program.error = true;
            }


        }
    }
}
