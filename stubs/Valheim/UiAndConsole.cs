// Stand-in for Valheim's console/chat, HUD messages and start menu (Terminal, Console, Chat, MessageHud, FejdStartup, PlayerProfile): text in lists, no drawing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        readonly ConsoleEventFailable m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
            : this(command, description, a => { action(a); return true; }, isCheat) { }
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLower()] = this;
        }
        public object RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public InputField m_input;
    public List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        new ConsoleCommand("devcommands", "Toggles cheat commands", a => { m_cheat = !m_cheat; a.Context.AddString("Dev commands: " + m_cheat); });
    }

    protected virtual void Awake() { if (m_input == null) m_input = gameObject.AddComponent<InputField>(); }

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text ?? "", this);
        if (args.Args.Length == 0) return;
        if (!commands.TryGetValue(args.Args[0].ToLower(), out ConsoleCommand cmd))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString("Cheats are not enabled: " + cmd.Command);
            return;
        }
        if (cmd.RunAction(args) is string error) AddString(error);
    }

    // Takes the typed line out of the input field, echoes it and runs it.
    public virtual void InputText()
    {
        string text = m_input.text;
        m_input.text = "";
        AddString(text);
        TryRunCommand(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake() { base.Awake(); instance = this; }
}

public class Chat : Terminal
{
    public static Chat instance;
    protected override void Awake() { base.Awake(); instance = this; }

    // "/command" runs a command, anything else is said by the local player.
    [MethodImpl(NoInlining)] public override void InputText()
    {
        string text = m_input.text;
        m_input.text = "";
        // Text without a slash is only added to this chat's own buffer here, while Valheim's Chat
        // sends it to other players over the network.
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else if (text.Length > 0) AddString((Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "") + ": " + text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public static readonly List<string> s_messages = new List<string>();
    public string m_lastText = "";

    void Awake() => instance = this;
    /// <summary>
    /// This stub only stores the text in m_lastText and ignores type, amount and icon, while
    /// Valheim's MessageHud displays the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_lastText = text;
}

public class PlayerProfile
{
    static readonly System.Random s_random = new System.Random();
    public string m_playerName;
    public long m_playerID;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;

    public PlayerProfile(string playerName = "", long playerID = 0L)
    {
        m_playerName = playerName;
        m_playerID = playerID != 0L ? playerID : s_random.Next(1, int.MaxValue);
    }
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    // Puts the saved name and looks on a player object.
    [MethodImpl(NoInlining)] public void LoadPlayerData(Player player)
    {
        // In this stub only the name, model index and skin and hair colours are applied, while
        // Valheim's profile also loads the player's saved data, such as inventory and skills.
        player.m_playerName = m_playerName;
        VisEquipment vis = player.GetComponent<VisEquipment>();
        if (vis == null) return;
        vis.m_modelIndex = m_modelIndex;
        vis.SetSkinColor(m_skinColor);
        vis.SetHairColor(m_hairColor);
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_newCharacterPanel, m_characterSelectScreen, m_playerPrefab, m_playerInstance;
    public InputField m_csNewCharacterName;
    public List<PlayerProfile> m_profiles = new List<PlayerProfile>();

    [MethodImpl(NoInlining)] void Awake() => instance = this;
    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;

    void ShowNewCharacterPanel(bool show)
    {
        if (m_newCharacterPanel != null) m_newCharacterPanel.SetActive(show);
        if (m_characterSelectScreen != null) m_characterSelectScreen.SetActive(!show);
    }

    public void OnCharacterNew() { ShowNewCharacterPanel(true); SetupCharacterPreview(new PlayerProfile()); }
    [MethodImpl(NoInlining)] public void OnNewCharacterCancel() => ShowNewCharacterPanel(false);
    public void OnNewCharacterDone()
    {
        PlayerProfile profile = new PlayerProfile(m_csNewCharacterName != null ? m_csNewCharacterName.text : "");
        m_profiles.Add(profile);
        ShowNewCharacterPanel(false);
        SetupCharacterPreview(profile);
    }

    // Replaces the preview player with a fresh copy of m_playerPrefab (no ZDO) loaded from the profile.
    [MethodImpl(NoInlining)] void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        m_playerInstance = null;
        if (m_playerPrefab == null) return;
        ZNetView.m_forceDisableInit = true;
        m_playerInstance = Instantiate(m_playerPrefab);
        ZNetView.m_forceDisableInit = false;
        Player player = m_playerInstance.GetComponent<Player>();
        if (profile != null && player != null) profile.LoadPlayerData(player);
    }
}
