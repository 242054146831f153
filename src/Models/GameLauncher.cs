/*
 * Starts the game executable from the application folder with the configured argument, but refuses
 * once the running game processes reach the cap. Every failure returns null: the cap being
 * reached, the executable missing, or an exception while starting. MainWindow treats null as a
 * failed launch, and only the cap case shows its own warning here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AlnoRo.Models;

namespace AlnoRo.Models
{
    public class GameLauncher
    {
        public Process StartGame()
        {
            try
            {
                // Trava de Segurança CRÍTICA: Conta quantos processos do jogo estão abertos antes de abrir um novo
                var runningProcesses = Process.GetProcessesByName(Config.GameProcessName);
                // Only the count is needed, so each Process object is disposed immediately.
                foreach (var running in runningProcesses) running.Dispose();
                if (runningProcesses.Length >= Config.MaxInstances)
                {
                    System.Windows.MessageBox.Show($"Você atingiu o limite de {Config.MaxInstances} janelas do jogo abertas simultaneamente.", "Prevenção Multi-Client", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return null;
                }

                string gamePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.GameExecutableName);
                
                if (!File.Exists(gamePath))
                    return null;

                // The working directory is the launcher's folder, so relative paths inside the
                // game resolve from there.
                var startInfo = new ProcessStartInfo
                {
                    FileName = gamePath,
                    Arguments = Config.LaunchArgument,
                    UseShellExecute = true, 
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };

                // EnableRaisingEvents lets a caller of StartGame subscribe to Exited on the
                // returned process.
                var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                process.Start();
                return process;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
