namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Generates link device names from fixed adjective, color and animal word lists.</summary>
public static class FunName
{
    /// <summary>
    /// Each list holds 20 words; the re-roll bound in NewSafe relies on 20 × 20 × 20 = 8000
    /// combinations.
    /// </summary>
    private static readonly string[] Adjectives =
    {
        "quiet", "brave", "clever", "gentle", "swift", "lucky", "bright", "calm", "bold", "merry",
        "nimble", "sunny", "cosmic", "mellow", "snappy", "spry", "witty", "jolly", "zesty", "plucky",
    };

    private static readonly string[] Colors =
    {
        "amber", "azure", "crimson", "indigo", "scarlet", "teal", "olive", "ivory", "golden", "silver",
        "violet", "cobalt", "coral", "jade", "maroon", "russet", "slate", "copper", "ember", "frost",
    };

    private static readonly string[] Animals =
    {
        "heron", "otter", "lynx", "falcon", "badger", "marten", "raven", "bison", "ferret", "osprey",
        "wombat", "gecko", "panther", "walrus", "meerkat", "narwhal", "puffin", "ocelot", "tapir", "quokka",
    };

    /// <summary>A fresh adjective-color-animal name. <paramref name="rng"/> is the injection seam: tests pin it, the app uses <see cref="Random.Shared"/>.</summary>
    public static string New(Random? rng = null)
    {
        rng ??= Random.Shared;
        // Three independent draws joined with hyphens, e.g. "calm-teal-otter".
        return Adjectives[rng.Next(Adjectives.Length)] + "-" + Colors[rng.Next(Colors.Length)] + "-" + Animals[rng.Next(Animals.Length)];
    }

    /// <summary>A new name that does not collide with <paramref name="collides"/>, re-rolling a bounded number of times; the caller decides what "collides" means (the desktop uses the classifier's reserved set).</summary>
    public static string NewSafe(Func<string, bool>? collides = null, Random? rng = null)
    {
        // Defaults to the desktop's own reserved-name check (RemoteLinkDisplayName) so the recommendation and the classifier never disagree.
        collides ??= RemoteLinkDisplayName.Collides;
        // Bounded re-roll: ~8000 combinations, so this rarely loops more than once.
        var name = New(rng);
        // After 17 draws in total the last name is returned even if it still collides, so callers
        // must tolerate a colliding result.
        for (var i = 0; i < 16 && collides(name); i++) name = New(rng);
        return name;
    }
}
