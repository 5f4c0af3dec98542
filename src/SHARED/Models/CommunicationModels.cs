namespace JalneTix.Shared.Models
{
    public enum MessageType
    {
        Ping,
        Pong,
        Command,
        Chat,
        TogglePublicChat,
        RemoteControlFrame,
        InputEvent,
        FileManagerRequest,
        FileManagerResponse,
        PrinterListRequest,
        PrinterListResponse,
        PrintJobRequest,
        PrintJobResponse,
        BroadcastFrame
    }

    public enum InputEventType
    {
        MouseMove,
        MouseDown,
        MouseUp,
        MouseScroll,
        KeyDown,
        KeyUp
    }

    public enum FileManagerAction
    {
        ListDirectory,
        SendFile,
        FetchFile,
        CreateFolder,
        DeletePath
    }

    public enum CommandType
    {
        StartExam,
        LockScreen,
        UnlockScreen,
        RefreshBrowser,
        ClearCache,
        Shutdown,
        Restart,
        StartRemoteStream,
        StopRemoteStream,
        SetWallpaper,
        SetLabName,
        InjectLicenseKey,
        AttentionLock,
        SetProctorPassword,
        StartBroadcastStream,
        StopBroadcastStream
    }
}
