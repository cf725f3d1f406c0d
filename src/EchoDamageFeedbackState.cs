/*
 * Remembers the last seen health and counts decreases; Rebase sets a baseline and Observe compares
 * each new value against it.
 */
namespace RepoEnemyMod;

public sealed class EchoDamageFeedbackState
{
    private bool initialized;
    private int previous;

    public long Revision { get; private set; }

    public void Reset() { initialized = false; }

    public void Rebase(int health)
    {
        // A negative value leaves it uninitialized, so the next non-negative Observe becomes the
        // baseline.
        initialized = health >= 0;
        previous = health;
    }

    /// <summary>Emits one immediate revision only after an initialized health decrease.</summary>
    public bool Observe(int health)
    {
        if (health < 0) return false;
        if (!initialized) { Rebase(health); return false; }
        int before = previous;
        previous = health;
        if (health >= before) return false;
        // The count stops at long.MaxValue instead of wrapping.
        if (Revision < long.MaxValue) Revision++;
        return true;
    }
}
