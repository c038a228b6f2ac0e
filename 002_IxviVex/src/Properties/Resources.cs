namespace IxviVex.Properties
{
    /// <summary>
    /// The settings app's texts. The system folder names are the importer's (QuavoRaSettings.SearchInbox ...).
    /// </summary>
    internal static class Resources
    {
        internal static string SystemFolderInbox => "Inbox";
        internal static string SystemFolderSent => "Sent";
        internal static string SystemFolderArchive => "Archive";
        internal static string TabLblCategoriesMailboxes => "Mailbox categories";
        internal static string btnStartScheduler => "is not running";
    }
}
