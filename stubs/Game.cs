// Stand-in for the game's own classes, in the global namespace as the game has them: only the
// members the plug-in calls, with plain bodies. Its networking is a plain TCP link on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        // One running hash over all characters; the game's mixes two hashes over alternate
        // characters, so the same name gives another number there.
        foreach (char c in str) hash = unchecked(hash * 33 ^ c);
        return hash;
    }
}

public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_words = new();

    public void AddWord(string key, string word) => m_words[key] = word;

    /// <summary>Replaces each $key in the text with its word.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.GetValueOrDefault(m.Groups[1].Value, m.Value));
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview = new();
    public ZSyncAnimation m_zanim = new();
    public SEMan m_seman = new();
    public Rigidbody m_body = new();
    public EffectList m_jumpEffects = new();
    public float m_speed = 10f, m_jumpForce = 10f, m_jumpForceForward = 2f, m_jumpForceTiredFactor = 0.7f, m_jumpStaminaUsage = 10f;
    public float m_lastGroundTouch, m_jumpTimer, m_maxAirAltitude, m_health = 100f;
    public Vector3 m_lastGroundNormal = Vector3.up, m_moveDir;

    public void RPC_Damage(long sender, HitData hit) { }
    public void Jump(bool force = false) { }

    /// <summary>Lands the character: a fall of more than 4 m deals up to 100 damage, all of it at 20 m.</summary>
    public void UpdateGroundContact(float dt)
    {
        float fallen = m_maxAirAltitude - transform.position.y;
        if (fallen > 4f) m_health -= Mathf.Clamp01((fallen - 4f) / 16f) * 100f;
        m_maxAirAltitude = transform.position.y;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual Skills GetSkills() => null;
    public virtual bool InAttack() => false;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Fixed at false here, as are the dodge, knock-back and stagger checks below; the game reads
    /// them from the character's state.
    /// </summary>
    public bool IsEncumbered() => false;
    public bool InDodge() => false;
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => false;
    /// <summary>
    /// Always true here; the game's player compares the amount with its current stamina.
    /// </summary>
    public bool HaveStamina(float amount = 0f) => true;
    public bool IsPlayer() => this is Player;
    public void ResetGroundContact() { }
    public void AddNoise(float range) { }
    public void ResetCloth() { }
    public void OnJump() { }
    public void SetCrouch(bool crouch) { }
    public void UpdateBodyFriction() { }
}

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Skills m_skills;

    public void Awake() => m_skills = new Skills { m_player = this };
    public void Update() { }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override Skills GetSkills() => m_skills;
    /// <summary>
    /// Both factors are fixed at 1; in the game they depend on equipment, and the run factor on the
    /// Run skill too.
    /// </summary>
    public float GetJogSpeedFactor() => 1f;
    public float GetRunSpeedFactor() => 1f;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Unarmed, Pickaxes, Jump, Run, Swim }

    public Player m_player;
    public float m_DeathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = Enum.GetValues<SkillType>().Skip(1).Select(type => new SkillDef { m_skill = type }).ToList();
    public Dictionary<SkillType, Skill> m_skillData = new();

    public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType)?.Raise(factor);
    public float GetSkillFactor(SkillType skillType) => (GetSkill(skillType)?.m_level ?? 0f) / 100f;
    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef skillDef = GetSkillDef(skillType);
        return skillDef == null ? null : m_skillData[skillType] = new Skill(skillDef);
    }

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill(SkillDef info)
    {
        public SkillDef m_info = info;
        public float m_level, m_accumulator;

        public float GetNextLevelRequirement() => MathF.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public void Raise(float factor)
        {
            if (m_level >= 100f) return;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return;
            m_level++;
            m_accumulator = 0f;
        }
    }
}

public class HitData
{
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class Hud
{
    public static Hud instance { get; } = new();
    public void StaminaBarEmptyFlash() { }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }

    public static MessageHud instance { get; } = new();
    public (string text, Sprite icon) m_lastMessage;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_lastMessage = (text, icon);
        Console.WriteLine($"[{type}] {text}");
    }
}

public class SEMan
{
    /// <summary>
    /// Both leave the value as it is; the game applies the modifiers of the active status effects.
    /// </summary>
    public void ApplyStatusEffectSpeedMods(ref float speed) { }
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
}

public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) { }
}

public class ZSyncAnimation
{
    public Animator m_animator = new();
    public ZNetView m_nview;

    public void SyncParameters() { }
    public void SetTrigger(string name) { }
}

public class Attack
{
    public string m_attackAnimation = "";
    public ZSyncAnimation m_zanim;
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { OneHandedWeapon, TwoHandedWeapon }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Atgeir, TwoHandedAxe, Knives, Greatsword }

        public SharedData m_shared = new();

        public class SharedData
        {
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new(), m_secondaryAttack = new();
        }
    }
}

public class ZNetView
{
    private readonly ZDO m_zdo = new();
    private readonly Dictionary<string, Delegate> m_functions = new();

    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// InvokeRPC reaches the handler at once on this machine, with sender 0; the game routes the
    /// call over the network to the object's owner.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Delivers the call to what Register set for that name.</summary>
    public void InvokeRPC(string method, params object[] parameters) => m_functions[method].DynamicInvoke([0L, .. parameters]);
}

public class ZDO
{
    /// <summary>
    /// The values stay in this object; the game's ZDO data is shared with the other peers.
    /// </summary>
    private readonly Dictionary<string, float> m_floats = new();

    public void Set(string name, float value) => m_floats[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.GetValueOrDefault(name, defaultValue);
}

public class ZNet(bool server)
{
    public static ZNet instance { get; private set; }
    private readonly List<ZNetPeer> m_peers = [];
    private TcpListener m_listener;

    public bool IsServer() => server;

    public void Listen(int port)
    {
        instance = this;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine($"Server listening on port {port}");
    }

    public void Connect(string host, int port)
    {
        instance = this;
        OnNewConnection(new ZNetPeer(new ZRpc(new TcpClient(host, port))));
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        // The client sends an empty PeerInfo at once; in the game the server sends a handshake
        // first and PeerInfo carries the player's data.
        if (!server) peer.m_rpc.Invoke("PeerInfo", new ZPackage());
    }

    /// <summary>The end of the handshake: the server admits the client that sent it.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        GetPeer(rpc).m_ready = true;
        Console.WriteLine("Peer connected");
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);
    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(peer => peer.m_ready);

    /// <summary>Accepts new connections, then runs the handlers of what arrived, on the calling thread.</summary>
    public void Update()
    {
        while (m_listener?.Pending() == true) OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (!peer.m_rpc.Update()) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_rpc.Close();
        Console.WriteLine("Peer disconnected");
    }

    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_listener?.Stop();
        instance = null;
    }
}

public class ZNetPeer(ZRpc rpc)
{
    public ZRpc m_rpc = rpc;
    public bool m_ready;
}

public class ZRpc
{
    private readonly TcpClient m_socket;
    private readonly BinaryWriter m_writer;
    private readonly ConcurrentQueue<(string method, byte[] data)> m_received = new();
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();
    private bool m_closed;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_writer = new BinaryWriter(socket.GetStream());
        new Thread(Receive) { IsBackground = true }.Start();
    }

    private void Receive()
    {
        try
        {
            BinaryReader reader = new(m_socket.GetStream());
            while (true) m_received.Enqueue((reader.ReadString(), reader.ReadBytes(reader.ReadInt32())));
        }
        catch (Exception)
        {
            m_received.Enqueue((null, null));
        }
    }

    public void Register(string name, Action<ZRpc, ZPackage> f) => m_functions[name] = f;

    public void Invoke(string method, ZPackage package)
    {
        byte[] data = package.GetArray();
        try
        {
            m_writer.Write(method);
            m_writer.Write(data.Length);
            m_writer.Write(data);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>Runs the handlers of what arrived; false once the connection is closed.</summary>
    public bool Update()
    {
        while (!m_closed && m_received.TryDequeue(out (string method, byte[] data) message))
        {
            if (message.method == null) return false;
            if (m_functions.TryGetValue(message.method, out Action<ZRpc, ZPackage> f)) f(this, new ZPackage(message.data));
        }
        return !m_closed;
    }

    public void Close()
    {
        m_closed = true;
        m_socket.Close();
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage(byte[] data = null)
    {
        m_stream = data == null ? new MemoryStream() : new MemoryStream(data);
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public byte[] GetArray() => m_stream.ToArray();
}
