/*
 * Declares a five-member enum whose default value is Off.
 */
namespace MxSeek
{
    internal enum BlockedAction
    {
        /// <summary>
        /// Off is first, so it is zero.
        /// </summary>
        Off,
        Kick,
        Ban,
        WarnThenKick,
        WarnKickThenBan
    }
}
