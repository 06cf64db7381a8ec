namespace QuaviVex.Presentation
{
    /// <summary>Asks the platform to put the game in front of friends.</summary>
    public interface IFriendInvites
    {
        bool CanInvite { get; }
        void OpenInviteDialog();
    }

    public static class FriendInvites
    {
        /// <summary>
        /// Null until assigned; check before use.
        /// </summary>
        public static IFriendInvites Current;
    }
}
