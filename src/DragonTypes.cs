namespace DragonBorn
{
    // Stored as an int in the ZDO: 0 is no dragon.
    public enum DragonId
    {
        None = 0,
        Drake = 1,
        Moder = 2,
        Fader = 3
    }

    public enum AttackKind
    {
        Melee,
        Projectile
    }

    public enum Element
    {
        Frost,
        Fire
    }
}
