/*
 * Lists the four connection states a value of this type can hold.
 */
namespace mitaTor.Windows.Ui;

public enum ConnectionState
{
    Rozlaczony,
    Laczenie,
    Polaczony,
    Synchronizacja,
}
