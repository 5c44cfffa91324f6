// Stands in for the NativeFilePicker plugin (the iOS/Android file picker): on this desktop platform no
// permission is given and no file is picked. The code names its namespace in using directives only.
using System;

public static class NativeFilePicker
{
    public enum Permission
    {
        Denied,
        Granted
    }

    public static Permission CheckPermission() => Permission.Denied;

    public static Permission RequestPermission() => Permission.Denied;

    public static void PickFile(Action<string> callback, string[] allowedFileTypes)
    {
        callback?.Invoke(null);
    }
}

namespace NativeFilePickerNamespace
{
    internal static class NamespaceMarker
    {
    }
}
