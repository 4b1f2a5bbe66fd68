/*
 * Button layouts for a message box, and the answers it can give.
 */
namespace Remotely.Desktop.Shared;

public enum MessageBoxType
{
    OK,
    YesNo
}

public enum MessageBoxResult
{
    Cancel,
    OK,
    Yes,
    No
}
