/*
 * Reads and sets start with Windows through a value in the current user's Run key. Registry errors
 * turn into false instead of exceptions.
 */
using Microsoft.Win32;

namespace mitaTor.Windows.Ui;

/// <summary>Autostart przez wartość w kluczu Run bieżącego użytkownika.</summary>
internal static class AutostartManager
{
    private const string KluczRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NazwaWartosci = "mitaTor";

    public static bool IsEnabled()
    {
        try
        {
            using var klucz = Registry.CurrentUser.OpenSubKey(KluczRun);
            // Only a string value counts; a value of any other type reads as disabled.
            return klucz?.GetValue(NazwaWartosci) is string;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Włącza lub wyłącza autostart; <c>false</c>, gdy rejestr odmówił zapisu.</summary>
    public static bool SetEnabled(bool wlaczony)
    {
        try
        {
            using var klucz = Registry.CurrentUser.CreateSubKey(KluczRun);
            if (wlaczony)
            {
                // The path is quoted in case it contains spaces, and --autostart lets Main
                // recognise a start made with the system.
                klucz.SetValue(NazwaWartosci, $"\"{Application.ExecutablePath}\" --autostart");
            }
            else
            {
                // Passing false means a missing value is not an error, so disabling twice still
                // succeeds.
                klucz.DeleteValue(NazwaWartosci, false);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
