/*
 * Loads four updater settings from the executable's appSettings into static fields. Before
 * reading, it writes a default value for any missing key, so each later read finds one. Read must
 * run before Logger or Program use these fields: Logger builds its folder from LogsPath, and
 * Program builds the download, archive and executable paths from ReleaseUrl, ProjectName and
 * ProgramName. On any exception, Read logs the text, prints it and sets Program.error, which makes
 * Main skip its remaining stages.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace ProgramUpdater
{
    public static class AppConfig
    {
        /// <summary>
        /// Название программы, которую необходимо обновить
        /// </summary>
        public static string ProgramName;

        /// <summary>
        /// Ссылка на релиз с Git
        /// </summary>
        public static string ReleaseUrl;

        /// <summary>
        /// Путь для логов
        /// </summary>
        public static string LogsPath;

        /// <summary>
        /// Название проекта на Git
        /// </summary>
        public static string ProjectName;

        /// <summary>
        /// Чтение файла конфига
        /// </summary>
        public static void Read()
        {
            try
            {
                // Each missing key is saved to the config file on disk and the section is
                // refreshed, so the AppSettings reads below see the new default. LogsPath defaults
                // to the working directory, and ProjectName defaults to that directory's own name;
                // for example, C:\Apps\Tool gives Tool.
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("ProgramName")) { CreateParams("ProgramName", "NameOfProgram"); }
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("ReleaseUrl")) { CreateParams("ReleaseUrl", "https://codeload.github.com/FenneLix/ProjectName/zip/refs/heads/main"); }
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("LogsPath")) { CreateParams("LogsPath", Directory.GetCurrentDirectory()); }
                if (!ConfigurationManager.AppSettings.AllKeys.Contains("ProjectName")) { CreateParams("ProjectName", Path.GetFileName(Directory.GetCurrentDirectory())); }

                ProgramName = ConfigurationManager.AppSettings["ProgramName"];
                ReleaseUrl = ConfigurationManager.AppSettings["ReleaseUrl"];
                LogsPath = ConfigurationManager.AppSettings["LogsPath"];
                ProjectName = ConfigurationManager.AppSettings["ProjectName"];

            }
            catch (Exception e)
            {
                string textException = "Ошибка при чтении файла AppConfig \n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace;
                // When the message contains the localized access-denied text, the stack trace is
                // dropped and a hint to run as administrator is shown instead. The check is a
                // plain substring match, so it only fires when the runtime reports errors in that
                // language.
                if (textException.Contains("Отказано в доступе по пути")) { textException = "Ошибка при чтении файла AppConfig \n " + e.Message + "\n \n!!! Настройте запуск приложения от имени администратора !!!"; }
                Logger.Error(textException);
                Console.WriteLine(textException);
                // Setting the shared flag makes Main skip every later stage and wait 15 seconds
                // before exiting.
                Program.error = true;
            }
        }

        /// <summary>
        /// Создание параметров
        /// </summary>
        /// <param name="paramsName">имя параметра</param>
        /// <param name="paramsValue">значение</param>
        private static void CreateParams(string paramsName, string paramsValue)
        {
            // Opens the config file that sits beside the executable (ConfigurationUserLevel.None),
            // not a per-user file, then adds the key and saves it. RefreshSection drops the cached
            // appSettings so ConfigurationManager rereads the value just written.
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            config.AppSettings.Settings.Add(paramsName, paramsValue);
            config.Save(System.Configuration.ConfigurationSaveMode.Full);
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
