/*
 * Updates a program in the working directory from a zip archive. It reads the settings, recreates
 * an update folder, downloads the archive and extracts it. It then compares the file and product
 * versions of the installed executable with those of the executable in the archive. When they
 * differ, it kills running instances, copies the archive's files over the installed ones, starts
 * the program again and removes the update folder. Each stage runs only while the static error
 * flag is false; AppConfig, Logger or any stage here can set it, and then the remaining stages are
 * skipped and the process waits 15 seconds before exiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace ProgramUpdater
{
    class Program
    {
        /// <summary>
        /// Shared failure flag, checked before each stage. It is set by AppConfig.Read,
        /// Logger.Write and the catch blocks here, and never reset.
        /// </summary>
        public static bool error = false;
        static void Main(string[] args)
        {
            // Must come first, because Logger and every path below depend on the fields it fills.
            AppConfig.Read();

            // Проверка папки update, её удаление
            if (!error)
            {
                try
                {
                    Logger.Info("Запущена проверка обновлений");
                    Console.WriteLine("Запущена проверка обновлений");

                    // A folder left by an earlier run is deleted with all its contents, so
                    // extraction below does not meet files that already exist.
                    if (Directory.Exists(Directory.GetCurrentDirectory() + @"\update"))
                    {
                        Logger.Info("Удаляю старую временную папку");
                        Console.WriteLine("Удаляю старую временную папку");
                        Directory.Delete(Directory.GetCurrentDirectory() + @"\update", true);
                    }
                    Logger.Info("Создаю временную папку");
                    Console.WriteLine("Создаю временную папку");
                    Directory.CreateDirectory(Directory.GetCurrentDirectory() + @"\update");

                }
                catch (Exception e)
                {
                    string textException = "Ошибка при удалении/ создании временной папки\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace;
                    if (textException.Contains("Отказано в доступе по пути")) { textException = "Ошибка при удалении/ создании временной папки\n " + e.Message + "\n \n!!! Настройте запуск приложения от имени администратора !!!"; }
                    Logger.Error(textException);
                    Console.WriteLine(textException);
                    error = true;
                }
            }


            // скачиваем архив с репы
            if (!error)
            {
                try
                {
                    Logger.Info("Скачиваю архив с репозитория");
                    Console.WriteLine("Скачиваю архив с репозитория");
                    using (WebClient client = new WebClient())
                    {
                        // Saves the archive as update\<ProjectName>.zip. The extraction and
                        // version stages rebuild this same path from ProjectName.
                        client.DownloadFile(new Uri(AppConfig.ReleaseUrl), Directory.GetCurrentDirectory() + @"\update\" + AppConfig.ProjectName + ".zip");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка при скачивании архива \n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    Console.WriteLine("Ошибка при скачивании архива \n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    error = true;
                }
            }

            // распаковываем архив
            if (!error)
            {
                try
                {
                    Logger.Info("Распаковываю архив");
                    Console.WriteLine("Распаковываю архив");
                    // Extracts into update\. The version stage then expects the archive's top
                    // folder to be named <ProjectName>-main.
                    ZipFile.ExtractToDirectory(Directory.GetCurrentDirectory() + @"\update\" + AppConfig.ProjectName + ".zip", Directory.GetCurrentDirectory() + @"\update\");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Ошибка при распаковывании архива\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    Logger.Error("Ошибка при распаковывании архива\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    error = true;

                }
            }

            // проверка версии
            if (!error)
            {
                try
                {
                    Logger.Info("Проверка текущей версии ПО со скаченной в архиве ");
                    Console.WriteLine("Проверка текущей версии ПО со скаченной в архиве ");
                    // GetVersionInfo throws if either executable is missing. That lands in the
                    // catch below, sets error and skips the update.
                    FileVersionInfo NewFileVersion = FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + @"\update\" + AppConfig.ProjectName + @"-main\" + AppConfig.ProgramName + ".exe");
                    FileVersionInfo OldFileVersion = FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + @"\" + AppConfig.ProgramName + ".exe");

                    Logger.Info("Продукт: Текущая версия сборки - " + OldFileVersion.ProductVersion + " / Версия сборки из архива - " + NewFileVersion.ProductVersion);
                    Logger.Info("Файл: Текущая версия сборки - " + OldFileVersion.FileVersion + " / Версия сборки из архива - " + NewFileVersion.FileVersion);

                    Console.WriteLine("Продукт: Текущая версия сборки - " + OldFileVersion.ProductVersion + " / Версия сборки из архива - " + NewFileVersion.ProductVersion);
                    Console.WriteLine("Файл: Текущая версия сборки - " + OldFileVersion.FileVersion + " / Версия сборки из архива - " + NewFileVersion.FileVersion);

                    if (OldFileVersion.FileVersion != NewFileVersion.FileVersion || OldFileVersion.ProductVersion != NewFileVersion.ProductVersion)
                    {
                        //закрытие ПО, если необходимо
                        Process[] processlist = Process.GetProcessesByName(AppConfig.ProgramName);
                        // Every running process with the program's name (no .exe suffix) is killed
                        // and waited on before files are overwritten, so its executable is no
                        // longer in use during the copy.
                        foreach (Process process in processlist)
                        {
                            process.Kill();
                            process.WaitForExit();
                            process.Dispose();
                        }
                        // Adds a 3-second pause after the kills, before copying starts.
                        Thread.Sleep(3000);

                        // копируем файлы
                        if (!error)
                        {
                            // Only the top-level files of the extracted folder are copied; its
                            // subfolders are not.
                            string[] Files = Directory.GetFiles(Directory.GetCurrentDirectory() + @"\update\" + AppConfig.ProjectName + @"-main\");
                            foreach (var file in Files)
                            {
                                FileInfo fileInfo = new FileInfo(file);

                                // Skips any file whose name contains ".config", so the installed
                                // settings stay as they are, and any file whose name contains
                                // "Updater".
                                if (!fileInfo.Name.Contains(".config") && !fileInfo.Name.Contains("Updater"))
                                {
                                    // Each copy has its own try, so one failed file sets error but
                                    // the loop goes on with the rest. The program is still started
                                    // again afterwards, because the flag is not checked again
                                    // before Process.Start.
                                    try
                                    {
                                        fileInfo.CopyTo(Directory.GetCurrentDirectory() + @"\" + fileInfo.Name, true);
                                        Logger.Info("Перезаписываю файл: " + fileInfo.Name);
                                        Console.WriteLine("Перезаписываю файл: " + fileInfo.Name);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Ошибка при копировании файлов " + fileInfo.Name + "\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                                        Console.WriteLine("Ошибка при копировании файлов " + fileInfo.Name + "\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                                        error = true;
                                    }
                                }
                            }

                            // запускаем ПО
                            Process.Start(Directory.GetCurrentDirectory() + @"\" + AppConfig.ProgramName + ".exe");
                        }
                        
                    }
                    else
                    {
                        // Equal versions leave the installed files untouched, and the update
                        // folder is still removed below.
                        Logger.Info("Обновление не требуется - установлена актуальная версия");
                        Console.WriteLine("Обновление не требуется - установлена актуальная версия");
                    }


                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка при проверка текущей версии \n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    Console.WriteLine("Ошибка при проверка текущей версии \n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    error = true;
                }
            }

            // удаление временной папки
            if (!error)
            {
                try
                {
                    // A failure here is logged but does not set error, so END is still printed and
                    // the 15-second wait is skipped.
                    Directory.Delete(Directory.GetCurrentDirectory() + @"\update", true);
                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка при удалении временной папки\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    Console.WriteLine("Ошибка при удалении временной папки\n " + e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                }

                Console.WriteLine("END");
                Logger.Info("END");
            }

            if (error)
            {
                // Keeps the console open for 15 seconds after any failed stage before the process
                // exits.
                Thread.Sleep(15000);
            }
        }
    }
}
