/*
 * Process-wide static flags for arena service availability. IsResolved separates "not yet known"
 * from "known unavailable". PublishUnreachable has the same effect as Publish(false), and Clear
 * returns both flags to unknown.
 */
namespace Crow.Arena
{
    public static class ArenaServiceAvailability
    {
        public static bool IsAvailable { get; private set; }

        public static bool IsResolved { get; private set; }

        public static void Publish(bool available)
        {
            IsAvailable = available;
            IsResolved = true;
        }

        public static void PublishUnreachable()
        {
            IsAvailable = false;
            IsResolved = true;
        }

        public static void Clear()
        {
            IsAvailable = false;
            IsResolved = false;
        }
    }
}
