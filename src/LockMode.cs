/*
 * How ToggleKey holds the lock; Plugin binds it as the LockMode setting and TargetLock reads it.
 */
namespace BallisticLock
{
    // Hold: locked while the key is held. Toggle: one press locks, the next releases.
    internal enum LockMode { Hold, Toggle }
}
