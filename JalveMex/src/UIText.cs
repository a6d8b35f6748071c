namespace JalveMex
{
    /// <summary>
    /// Fields are public and not readonly, so any code can reassign a label at runtime.
    /// </summary>
    public static class UIText
    {
        public static string commandsText = "Commands";
        public static string chatText = "Chat";
        public static string fileTransferText = "File Transfer";
        public static string whiteboardText = "Whiteboard";
        public static string settingsText = "Settings";
        public static string pauseScreenSharingText = "Pause Screen Sharing";
        public static string resumeScreenSharingText = "Resume Screen Sharing";
        public static string revokeControlText = "Revoke Control";
        public static string giveControlText = "Provide Control";
        public static string searchCommandsText = "Search Commands";
        public static string confirmActionText = "Confirm Action";
        public static string typeYourText = "Type your message here";
        /// <summary>
        /// Starts lowercase with no leading space, so it reads as a suffix after a count.
        /// </summary>
        public static string filesDroppedText = "file(s) dropped.";
        public static string filesSelectedText = "file(s) selected.";
        /// <summary>
        /// The trailing space separates this prefix from any text appended after it.
        /// </summary>
        public static string askCommandExecutionText = "Are you sure you want to run ";
        public static string enterText = "Enter text";
    }
}
