/*
 * Applies the user's resolution, window mode, language and sound choices by silently importing a
 * matching .reg file from the Scripts folder. Save calls ApplySettings, which imports one file per
 * group in a fixed order and waits for each import to finish. A permission error stops the
 * remaining imports and is reported to the user; files that are missing are skipped.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace AlnoRo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Path of the Scripts folder under the application's base directory, where every .reg file
        /// is looked up.
        /// </summary>
        private string ScriptsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Aplica as configurações baseadas nas seleções do usuario
                ApplySettings();
                
                // The window closes only when every import succeeded. After an error it stays open
                // so the user can retry.
                System.Windows.MessageBox.Show("Configurações salvas com sucesso!", "Sucesso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ocorreu um erro ao salvar as configurações:\n{ex.Message}", "Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates the Scripts folder when it is absent, so later lookups just find no files and
        /// skip them.
        /// </summary>
        private void ApplySettings()
        {
            // Verificar se a pasta existe
            if (!Directory.Exists(ScriptsFolder))
            {
                Directory.CreateDirectory(ScriptsFolder);
            }

            // 1. Resolução
            if (CmbResolution.SelectedItem is ComboBoxItem selectedRes)
            {
                // The selected item's text becomes the file name, so "1024x768" imports
                // "1024x768.reg".
                string resStr = selectedRes.Content.ToString(); // ex: "800x600"
                ExecuteRegFile($"{resStr}.reg"); // Ex: 800x600.reg
            }

            // 2. Modo de Janela
            if (CmbWindowMode.SelectedIndex == 0) // Janela (Windowed)
            {
                // Index 0 means windowed; any other index, including no selection, imports the
                // fullscreen file.
                ExecuteRegFile("_window_mode.reg"); 
            }
            else // Tela Cheia
            {
                ExecuteRegFile("_fullscreen_mode.reg");
            }

            // 3. Language Settings
            if (CmbLanguage.SelectedIndex == 0) // Portugues (BR)
            {
                // Only indexes 0 to 2 map to a language file; any other selection imports nothing
                // for language.
                ExecuteRegFile("LangPortugues.reg");
            }
            else if (CmbLanguage.SelectedIndex == 1) // English
            {
                ExecuteRegFile("LangEnglish.reg");
            }
            else if (CmbLanguage.SelectedIndex == 2) // Español
            {
                ExecuteRegFile("LangSpanish.reg");
            }

            // 4. Sound & Music
            if (ChkSound.IsChecked == true)
            {
                // An unchecked or indeterminate box imports the sound-off file, since only true
                // counts as checked.
                ExecuteRegFile("Sound&MusicON.reg");
            }
            else
            {
                ExecuteRegFile("Sound&MusicOFF.reg");
            }
        }

        /// <summary>
        /// Imports one .reg file silently through regedit and blocks until it exits. A missing file
        /// is only logged and does not count as an error.
        /// </summary>
        private void ExecuteRegFile(string fileName)
        {
            string filePath = Path.Combine(ScriptsFolder, fileName);
            
            if (File.Exists(filePath))
            {
                Process p = new Process();
                p.StartInfo.FileName = "regedit.exe";
                // /s = silencioso (silent import)
                p.StartInfo.Arguments = $"/s \"{filePath}\"";
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                
                try 
                {
                    p.Start();
                    // Waiting keeps the imports in order, so one import finishes before the next
                    // starts.
                    p.WaitForExit(); // Ensure it finishes before moving on
                } 
                catch (System.ComponentModel.Win32Exception)
                {
                    // A Win32Exception from Start is rethrown with a message asking to run as
                    // administrator, which BtnSave_Click shows.
                    throw new Exception($"Permissão negada ao aplicar '{fileName}'. Execute o launcher como Administrador.");
                }
                finally
                {
                    // Disposed in finally, so the Process object is released on success and on
                    // failure.
                    p.Dispose();
                }
            }
            else
            {
                // A missing script is only written to the console, and the remaining settings are
                // still applied.
                Console.WriteLine($"Aviso: Arquivo '{fileName}' não encontrado na pasta Scripts.");
            }
        }
    }
}
