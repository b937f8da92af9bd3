// Stand-in for the game-side SDK's data readers (YS.EQ2.Data, YS.EQ2.Memory): in the game they
// read the client's memory; here they read the stand-in game's state in ClientState.
using YS.EQ2.Client;
using YS.EQ2.Data;

namespace YS.EQ2.Data
{
    public interface IGameDataProvider
    {
        EQ2CharacterData GetCharacter();
        Zone GetZone();
        IReadOnlyList<EQ2ActorData> GetAllActors();
        IReadOnlyList<EQ2ActorData> GetGroupMembers();
        IReadOnlyList<EQ2ActorData> GetRaidMembers();
        IReadOnlyList<Ability> GetAbilities();
        Ability GetAbilityByName(string name);
        IReadOnlyList<Item> GetInventory();
        IReadOnlyList<Item> GetEquipment();
        IReadOnlyList<EQ2EffectData> GetBeneficialEffects();
    }

    /// <summary>A group member as the group window shows it.</summary>
    public sealed class EQ2GroupMemberData : EQ2ActorData
    {
        public string ClassName { get; set; } = "";
        public bool InZone { get; set; } = true;
        public bool ActorResolved { get; set; } = true;
        public bool IsDead { get; set; }
        public int MaxHitPoints { get; set; }
        public int HealthPct { get; set; }
    }

    public sealed record Ability(int ID, string Name, bool IsReady);
    public sealed record Item(string Name, int InInventorySlot, bool IsBag, int NumSlots);
    public sealed record EQ2EffectData(int ID, string Name, float Duration);
    public sealed record EQ2EffectInfoData(int UsesRemaining);

    public interface IEQ2EffectInfoProvider
    {
        EQ2EffectInfoData GetEffectInfo(int id);
    }

    public class EQ2ActorData
    {
        public string Name { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public sealed class EQ2CharacterData : EQ2ActorData
    {
        public string Class { get; set; } = "";
        public int Level { get; set; }
        public float Heading { get; set; }
        public int Strength { get; set; }
        public int Stamina { get; set; }
        public int Agility { get; set; }
        public int Intelligence { get; set; }
        public int Wisdom { get; set; }
        public int ElementalResist { get; set; }
        public int Health => MaxHealth > 0 ? CurrentHealth * 100 / MaxHealth : 0;
        public int Power => MaxPower > 0 ? CurrentPower * 100 / MaxPower : 0;
        public int CurrentHealth { get; set; }
        public int MaxHealth { get; set; }
        public int CurrentPower { get; set; }
        public int MaxPower { get; set; }
        public bool IsDead { get; set; }
        public bool InCombat { get; set; }
        public EQ2CharacterData Copy() => (EQ2CharacterData)MemberwiseClone();
    }

    public sealed record Zone(string Name, string ShortName);
}

namespace YS.EQ2.Memory
{
    public sealed class MemoryGameDataProvider : IGameDataProvider
    {
        /// <summary>A copy of the character, or null before one is in world.</summary>
        public EQ2CharacterData GetCharacter() { lock (ClientState.Gate) return ClientState.Me?.Copy(); }
        public Zone GetZone() { lock (ClientState.Gate) return ClientState.Zone; }
        public IReadOnlyList<EQ2ActorData> GetAllActors() { lock (ClientState.Gate) return ClientState.Actors.ToList(); }
        public IReadOnlyList<EQ2ActorData> GetGroupMembers() { lock (ClientState.Gate) return ClientState.Group.ToList(); }
        public IReadOnlyList<EQ2ActorData> GetRaidMembers() => Array.Empty<EQ2ActorData>();
        public IReadOnlyList<Ability> GetAbilities() => Array.Empty<Ability>();
        public Ability GetAbilityByName(string name) => null;
        public IReadOnlyList<Item> GetInventory() => Array.Empty<Item>();
        public IReadOnlyList<Item> GetEquipment() => Array.Empty<Item>();
        public IReadOnlyList<EQ2EffectData> GetBeneficialEffects() => Array.Empty<EQ2EffectData>();

        /// <summary>In world: a named character with a zone.</summary>
        public bool ProbeReadiness() { lock (ClientState.Gate) return ClientState.Me != null && ClientState.Zone != null; }
        /// <summary>The stand-in game has no scene camera.</summary>
        public bool SceneCameraEnabled => false;
        public YS.EQ2.Client.SceneCamera ReadSceneCamera() => null;
    }

    /// <summary>The seam that decrypts .enc config files; unset here.</summary>
    public static class SecureConfig
    {
        public static Func<byte[], byte[]> Decryptor { get; set; }
    }

    /// <summary>Gates the reader paths until the readiness probe opened it.</summary>
    public sealed class ReadGate
    {
        public enum GateState { Off, Closed, Open }
        public Action<string> Log { get; set; }
        public GateState State { get; private set; } = GateState.Off;
        public bool Arm() { if (State != GateState.Off) return false; State = GateState.Closed; return true; }
        public bool OpenGate() { if (State == GateState.Open) return false; State = GateState.Open; Log?.Invoke("read gate open"); return true; }
    }
}

namespace YS.EQ2.Client
{
    /// <summary>Stands in for the game client's own state and the engine entry points the SDK
    /// hooks. The stand-in game (stubs/GameClient) fills these; the SDK readers and the payload
    /// reach the game only through them.</summary>
    /// <summary>A scene camera sample (the stand-in game has none).</summary>
    public sealed class SceneCamera { }

    public delegate bool LoginFields(ReadOnlySpan<char> account, ReadOnlySpan<char> password);

    public static class ClientState
    {
        public static readonly object Gate = new();
        public static EQ2CharacterData Me { get; set; }
        public static Zone Zone { get; set; }
        public static List<EQ2ActorData> Actors { get; } = new();
        public static List<EQ2ActorData> Group { get; } = new();

        /// <summary>The game's console text output.</summary>
        public static Action<string> ConsoleOut { get; set; } = _ => { };
        /// <summary>Runs a game command line (chat, emotes, slash commands); false when unknown.</summary>
        public static Func<string, bool> GameCommand { get; set; } = _ => false;
        /// <summary>Key press into the game window: key name, mode tap|hold|release.</summary>
        public static Func<string, string, bool> PressKey { get; set; } = (_, _) => false;
        /// <summary>Mouse into the game window: sub-op and its arguments; the game's reply fields.</summary>
        public static Func<string, string[], string[]> Mouse { get; set; } = (_, _) => null;
        /// <summary>Walks the character to a point; NaN stops the walk.</summary>
        public static Action<float, float, float> MoveTo { get; set; } = (_, _, _) => { };
        /// <summary>Accepts the revive window; false when the character is not dead.</summary>
        public static Func<bool> Revive { get; set; } = () => false;
        /// <summary>Login screen: account and password as typed into the login fields.</summary>
        public static LoginFields Login { get; set; } = (_, _) => false;

        /// <summary>Characters typed into the game window (the window-procedure hook).</summary>
        public static event Action<char> KeyChar;
        public static void TypeChar(char c) => KeyChar?.Invoke(c);
    }
}
