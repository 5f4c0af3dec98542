/*
 * Defines shared message shapes: enums name message kinds, input events, file-manager actions and
 * commands, while the classes carry message data. Each message class presets its Type to its own
 * kind. PingMessage carries a license key and printer list, PongMessage reports a computer's name,
 * address, status, URL, version, lab and key, and CommandMessage names one command.
 */
using System.Collections.Generic;

namespace JalneTix.Shared.Models
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting one shifts every
    /// later number.
    /// </summary>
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

    /// <summary>
    /// CommandMessage carries only this value, with no argument fields.
    /// </summary>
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

    public class PingMessage
    {
        /// <summary>
        /// Type has a public setter, so the preset default can be overwritten.
        /// </summary>
        public MessageType Type { get; set; } = MessageType.Ping;
        public string LicenseKey { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless assigned.
        /// </summary>
        public List<PrinterInfo> AvailablePrinters { get; set; }
    }

    public class PongMessage
    {
        public MessageType Type { get; set; } = MessageType.Pong;
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public string Status { get; set; }
        public string CurrentUrl { get; set; }
        public string Version { get; set; }
        public string LabName { get; set; }
        public string LicenseKey { get; set; }
    }

    public class CommandMessage
    {
        public MessageType Type { get; set; } = MessageType.Command;
        public CommandType Command { get; set; }
    }

    public class PrinterInfo
    {
        public string Name { get; set; }
    }
}
